/*
 * Starts the Windows Forms message loop on an STA thread, with Form1 as the main window.
 */
using System;
using System.Windows.Forms;

namespace A600_4G_01_debugger
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
