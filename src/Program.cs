/*
 * Starts the application on MainForm; exception holds the error text that MainForm shows after a
 * failed export.
 */
using System;
using System.Windows.Forms;

namespace APKExtractor
{
    static class Program
    {
        public static string exception = "";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
