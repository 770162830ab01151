/*
 * Asks which existing files may be overwritten by listing _APKFile.existName; on OK it stores the
 * checked positions in the static selected list. Those indices refer to positions in existName.
 * Closing the window any other way leaves selected empty, because the constructor clears it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace APKExtractor
{
    class OverWrite : Form
    {
        public static List<Int32> selected = new List<Int32>();
        private CheckedListBox fileList = new CheckedListBox();
        private Button okButton = new Button();

        public OverWrite()
        {
            selected.Clear();
            Text = "These files exist: check the ones to overwrite";
            Width = 450;
            fileList.Dock = DockStyle.Fill;
            fileList.CheckOnClick = true;
            fileList.Items.AddRange(_APKFile.existName.ToArray());
            okButton.Text = "OK";
            okButton.Dock = DockStyle.Bottom;
            okButton.Click += delegate
            {
                foreach (int index in fileList.CheckedIndices)
                    selected.Add(index);
                Close();
            };
            Controls.Add(fileList);
            Controls.Add(okButton);
        }
    }
}
