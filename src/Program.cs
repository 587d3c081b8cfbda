/*
 * Runs the launcher window on an STA thread with the command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace SPGameLauncher
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new Launcher(args));
        }
    }
}
