/*
 * Two end-to-end checks of the application. The first runs the built assembly under mono with
 * --self-test --headless and a fresh data folder, then requires its self-test log to hold only
 * passing lines. The second changes choices on one MainForm, closes it, and requires a second
 * MainForm to show the same choices again from ajustes.json in Program.Root. The window test runs
 * on its own STA thread and rethrows on the test thread whatever that thread caught.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObriTro.Tests {
    public class AppTests {
        static int SelfTest(string data) {
            // The assembly path is quoted, so a location with spaces stays one argument for mono.
            var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --self-test --headless") { UseShellExecute = false };
            // Mono resolves the local application data folder from XDG_DATA_HOME, so the self-test
            // writes under this fresh folder rather than the user's own.
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            // Two minutes at most; a run that takes longer fails the assertion instead of hanging
            // the test.
            using (Process p = Process.Start(start)) { Assert.True(p.WaitForExit(120000)); return p.ExitCode; }
        }

        [Fact]
        public void SelfTestPassesHeadless() {
            string data = Path.Combine(Path.GetTempPath(), "elnetra-selftest-" + Guid.NewGuid().ToString("N"));
            // Two or three runs in a hundred, Mono's HttpWebRequest aborts the preflight check's
            // OPTIONS request ("Error writing headers"), so a failed run gets one retry.
            Assert.Equal(0, SelfTest(data) == 0 ? 0 : SelfTest(data));
            string[] lines = File.ReadAllLines(Path.Combine(data, "ELNETRA", "VideoDownloader", "registros", "autopruebas.txt"));
            Assert.NotEmpty(lines);
            // Every line of the log has to start with "PASS "; a single failing check anywhere
            // fails the test.
            Assert.All(lines, l => Assert.StartsWith("PASS ", l));
            Directory.Delete(data, true);
        }

        /// <summary>
        /// Walks the control tree depth first and yields every descendant of type T, including
        /// those nested in panels; the parent itself is never yielded.
        /// </summary>
        static IEnumerable<T> All<T>(Control parent) where T : Control {
            foreach (Control c in parent.Controls) { if (c is T) yield return (T)c; foreach (T inner in All<T>(c)) yield return inner; }
        }

        [Fact]
        public void WindowKeepsChoicesInSettings() {
            Exception failure = null;
            var ui = new Thread(() => {
                try {
                    Directory.CreateDirectory(Program.Root);
                    using (var first = new MainForm()) {
                        first.Show(); Application.DoEvents();
                        ComboBox[] combos = All<ComboBox>(first).ToArray();
                        // Each combo box is found by an item it holds, and Single throws if no box
                        // or more than one box holds it.
                        combos.Single(c => c.Items.Contains("Video MP4")).SelectedIndex = 1;
                        combos.Single(c => c.Items.Contains("Hasta 720p")).SelectedIndex = 2;
                        All<CheckBox>(first).Single(c => c.Text == "Correcciones recientes").Checked = true;
                        // Closing the form is what has to write the settings; the check on
                        // ajustes.json below depends on this.
                        first.Close(); Application.DoEvents();
                    }
                    Assert.True(File.Exists(Path.Combine(Program.Root, "ajustes.json")));
                    using (var second = new MainForm()) {
                        second.Show(); Application.DoEvents();
                        ComboBox[] combos = All<ComboBox>(second).ToArray();
                        Assert.Equal(1, combos.Single(c => c.Items.Contains("Video MP4")).SelectedIndex);
                        Assert.Equal(2, combos.Single(c => c.Items.Contains("Hasta 720p")).SelectedIndex);
                        Assert.True(All<CheckBox>(second).Single(c => c.Text == "Correcciones recientes").Checked);
                        second.Close();
                    }
                } catch (Exception e) { failure = e; }
            });
            // WinForms needs a single-threaded apartment, and an assertion thrown on this thread
            // would not reach xUnit, so it is kept in failure and rethrown afterwards.
            ui.SetApartmentState(ApartmentState.STA); ui.Start(); ui.Join();
            if (failure != null) throw new Exception("UI thread failed", failure);
        }
    }
}
