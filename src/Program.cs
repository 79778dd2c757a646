/*
 * Starts the app as a single instance guarded by a named mutex, and lets a freshly updated copy
 * wait for the old one to exit before showing the main form.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Pelex.Core;
using Pelex.UI;

namespace Pelex
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Mono blocks a pool thread on each read of a session's output and on its exit wait,
            // so a higher floor leaves threads for the device list and for stopping sessions.
            ThreadPool.SetMinThreads(32, 32);
            bool updated = args.Contains(Updater.UpdatedArgument);
            bool first;
            using (var single = new Mutex(true, @"Pelex.SingleInstance", out first)) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // After an update, the old process may still hold the mutex, so the new one waits
                // for it instead of reporting a duplicate.
                if (!first && updated) first = WaitForPrevious(single);

                if (!first) {
                    MessageBox.Show("O Pelex já está aberto.", "Pelex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.Run(new MainForm(updated));
            }
        }

        private static bool WaitForPrevious(Mutex instance)
        {
            // Waits up to 30 seconds. An abandoned mutex means the previous owner ended without
            // releasing it; the wait still grants ownership, so it counts as acquired.
            try { return instance.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { return true; }
        }
    }
}
