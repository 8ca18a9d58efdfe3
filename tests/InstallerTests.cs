/*
 * Drives ToolInstaller.Ensure and collects every progress report it gives. The first test starts
 * with no tools folder and expects the three numbered steps, the final message, a stable version
 * file and no leftover subfolders. The second starts with the tools in place and an outdated
 * version file, and expects the nightly version to be written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObriTro.Tests {
    public class InstallerTests {
        static async Task<List<ToolProgress>> Ensure(bool update, bool nightly) {
            var seen = new List<ToolProgress>();
            using (var tools = new ToolInstaller(p => { lock (seen) seen.Add(p); })) await tools.Ensure(update, nightly, CancellationToken.None);
            return seen;
        }

        [Fact]
        public async Task FirstUseInstallsAllFourTools() {
            // Removing the folder forces the full first-use install.
            if (Directory.Exists(Program.Tools)) Directory.Delete(Program.Tools, true);
            List<ToolProgress> seen = await Ensure(false, false);
            Assert.True(ToolInstaller.Ready);
            foreach (string step in new[] { "1/3", "2/3", "3/3", "Componentes listos" }) Assert.Contains(seen, p => p.Text.StartsWith(step));
            Assert.Equal("2026.12.01 (estable)", File.ReadAllText(Path.Combine(Program.Tools, "yt-dlp.version.txt")));
            // Any folder used while installing has to be gone once the install ends.
            Assert.Empty(Directory.GetDirectories(Program.Tools));
        }

        [Fact]
        public async Task UpdateTakesTheNightlyBuild() {
            Stubs.PlaceTools();
            // A marker that matches no real version, so only a rewrite by the update can pass the
            // check below.
            File.WriteAllText(Path.Combine(Program.Tools, "yt-dlp.version.txt"), "anterior");
            await Ensure(true, true);
            Assert.Equal("2026.12.13.000000 (nightly)", File.ReadAllText(Path.Combine(Program.Tools, "yt-dlp.version.txt")));
            Assert.True(ToolInstaller.Ready);
        }
    }
}
