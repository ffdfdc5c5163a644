/*
 * Opens the main window only if no other process holds a global named mutex keyed by the
 * assembly's GUID. A second launch shows an error and exits.
 */
using System;
using System.Windows.Forms;

namespace TelneDex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var appAssembly = typeof(Program).Assembly;
            // Expects the assembly to carry a GuidAttribute; with none, the [0] index throws.
            var appGuid = ((System.Runtime.InteropServices.GuidAttribute)appAssembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true)[0]).Value;
            var appName = appAssembly.GetName().Name;
            using (var mutex = new System.Threading.Mutex(false, "Global\\" + appGuid))
            {
                // A zero timeout tests ownership without waiting. A successful WaitOne holds the
                // mutex for as long as the window runs.
                if (!mutex.WaitOne(0, false))
                {
                    MessageBox.Show("An instance of the " + appName + " application is already running.", appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainWindow());
            }

        }
    }
}
