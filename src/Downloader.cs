/*
 * Runs an external downloader executable for a URI and turns its tagged output lines into progress
 * reports and a result record. It then runs a stream-probe executable on the saved file, and
 * succeeds only if the file holds a stream of the requested type. The parse callback shares the
 * result and an error list with the rest of Run. Steps run in a fixed order: download, exit-code
 * check, file checks, probe validation; any failing step returns early with Error set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace ObriTro
{
    // Result or progress values remain with each operation and are never overwritten by another download.
    internal sealed class DownloadResult
    {
        /// <summary>
        /// Set to true only at the very end, after every check has passed; each early return leaves
        /// it false.
        /// </summary>
        public bool Success;
        public string Title = "";
        public string File = "";
        public string Error = "";
        /// <summary>
        /// Holds up to 12 output lines containing "ERROR", joined by newlines; Error carries the
        /// friendlier text derived from it.
        /// </summary>
        public string RawError = "";
    }

    internal sealed class DownloadProgress
    {
        public string Stage = "";
        public string Title = "";
        public string Detail = "";
        public int Percent = -1; // -1 = indeterminate
    }

    internal static class Downloader
    {
        // No real percentage is shown without actual information from the tool.
        public static async Task<DownloadResult> Run(Uri uri, string folder, int mode, int height, Action<DownloadProgress> progress, Action<string> log, CancellationToken ct)
        {
            var r = new DownloadResult();
            var errors = new List<string>();
            // Guards r, errors and the callbacks so that lines arriving from more than one thread,
            // if that happens, are handled one at a time.
            var gate = new object();
            Action<string> parse = delegate (string line)
            {
                lock (gate)
                {
                    log(line);
                    if (line.StartsWith("ELNETRA_TITLE:"))
                    {
                        // Substring(14) drops the 14-character title prefix; if the remainder is
                        // not valid JSON, the raw text is used as the title.
                        try { r.Title = "" + Json.Parse(line.Substring(14)); }
                        catch { r.Title = line.Substring(14); }
                        progress(new DownloadProgress { Title = r.Title, Stage = "Analizando calidad y formato" });
                    }
                    else if (line.StartsWith("ELNETRA_FILE:"))
                    {
                        // If JSON parsing fails, File stays empty, and the later file check then
                        // reports failure.
                        try { r.File = "" + Json.Parse(line.Substring(13)); } catch { }
                    }
                    else if (line.StartsWith("ELNETRA_PROGRESS:"))
                    {
                        // Expected fields: status, downloaded bytes, total, estimated total,
                        // speed, seconds remaining; lines with fewer than six fields are ignored.
                        string[] p = line.Substring(17).Split('|');
                        if (p.Length >= 6)
                        {
                            double cur = Logic.Num(p[1]);
                            double total = Logic.Num(p[2]);
                            bool est = false;
                            if (total <= 0)
                            {
                                // An estimate is only for the visual scale; it never replaces the
                                // actual downloaded bytes.
                                total = Logic.Num(p[3]);
                                est = total > 0;
                            }
                            // For example, cur 50 and total 200 give 25; a cur above total clamps
                            // to 100; with no total at all, -1 means indeterminate.
                            int pct = total > 0 ? (int)Math.Max(0, Math.Min(100, cur * 100.0 / total)) : -1;
                            string stage = p[0] == "finished"
                                ? "Pista recibida · preparando el siguiente paso"
                                : "Descargando pista de audio o video";
                            // "≈ " marks a total that came from the estimate field rather than the
                            // exact one.
                            string detail = Logic.Size(cur) + (total > 0 ? " / " + (est ? "≈ " : "") + Logic.Size(total) : "")
                                + "    |    " + Logic.Size(Logic.Num(p[4])) + "/s    |    Restante: " + Logic.ETA(Logic.Num(p[5]));
                            progress(new DownloadProgress { Stage = stage, Detail = detail, Percent = pct, Title = r.Title });
                        }
                    }
                    else if (line.StartsWith("ELNETRA_POST:"))
                    {
                        progress(new DownloadProgress
                        {
                            Stage = mode == 2 ? "Convirtiendo el audio a MP3" : "Uniendo audio y video / preparando archivo",
                            Detail = "Procesamiento local · no cierres la aplicación",
                            Title = r.Title
                        });
                    }
                    else if (line.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0 && errors.Count < 12) errors.Add(line);
                }
            };

            // The exit code decides the first failure path; parse is invoked for each output line.
            int exit = await Runner.Run(Path.Combine(Program.Tools, "yt-dlp.exe"),
                Logic.DownloadArgs(uri, folder, mode, height, Program.Tools), parse, ct).ConfigureAwait(false);

            if (exit != 0)
            {
                r.RawError = string.Join("\n", errors.ToArray());
                r.Error = Logic.FriendlyError(r.RawError);
                return r;
            }
            // The checks short-circuit, so FileInfo is only built for an existing path; IsInside
            // rejects a reported path outside the target folder.
            if (string.IsNullOrEmpty(r.File) || !Logic.IsInside(r.File, folder) || !File.Exists(r.File) || new FileInfo(r.File).Length <= 0)
            {
                r.Error = "El motor terminó sin entregar un archivo verificable. El enlace puede ser una transmisión en vivo o tener restricciones.";
                return r;
            }

            // A saved file is not trusted merely because the exit finished. Validate that it
            // contains the requested stream type before it is shown as a completed download.
            progress(new DownloadProgress
            {
                Stage = "Validando el archivo guardado",
                Title = r.Title,
                Detail = "Comprobando que contiene " + (mode == 2 ? "audio" : "video")
            });
            var probe = new StringBuilder();
            var probeGate = new object();
            int pExit = await Runner.Run(Path.Combine(Program.Tools, "ffprobe.exe"),
                new[] { "-v", "error", "-show_entries", "stream=codec_type", "-of", "json", r.File },
                delegate (string l)
                {
                    // Output is capped at 1048576 characters; lines beyond that are dropped, which
                    // would likely break the JSON and fail validation.
                    lock (probeGate) { if (probe.Length < 1048576) probe.AppendLine(l); }
                }, ct).ConfigureAwait(false);
            bool valid = false;
            if (pExit == 0)
            {
                try
                {
                    // Expects an object with a "streams" list; a missing key or wrong shape
                    // throws, is caught, and leaves valid false.
                    var doc = (IDictionary<string, object>)Json.Parse(probe.ToString());
                    valid = ((System.Collections.IEnumerable)doc["streams"]).Cast<IDictionary<string, object>>()
                        .Any(x => Json.Str(x, "codec_type") == (mode == 2 ? "audio" : "video"));
                }
                catch { }
            }
            // Reached with valid false either when the probe exits nonzero or when its output
            // cannot be read as expected.
            if (!valid)
            {
                r.Error = "Se guardó un archivo, pero no pasó la validación de audio/video. No se marca como completado.";
                return r;
            }
            r.Success = true;
            return r;
        }
    }
}
