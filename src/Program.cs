/*
 * Starts the program. It creates the data and log folders, runs the self-tests when --self-test is
 * given, and otherwise opens one main window per user. A startup failure is logged to a file and
 * shown in a message box, or with --headless it is printed to standard error with exit code 1.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace ObriTro {
    static class Program {
        public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELNETRA", "VideoDownloader");
        public static readonly string Tools = Path.Combine(Root, "herramientas");
        public static readonly string Logs = Path.Combine(Root, "registros");

        [STAThread]
        public static void Main(string[] args) {
            try {
                Directory.CreateDirectory(Root);
                Directory.CreateDirectory(Logs);
                // Self-tests return before the mutex is taken, so they run even while a window is
                // open.
                if (Array.Exists(args, delegate(string a) { return a == "--self-test"; })) {
                    SelfTests.Run(Array.Exists(args, delegate(string a) { return a == "--headless"; }));
                    return;
                }
                bool created;
                string user; try { user = WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { user = Environment.UserName; }
                // The mutex name carries the user SID (the user name where the runtime can't give it)
                // under the Local namespace, so each user in each session gets one open copy and other
                // users are not blocked.
                using (Mutex single = new Mutex(true, "Local\\ObriTroDownloader_" + user, out created)) {
                    if (!created) {
                        MessageBox.Show("ELNETRA Video Downloader ya está abierto. Revisa la barra de tareas.", "ELNETRA");
                        return;
                    }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Exceptions on the UI thread go to ReportError instead of the default Windows
                    // Forms dialog.
                    Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) { ReportError(e.Exception); };
                    Application.Run(new MainForm());
                }
            } catch (Exception ex) {
                // This applies whenever --headless is present, with or without --self-test.
                if (Array.Exists(args, delegate(string a) { return a == "--headless"; })) {
                    Console.Error.WriteLine(ex.ToString());
                    Environment.ExitCode = 1;
                    return;
                }
                ReportError(ex);
            }
        }

        /// <summary>
        /// Overwrites error_inicio.txt with the full exception on every call, and ignores a failed
        /// write so the message box still appears.
        /// </summary>
        static void ReportError(Exception e) {
            try {
                Directory.CreateDirectory(Logs);
                File.WriteAllText(Path.Combine(Logs, "error_inicio.txt"), e.ToString(), System.Text.Encoding.UTF8);
            } catch {}
            MessageBox.Show("No se pudo completar la operación.\n\n" + e.Message + "\n\nRegistro: " + Logs, "ELNETRA Video Downloader", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
