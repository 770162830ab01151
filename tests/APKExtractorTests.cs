/*
 * Tests package reading, the main window, folder and zip export, and the overwrite dialog against
 * packages built on the fly. Package writes the binary layout and gzips it into a per-test
 * temporary folder, and each test opens the result with _APKFile. Results are checked through
 * instance members and through the static fields the program shares between calls.
 * ExtractAnswering drives the modal overwrite dialog from a timer so that extraction can run
 * without a user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace APKExtractor.Tests
{
    // One class: the program keeps static state, so these tests run one after another.
    public class APKExtractorTests : IDisposable
    {
        /// <summary>
        /// The names mix backslash paths at two depths with a root-level file. The last text holds
        /// a null and a control byte, so contents must be copied byte for byte.
        /// </summary>
        static readonly string[] Names = { @"ROUTES\MYROUTE\readme.txt", @"TRAINS\CONSISTS\a.con", @"TRAINS\TRAINSET\b.eng", "top.dat" };
        static readonly string[] Texts = { "route text", "consist1", "engine", "\0\u0001dat" };
        /// <summary>
        /// Each test instance gets a fresh random folder, which Dispose removes along with
        /// everything in it.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public APKExtractorTests()
        {
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        // Writes a package in the format _APKReader.ReadFields reads; cut drops that many bytes from its end.
        string Package(string[] names, int cut = 0)
        {
            // The layout is three strings (route name, folder name, route ID), an int serial and
            // an int file count, then for each file its byte length, name string and raw bytes.
            MemoryStream raw = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(raw);
            foreach (string text in new[] { "My Route", "MYROUTE", "ID-42" })
                WriteString(writer, text);
            writer.Write(1234);
            writer.Write(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                writer.Write(Encoding.ASCII.GetByteCount(Texts[i]));
                WriteString(writer, names[i]);
                writer.Write(Encoding.ASCII.GetBytes(Texts[i]));
            }
            string path = Path.Combine(temp, Path.GetRandomFileName() + ".apk");
            using (var gzip = new System.IO.Compression.GZipStream(File.Create(path), System.IO.Compression.CompressionMode.Compress))
                gzip.Write(raw.ToArray(), 0, (int)raw.Length - cut);
            return path;
        }

        static void WriteString(BinaryWriter writer, string text)
        {
            // The length counts the terminating null, and UTF-16 bytes follow, so "ID-42" becomes
            // 6 and then twelve bytes.
            writer.Write(text.Length + 1);
            writer.Write(Encoding.Unicode.GetBytes(text + "\0"));
        }

        static string Read(string path)
        {
            return File.ReadAllText(path, Encoding.ASCII);
        }

        [Fact]
        public void OpenReadsHeaderAndFiles()
        {
            _APKFile apk = new _APKFile(Package(Names));
            Assert.False(_APKFile.corruptFile);
            Assert.Equal("My Route", apk.RouteName);
            Assert.Equal("MYROUTE", apk.FolderName);
            Assert.Equal("ID-42", apk.RouteID);
            Assert.Equal("1234", _APKFile.tdbSer);
            Assert.Equal(4, _APKFile.filesToBeCreated);
            Assert.Equal(Names, apk.FileContents.Select(f => f.FileName));
            Assert.Equal(Texts, apk.FileContents.Select(f => Encoding.ASCII.GetString(f.Contents.ToArray())));
        }

        [Fact]
        public void PackageCutShortIsCorruptAndTheNextGoodOneIsNot()
        {
            _APKFile cut = new _APKFile(Package(Names, 3));
            Assert.True(_APKFile.corruptFile);
            // A short package yields no files at all, not even the three that were complete.
            Assert.Empty(cut.FileContents);

            _APKFile good = new _APKFile(Package(Names));
            // The static corruptFile is cleared by the next good package rather than staying set.
            Assert.False(_APKFile.corruptFile);
            Assert.Equal(4, good.FileContents.Count);
        }

        [Fact]
        public void MainWindowShowsTheOpenedPackage()
        {
            using (MainForm form = new MainForm())
            {
                form.OpenPackage(Package(Names));
                Assert.Contains("My Route", form.headerLabel.Text);
                Assert.Equal(Names, form.fileList.Items.Cast<string>());
            }
        }

        [Fact]
        public void ExtractWritesEveryFileAndRefusesNamesOutsideTheFolder()
        {
            string target = Path.Combine(temp, "out");
            Directory.CreateDirectory(target);
            Assert.True(new _APKFile(Package(Names)).ExportToDirectory(target));
            for (int i = 0; i < Names.Length; i++)
                Assert.Equal(Texts[i], Read(Path.Combine(target, Names[i].Replace('\\', Path.DirectorySeparatorChar))));
            Assert.Contains("Number of new files written  : 4", _APKFile.fileStats);

            // The message is cleared so that the assertion below sees only the text from this
            // export.
            Program.exception = "";
            // A name that climbs out of the target makes the export return false, and x.txt must
            // not appear in the target's parent.
            Assert.False(new _APKFile(Package(new[] { "ok.txt", @"..\x.txt" })).ExportToDirectory(target));
            Assert.Contains("outside the target folder", Program.exception);
            Assert.False(File.Exists(Path.Combine(temp, "x.txt")));
        }

        [Fact]
        public void ZipHoldsEveryFileUnderItsCleanedName()
        {
            string zipPath = Path.Combine(temp, "out.zip");
            Assert.True(new _APKFile(Package(Names)).ExportToZipFile(zipPath));
            using (ZipFile zip = new ZipFile(zipPath))
            {
                // Entries keep package order, with backslashes turned into forward slashes.
                Assert.Equal(Names.Select(n => n.Replace('\\', '/')), zip.Cast<ZipEntry>().Select(e => e.Name));
                for (int i = 0; i < Names.Length; i++)
                    using (StreamReader reader = new StreamReader(zip.GetInputStream(zip.GetEntry(Names[i].Replace('\\', '/'))), Encoding.ASCII))
                        Assert.Equal(Texts[i], reader.ReadToEnd());
            }
        }

        // Extracts apk into target while a timer answers the OverWrite dialog by checking the name toCheck;
        // gives the names the dialog listed.
        static List<string> ExtractAnswering(_APKFile apk, string target, string toCheck)
        {
            List<string> listed = new List<string>();
            // A Windows Forms timer ticks on the UI message loop, which the modal dialog's own
            // loop keeps pumping during the export.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                OverWrite dialog = Application.OpenForms.OfType<OverWrite>().FirstOrDefault();
                if (dialog == null)
                    return;
                // The timer is stopped before answering so that the dialog is handled only once
                // per export.
                timer.Stop();
                CheckedListBox list = dialog.Controls.OfType<CheckedListBox>().Single();
                listed.AddRange(list.Items.Cast<string>());
                list.SetItemChecked(listed.IndexOf(toCheck), true);
                // Clicking OK stores the checked index and closes the dialog, which lets the
                // export continue.
                dialog.Controls.OfType<Button>().Single().PerformClick();
            };
            timer.Start();
            Assert.True(apk.ExportToDirectory(target));
            timer.Dispose();
            return listed;
        }

        [Fact]
        public void OverwriteDialogOverwritesOnlyTheCheckedFiles()
        {
            string target = Path.Combine(temp, "out");
            _APKFile apk = new _APKFile(Package(Names));
            // The target does not exist yet, so the first export creates it and writes all four
            // files with no dialog to answer.
            Assert.True(apk.ExportToDirectory(target));
            string readme = Path.Combine(target, "ROUTES", "MYROUTE", "readme.txt");
            string consist = Path.Combine(target, "TRAINS", "CONSISTS", "a.con");
            File.WriteAllText(readme, "changed");
            File.WriteAllText(consist, "changed");

            // All four files now exist, and the dialog lists them in reverse of package order.
            string[] sorted = { "top.dat", "b.eng", "readme.txt", "a.con" };
            Assert.Equal(sorted, ExtractAnswering(apk, target, "a.con").Select(Path.GetFileName));
            // Only the checked file is rewritten: the other edited file keeps its change, and the
            // three unchecked ones count as skipped.
            Assert.Equal("consist1", Read(consist));
            Assert.Equal("changed", Read(readme));
            Assert.Contains("Number of files overwritten  : 1", _APKFile.fileStats);
            Assert.Contains("Number of files skipped         : 3", _APKFile.fileStats);

            // A second run lists the same four files, and checking readme.txt restores its text.
            Assert.Equal(sorted, ExtractAnswering(apk, target, "readme.txt").Select(Path.GetFileName));
            Assert.Equal("route text", Read(readme));
        }
    }
}
