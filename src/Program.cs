/*
 * Starts the WinForms message loop with MainForm as the main window.
 */
using System;
using System.Windows.Forms;

namespace MsSqlGenerator
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
