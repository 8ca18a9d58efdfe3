using System;
using System.IO;
using System.Linq;
using Xunit;

// Program.Tools and the local data folder are one per process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriTro.Tests {
    static class Stubs {
        /// <summary>A stand-in built by stubs/with-stubs, found on PATH.</summary>
        public static string Find(string name) {
            return Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, name)).First(File.Exists);
        }
        /// <summary>Places the stand-ins in Program.Tools, where the installer would leave the tools.</summary>
        public static void PlaceTools() {
            Directory.CreateDirectory(Program.Tools);
            foreach (string name in new[] { "yt-dlp.exe", "ffmpeg.exe", "ffprobe.exe", "deno.exe" }) File.Copy(Find(name), Path.Combine(Program.Tools, name), true);
        }
    }
}
