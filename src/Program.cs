/*
 * Starts the application with a main window that opens each command-line path as a module tab.
 */
using System;
using System.Windows.Forms;

namespace de1c77
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(args));
        }
    }
}
