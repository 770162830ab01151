/*
 * Loads a gzip-compressed archive and exports its entries either into one zip file or into a
 * folder. The constructor first drains _APKReader.ReadFields into a list, then picks fields by
 * fixed position: three UTF-16 strings at 1, 3 and 5, then a name and a data buffer at offsets 2
 * and 3 of each four-buffer group from index 8. The reader reports truncated data through the
 * static corruptFile flag, and header values through filesToBeCreated and tdbSer.
 * ExportToDirectory fills the static existName and existIndex lists before it shows the OverWrite
 * dialog, and it leaves a summary in fileStats. Both export methods report failures in
 * Program.exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;

namespace APKExtractor
{
    class _APKFile
    {
        private string routeName = string.Empty;
        private string folderName = string.Empty;
        private string routeID = string.Empty;
        public string RouteName
        {
            get { return routeName; }
        }
        public string FolderName
        {
            get { return folderName; }
        }
        public string RouteID
        {
            get { return routeID; }
        }
        /// <summary>
        /// Filled by the constructor in archive order. Positions in this list are the indexes that
        /// ExportToDirectory uses in its exportTo and existIndex lists.
        /// </summary>
        private List<_APKContents> fileContents = new List<_APKContents>();
        public List<string> ExistName
        {
            get { return existName; }
        }
        public List<_APKContents> FileContents
        {
            get { return fileContents; }
        }
        /// <summary>
        /// Set by _APKReader.ReadFields to the entry count read from the header.
        /// </summary>
        public static int filesToBeCreated;
        /// <summary>
        /// Set by ReadFields to the decimal text of the header value read just before the entry
        /// count.
        /// </summary>
        public static string tdbSer;

        public static int fctr = 0;
        public static int byteTest = 0;
        /// <summary>
        /// Filled by ExportToDirectory just before the OverWrite dialog is shown. It holds the
        /// names of entries whose target file already exists, in sorted order, and existIndex holds
        /// each one's position in fileContents.
        /// </summary>
        public static List<string> existName = new List<string>();
        public static List<Int32> existIndex = new List<Int32>();
        /// <summary>
        /// Summary text written by ExportToDirectory after its write pass.
        /// </summary>
        public static string fileStats = "";
        List<sortexistingFiles> existingFiles = new List<sortexistingFiles>();

        /// <summary>
        /// The whole decompressed stream is read before any of it is interpreted. Disposing the
        /// reader at the end of the using also closes the gzip stream and the file stream under it.
        /// </summary>
        public _APKFile(string fileName)
        {
            // Reset first because the flag is static and may still be set by an earlier corrupt
            // archive.
            corruptFile = false;
            FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            GZipStream gZipStream = new GZipStream(fileStream, CompressionMode.Decompress);
            _APKReader fileReader = new _APKReader(gZipStream);
            List<byte[]> bufferList = new List<byte[]>();
            using (fileReader)
            foreach (byte[] buffer in fileReader.ReadFields())
            {
                bufferList.Add(buffer);
                // ReadFields stops yielding after it sets the flag. Leaving here keeps RouteName,
                // FolderName, RouteID and FileContents empty.
                if (corruptFile)
                    return;
                
            }
            if (!corruptFile)
            {
                routeName = System.Text.Encoding.Unicode.GetString(bufferList[1]);
                folderName = System.Text.Encoding.Unicode.GetString(bufferList[3]);
                routeID = System.Text.Encoding.Unicode.GetString(bufferList[5]);

                // Entries come in groups of four buffers: two length headers, the name, and the
                // data. With two entries the list holds 16 buffers, so i takes 8 and 12, names
                // come from 10 and 14, and data from 11 and 15. The last flag is true only for i =
                // 12.
                for (int i = 8; i <= (bufferList.Count - 2); i += 4)
                {
                    fileContents.Add(new _APKContents(bufferList[i + 2], bufferList[i + 3], (i >= bufferList.Count - 4)));
                }
            }
            else
                return;
        }
        public static bool corruptFile = false;
        /// <summary>
        /// Writes each entry at compression level 9, the highest. On the first illegal name it
        /// closes the stream, deletes the partial zip and returns false, so no truncated archive is
        /// left behind.
        /// </summary>
        public bool ExportToZipFile(string fileName)
        {
            bool isLegal = true;
            FileStream fileStream = File.Create(fileName);
            using (ZipOutputStream zipStream = new ZipOutputStream(fileStream))
            {
                zipStream.SetLevel(9);
                foreach (_APKContents apkFileContents in fileContents)
                {
                    string name = apkFileContents.FileName;
                    if (IsLegalFileName(name))
                    {
                        // CleanName normalizes the stored path into zip entry form before the
                        // entry is created.
                        name = ZipEntry.CleanName(name);
                        ZipEntry entry = new ZipEntry(name);
                        // The declared size is the full buffer length, which matches the bytes
                        // written on the next lines.
                        entry.Size = apkFileContents.Contents.Length;
                        zipStream.PutNextEntry(entry);
                        zipStream.Write(apkFileContents.Contents.ToArray(), 0, (int)apkFileContents.Contents.Length);
                    }
                    else
                    {
                        isLegal = false;
                        zipStream.Close();
                        if (File.Exists(fileName))
                            File.Delete(fileName);
                        break;
                    }
                }
                if (isLegal)
                {
                    zipStream.Finish();
                    zipStream.Close();
                    return true;
                }
                else
                {
                    Program.exception = "File name contains illegal characters.";
                    return false;
                }
            }
        }

        /// <summary>
        /// A name counts as legal unless Path.GetFileName or Path.GetDirectoryName rejects it with
        /// ArgumentException. The values they return are discarded.
        /// </summary>
        public static bool IsLegalFileName(string name)
        {
            bool isLegal = true;

            try
            {
                string fileName = Path.GetFileName(name);
                string dirName = Path.GetDirectoryName(name);
            }
            catch (ArgumentException)
            {
                isLegal = false;
            }
            return isLegal;
        }
        /// <summary>
        /// Resolves both paths and checks for a prefix match, ignoring case. The trailing separator
        /// stops a sibling such as C:\out2 from matching the base C:\out. Example: directory C:\out
        /// and path C:\out\..\x.txt resolve to C:\out\ and C:\x.txt, so the result is false. A null
        /// or empty directory means the current directory.
        /// </summary>
        private static bool IsInsideDirectory(string directory, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Works in two passes. The first checks every target path and marks each entry W (new) or
        /// X (already exists). After the user picks which existing files to replace, those are
        /// marked O. The second pass writes W and O entries and skips X. Any path that leaves the
        /// folder aborts the export before anything is written.
        /// </summary>
        public bool ExportToDirectory(string directory)
        {
            List<string> fileNames = new List<string>();
            List<string> exportTo = new List<string>();
            List<Int32> fileIndexes = new List<Int32>();
            int ctr = 0;
            int dupesCtr = 0;
            string pathCombine = "";
            // The shared lists are cleared so that duplicates from an earlier export do not reach
            // this dialog.
            existName.Clear();
            existIndex.Clear();
            existingFiles.Clear();
            try
            {
                foreach (_APKContents file in fileContents)
                {
                    pathCombine = Path.Combine(directory, file.FileName);
                    if (!IsInsideDirectory(directory, pathCombine))
                    {
                        Program.exception = "File name points outside the target folder.\n Path = " + pathCombine;
                        return false;
                    }
                    fileNames.Add(Path.GetFileName(pathCombine));
                    fileIndexes.Add(ctr);
                    if (File.Exists(pathCombine))
                    {
                        exportTo.Add("X");
                        // ctr equals this entry's position in fileContents, so fileNames[ctr] is
                        // the name that was just added.
                        existingFiles.Add(new sortexistingFiles { existName = fileNames[ctr], existIndex = ctr });
                        dupesCtr++;
                    }
                    else
                        exportTo.Add("W");
                    ctr++;
                }
            }
            catch (Exception e)
            {
                Program.exception = e.ToString() + "\n Path = " + pathCombine;
                dupesCtr = 0;
                return false;
            }
            if (dupesCtr > 0)
            {
                foreach (var item in existingFiles)
                {
                    // Orders the duplicates by their last three characters, then by full name.
                    // Each name gets its last three characters, padded to three, put in front of
                    // it. The .con extension is swapped to .xon so those files sort after most
                    // others. Example: a.con becomes a.xon, then xona.xon, while b.txt becomes
                    // txtb.txt and sorts first.
                    if (item.existName.EndsWith(".con"))
                    {
                        item.existName = item.existName.Replace(".con", ".xon");
                    }
                    item.existName = item.existName.Substring(Math.Max(0, item.existName.Length - 3)).PadLeft(3) + item.existName;
                }
                existingFiles.Sort(delegate(sortexistingFiles x, sortexistingFiles y)
                {
                    return x.existName.CompareTo(y.existName);
                });

                foreach (var item in existingFiles)
                {
                    // Undoes the .xon swap and strips the three-character prefix, which gives back
                    // the original names in their new order.
                    if (item.existName.Substring(item.existName.Length - 4) == ".xon")
                    {
                        item.existName = item.existName.Replace(".xon", ".con");
                    }
                    item.existName = item.existName.Substring(3, item.existName.Length - 3);
                }
                foreach (var item in existingFiles)
                {
                    existName.Add(item.existName);
                    existIndex.Add(item.existIndex);
                }
                // The dialog is modal. Each value in OverWrite.selected is used as a position in
                // the sorted existIndex list, which maps it back to an entry index so that the
                // entry's mark becomes O.
                using (OverWrite f = new OverWrite())
                {
                    f.ShowDialog();
                    List<Int32> selected = new List<Int32>(OverWrite.selected);
                    for (int i = 0; i < selected.Count; i++)
                    {
                        exportTo[existIndex[selected[i]]] = "O";
                    }
                }
            }
            int ctr2 = 0, numberOfFilesOverWritten = 0, numberOfFilesSkipped = 0, numberOfFilesTransferred = 0;
            try
            {
                foreach (_APKContents file in fileContents)
                {
                    pathCombine = Path.Combine(directory, file.FileName);
                    if (exportTo[ctr2] == "W" || exportTo[ctr2] == "O")
                    {
                        // Creates any subfolder named in the entry path before the file is
                        // written.
                        string dirname = Path.GetDirectoryName(pathCombine);
                        if (!Directory.Exists(dirname))
                            Directory.CreateDirectory(dirname);
                        // File.Create truncates an existing file, and that is how O entries are
                        // overwritten.
                        using (FileStream fs = File.Create(pathCombine))
                        {
                            fs.Write(file.Contents.ToArray(), 0, (int)file.Contents.Length);
                            fs.Close();
                        }
                        if (exportTo[ctr2] == "O")
                            numberOfFilesOverWritten++;
                        else
                            numberOfFilesTransferred++;
                    }
                    else
                        numberOfFilesSkipped++;
                    ctr2++;
                }
                // ctr still holds the number of entries counted in the first pass.
                string outputCounter = "\n\nNumber of files to be output : " + ctr;
                string filesWrittenCounter = "\nNumber of new files written  : " + numberOfFilesTransferred;
                string overwriteCounter = "\nNumber of files overwritten  : " + numberOfFilesOverWritten;
                string filesSkippedCounter = "\nNumber of files skipped         : " + numberOfFilesSkipped;
                string totalfilesCounter = "\nActual number of files output : " + (numberOfFilesTransferred  + numberOfFilesOverWritten);
                fileStats = outputCounter + filesWrittenCounter + overwriteCounter+ filesSkippedCounter + totalfilesCounter;
                 return true;
            }
            catch (Exception e)
            {
                Program.exception = e.ToString();
                return false;
            }
        }

    }
}
