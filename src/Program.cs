using System;
using System.Windows.Forms;

namespace NcStudioSvc
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Sets up the message queue before Startup: a test (-t) may end the process at once, and
            // Mono aborts an exit that meets the window system half set up.
            Application.DoEvents();
            var bootstrapper = new Bootstrapper();
            bootstrapper.Startup(args);
            Application.Run();
            bootstrapper.Exit();
        }
    }
}
