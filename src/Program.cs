/*
 * Starts the Windows Forms app and runs MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace FriendLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
