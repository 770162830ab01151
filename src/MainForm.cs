/*
 * Shows a window for opening one route package, viewing its header and file names, and writing its
 * files to a folder or a zip file. Opening builds an _APKFile and then reads both its properties
 * and static fields of _APKFile, so those statics must be read right after construction. The
 * extract and zip handlers act on the package kept in apkFile and do nothing while it is null.
 * When an export fails, they show the text left in Program.exception.
 */
using System;
using System.Windows.Forms;

namespace APKExtractor
{
    class MainForm : Form
    {
        internal Label headerLabel = new Label();
        internal ListBox fileList = new ListBox();
        /// <summary>
        /// Holds the package last opened without corruption; it is null before any open and after a
        /// corrupt one.
        /// </summary>
        private _APKFile apkFile;

        public MainForm()
        {
            Text = "APK Extractor";
            Width = 600;
            Height = 450;
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            AddButton(buttons, "Open...", OpenClick);
            AddButton(buttons, "Extract to folder...", ExtractClick);
            AddButton(buttons, "Export to zip...", ZipClick);
            headerLabel.Dock = DockStyle.Top;
            headerLabel.Height = 80;
            fileList.Dock = DockStyle.Fill;
            // The Fill control is added first because docking lays controls out starting from the
            // last one added: the buttons take the top, the label sits below them, and the list
            // gets the space that remains.
            Controls.Add(fileList);
            Controls.Add(headerLabel);
            Controls.Add(buttons);
        }

        private static void AddButton(Control parent, string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            parent.Controls.Add(button);
        }

        private void OpenClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Route packages (*.apk)|*.apk" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    OpenPackage(dialog.FileName);
            }
        }

        internal void OpenPackage(string path)
        {
            apkFile = new _APKFile(path);
            // The view is cleared before the corruption check, so a corrupt package leaves an
            // empty view rather than the previous package's header and list.
            headerLabel.Text = "";
            fileList.Items.Clear();
            // This static flag is set by the constructor just run and is reset for each new
            // package, so it describes only this one.
            if (_APKFile.corruptFile)
            {
                apkFile = null;
                MessageBox.Show(this, "The package is corrupt:\n" + path, Text);
                return;
            }
            headerLabel.Text = "Route name: " + apkFile.RouteName + "\nFolder name: " + apkFile.FolderName
                + "\nRoute ID: " + apkFile.RouteID + "\nTDB serial: " + _APKFile.tdbSer
                + "\nNumber of files: " + _APKFile.filesToBeCreated;
            foreach (_APKContents file in apkFile.FileContents)
                fileList.Items.Add(file.FileName);
        }

        private void ExtractClick(object sender, EventArgs e)
        {
            if (apkFile == null)
                return;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                if (apkFile.ExportToDirectory(dialog.SelectedPath))
                    MessageBox.Show(this, "Extracted to " + dialog.SelectedPath + _APKFile.fileStats, Text);
                else
                    MessageBox.Show(this, Program.exception, Text);
            }
        }

        private void ZipClick(object sender, EventArgs e)
        {
            if (apkFile == null)
                return;
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Zip files (*.zip)|*.zip" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                if (apkFile.ExportToZipFile(dialog.FileName))
                    MessageBox.Show(this, "The zip file was written:\n" + dialog.FileName, Text);
                else
                    MessageBox.Show(this, Program.exception, Text);
            }
        }
    }
}
