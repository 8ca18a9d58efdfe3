/*
 * Runs Downloader.Run against the tools that the constructor copies into Program.Tools, each test
 * with its own temporary folder that Dispose removes. The tests check the file name, the title and
 * the progress of an MP4 download, an MP3 download, the message for a live stream, a cancellation
 * made before launch, and a cancellation made mid-download that has to leave no process running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObriTro.Tests {
    public class DownloadTests : IDisposable {
        readonly string folder = Path.Combine(Path.GetTempPath(), "elnetra-videos-" + Guid.NewGuid().ToString("N"));
        public DownloadTests() { Stubs.PlaceTools(); Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        Task<DownloadResult> Run(string url, int mode, int height, List<DownloadProgress> seen, CancellationToken ct) {
            // Progress reports are added under a lock because they may arrive from other threads;
            // log lines are ignored.
            return Downloader.Run(new Uri(url), folder, mode, height, p => { lock (seen) seen.Add(p); }, line => { }, ct);
        }

        [Fact]
        public async Task Mp4WithHeightLimitCompletes() {
            var seen = new List<DownloadProgress>();
            DownloadResult r = await Run("https://www.youtube.com/watch?v=BaW_jenozKc", 0, 480, seen, CancellationToken.None);
            Assert.True(r.Success, r.Error + r.RawError);
            Assert.True(Logic.IsInside(r.File, folder));
            Assert.EndsWith("[480p].mp4", r.File);
            Assert.Equal("Prueba de youtube BaW_jenozKc", r.Title);
            // A known percent with a " / " detail shows that the download progress template
            // reached the caller.
            Assert.Contains(seen, p => p.Percent >= 0 && p.Detail.Contains(" / "));
            Assert.Contains(seen, p => p.Stage.StartsWith("Pista recibida"));
        }

        [Fact]
        public async Task Mp3PassesTheAudioCheck() {
            // The id ABC comes from the last path segment; mode 2 asks for MP3, so the requested
            // height should not matter.
            DownloadResult r = await Run("https://vm.tiktok.com/ABC/", 2, 1080, new List<DownloadProgress>(), CancellationToken.None);
            Assert.True(r.Success, r.Error + r.RawError);
            Assert.EndsWith("[audio].mp3", r.File);
        }

        [Fact]
        public async Task LiveStreamFailsWithItsMessage() {
            // A path under /live/ marks the stream as live, and it is refused only when
            // --match-filters holds !is_live, so this also shows that Downloader passes that
            // filter.
            DownloadResult r = await Run("https://www.youtube.com/live/abc123", 0, 720, new List<DownloadProgress>(), CancellationToken.None);
            Assert.False(r.Success);
            Assert.Equal("Esta versión descarga videos terminados, no transmisiones en vivo.", r.Error);
            Assert.Contains("ERROR:", r.RawError);
            Assert.Contains("does not pass filter", r.RawError);
        }

        [Fact]
        public async Task CancelledBeforeStartLaunchesNothing() {
            bool output = false;
            var cancelled = new CancellationToken(true);
            // The token is cancelled before the call, so Runner.Run has to throw before yt-dlp
            // prints anything.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Runner.Run(Path.Combine(Program.Tools, "yt-dlp.exe"), new[] { "--version" }, line => output = true, cancelled));
            Assert.False(output);
        }

        [Fact]
        public async Task CancelEndsTheWholeProcessTree() {
            using (var cts = new CancellationTokenSource()) {
                // Cancels at the first progress report with a known percent, which is while ffmpeg
                // is running as a child of yt-dlp.
                Task<DownloadResult> run = Downloader.Run(new Uri("https://youtu.be/abcdef"), folder, 1, 0, p => { if (p.Percent >= 0) cts.Cancel(); }, line => { }, cts.Token);
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
            }
            // Gives the killed processes a moment to leave /proc.
            Thread.Sleep(300);
            // Every stand-in of this run names the folder on its command line.
            var left = Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])).Where(d => {
                // A process can exit between the listing and the read, and some cmdline files
                // can't be read; both count as nothing left.
                try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(folder); } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
            }).ToList();
            Assert.Empty(left);
        }
    }
}
