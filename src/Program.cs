using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("NorsaTra.Tests")]
namespace NorsaTra
{
    /// <summary>
    /// The start: builds the form for the default state folder or the one given as the first
    /// argument, runs it, and installs a staged launcher update once the window has closed.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Folder of crash.log; the default state folder until Main knows the real one.
        /// </summary>
        private static string StateDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelveLor");

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) { LogCrash(e.Exception); };
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e) { LogCrash(e.ExceptionObject as Exception); };
            LauncherForm form;
            try
            {
                if (args.Length > 0 && args[0].Length > 0)
                {
                    StateDir = Path.GetFullPath(args[0]);
                    form = new LauncherForm(StateDir);
                }
                else
                    form = new LauncherForm();
            }
            catch (Exception ex)
            {
                // A missing signed profile or key stops the launcher before any window exists.
                LogCrash(ex);
                MessageBox.Show(ex.Message, "NorsaTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.Run(form);
            form.ApplyLauncherUpdateAfterExit();
        }

        /// <summary>
        /// Appends a UTC-stamped exception to crash.log in the state folder. Never throws.
        /// </summary>
        internal static void LogCrash(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(StateDir);
                File.AppendAllText(Path.Combine(StateDir, "crash.log"),
                    DateTime.UtcNow.ToString("o") + " " + ex + Environment.NewLine);
            }
            catch { }
        }
    }
}
