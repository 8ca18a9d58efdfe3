// Stand-in for yt-dlp together with the video platforms, which can't be reached here. It honours the
// arguments that Logic.DownloadArgs writes: the media is a short test pattern with a tone that it makes
// with the ffmpeg of --ffmpeg-location, and the real progress of that work goes through the
// --progress-template and --print templates. The id and title come from the URL.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Parses the command line into opts, builds the info fields from the URL, then writes each needed
/// track with the ffmpeg of --ffmpeg-location while passing that ffmpeg's -progress output through
/// the --progress-template lines, and finally merges the tracks or converts the sound in a post
/// step that ends in the filled --output name. Info is shared by Fill, Print and Track, so the
/// format_id that Track sets is what later templates see.
/// </summary>
static class YtDlp {
    const int Seconds = 3;
    static readonly Dictionary<string, List<string>> opts = new Dictionary<string, List<string>>();
    static readonly Dictionary<string, object> info = new Dictionary<string, object>();
    static string ffmpeg;

    static List<string> All(string name) { List<string> v; return opts.TryGetValue(name, out v) ? v : new List<string>(); }
    static string One(string name, string fallback) { var v = All(name); return v.Count > 0 && v[v.Count - 1] != null ? v[v.Count - 1] : fallback; }

    static int Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        string url = null;
        // An option takes the next word as its value unless that word is another option.
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--") { url = i + 1 < args.Length ? args[i + 1] : null; break; }
            // Prints one fixed version string, whereas yt-dlp itself prints the version of the
            // build that runs.
            if (args[i] == "--version") { Console.WriteLine("2026.12.01"); return 0; }
            string name = args[i], value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : null;
            if (!opts.ContainsKey(name)) opts[name] = new List<string>();
            opts[name].Add(value);
        }
        Uri uri;
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out uri) || !uri.Scheme.StartsWith("http")) { Console.Error.WriteLine("ERROR: Unsupported URL: " + url); return 1; }
        string id = Regex.Match(uri.Query, @"[?&]v=([^&]+)").Groups[1].Value;
        if (id == "") id = uri.AbsolutePath.Trim('/').Split('/').Last();
        if (id == "") id = uri.Host;
        string[] labels = uri.Host.Split('.'); string site = labels[Math.Max(0, labels.Length - 2)];
        info["id"] = id; info["title"] = "Prueba de " + site + " " + id; info["is_live"] = uri.AbsolutePath.StartsWith("/live/");
        Console.WriteLine("[" + site + "] Extracting URL: " + url);
        // Of all --match-filters values, this honours only the exact text !is_live, whereas yt-dlp
        // evaluates any filter expression it is given.
        if (All("--match-filters").Contains("!is_live") && (bool)info["is_live"]) {
            Console.Error.WriteLine("ERROR: [" + site + "] " + id + ": " + info["title"] + " does not pass filter (!is_live), skipping ..");
            return 1;
        }
        string location = One("--ffmpeg-location", "");
        ffmpeg = Directory.Exists(location) ? Path.Combine(location, "ffmpeg.exe") : location;
        bool audio = opts.ContainsKey("--extract-audio");
        Match limit = Regex.Match(One("--format", ""), @"height<=(\d+)");
        // Never makes more than 720 lines, whatever --format asks, whereas yt-dlp chooses among
        // the formats that the site offers; height<=480 gives 480 lines and a width of (853+1)/2*2
        // = 854.
        int height = Math.Min(720, limit.Success ? int.Parse(limit.Groups[1].Value) : 720) / 2 * 2, width = (height * 16 / 9 + 1) / 2 * 2;
        info["ext"] = audio ? One("--audio-format", "mp3") : One("--merge-output-format", "mkv");
        string folder = One("--paths", Directory.GetCurrentDirectory());
        string final = Path.GetFullPath(Path.Combine(folder, Fill(One("--output", "%(title)s [%(id)s].%(ext)s"), info)));
        info["filepath"] = final;
        Print("before_dl:");
        if (File.Exists(final) && opts.ContainsKey("--no-overwrites")) Console.WriteLine("[download] " + final + " has already been downloaded");
        else {
            string stem = final.Substring(0, final.Length - Path.GetExtension(final).Length), sound = stem + ".f140.m4a", picture = stem + ".f" + height + "p.mp4";
            if (!audio) Track(picture, height + "p", "-f lavfi -i testsrc2=size=" + width + "x" + height + ":rate=25:duration=" + Seconds + " -c:v libx264 -preset ultrafast -pix_fmt yuv420p");
            Track(sound, "140", "-f lavfi -i sine=frequency=440:duration=" + Seconds + " -c:a aac -b:a 128k");
            string kbps = Regex.Match(One("--audio-quality", "192"), @"\d+").Value;
            if (audio) Post("ExtractAudio", "[ExtractAudio] Destination: " + final, "-i " + Q(sound) + " -c:a libmp3lame -b:a " + kbps + "k -f mp3", final, sound);
            else Post("Merger", "[Merger] Merging formats into \"" + final + "\"", "-i " + Q(picture) + " -i " + Q(sound) + " -c copy -f " + ((string)info["ext"] == "mkv" ? "matroska" : "mp4"), final, picture, sound);
        }
        Print("after_move:");
        return 0;
    }

    // Fills %(field)s, %(field)j and %(field).NB (cut to N bytes of UTF-8) from the given fields.
    static string Fill(string template, IDictionary<string, object> fields) {
        return Regex.Replace(template, @"%\(([\w.]+)\)(?:\.(\d+))?([sjB])", m => {
            object v; fields.TryGetValue(m.Groups[1].Value, out v);
            if (m.Groups[3].Value == "j") return new JavaScriptSerializer().Serialize(v);
            string s = v == null ? "NA" : Convert.ToString(v, CultureInfo.InvariantCulture);
            if (m.Groups[2].Success) {
                int n = int.Parse(m.Groups[2].Value);
                if (m.Groups[3].Value == "s") return s.Length > n ? s.Substring(0, n) : s;
                while (Encoding.UTF8.GetByteCount(s) > n) s = s.Substring(0, s.Length - 1);
            }
            return s;
        });
    }
    static void Print(string when) { foreach (string t in All("--print")) if (t != null && t.StartsWith(when)) Console.WriteLine(Fill(t.Substring(when.Length), info)); }
    static void Progress(string kind, IDictionary<string, object> fields) {
        foreach (string t in All("--progress-template")) if (t != null && t.StartsWith(kind + ":")) Console.WriteLine(Fill(t.Substring(kind.Length + 1), fields));
    }

    // Makes one track as a download would arrive, in real time, and reports the bytes written so far,
    // the size that they point to, the speed and the time left.
    static void Track(string file, string format, string input) {
        info["format_id"] = format;
        Console.WriteLine("[download] Destination: " + file);
        var clock = Stopwatch.StartNew(); double bytes = 0, estimate = 0, at = 0;
        Func<string, Dictionary<string, object>> fields = status => {
            double speed = clock.Elapsed.TotalSeconds > 0 ? bytes / clock.Elapsed.TotalSeconds : 0;
            var f = new Dictionary<string, object> { { "progress.status", status }, { "progress.downloaded_bytes", bytes }, { "info.format_id", format } };
            if (status == "finished") f["progress.total_bytes"] = bytes;
            else { f["progress.total_bytes_estimate"] = estimate; f["progress.speed"] = speed; f["progress.eta"] = speed > 0 ? (int)((estimate - bytes) / speed) : (object)null; }
            return f;
        };
        Ffmpeg("-re " + input + " -f mp4 " + Q(file + ".part"), line => {
            if (line.StartsWith("total_size=")) bytes = Math.Max(0, double.Parse(line.Substring(11), CultureInfo.InvariantCulture));
            else if (line.StartsWith("out_time_us=")) at = double.Parse(line.Substring(12), CultureInfo.InvariantCulture) / 1e6;
            else if (line.StartsWith("progress=")) { estimate = at > 0 ? Math.Max(bytes, bytes * Seconds / at) : 0; Progress("download", fields("downloading")); }
        });
        File.Move(file + ".part", file);
        bytes = new FileInfo(file).Length;
        Progress("download", fields("finished"));
    }
    static void Post(string name, string message, string work, string final, params string[] inputs) {
        Progress("postprocess", new Dictionary<string, object> { { "progress.status", "started" }, { "progress.postprocessor", name } });
        Console.WriteLine(message);
        Ffmpeg(work + " " + Q(final + ".temp"), null);
        File.Move(final + ".temp", final);
        foreach (string f in inputs) File.Delete(f);
        Progress("postprocess", new Dictionary<string, object> { { "progress.status", "finished" }, { "progress.postprocessor", name } });
    }

    static void Ffmpeg(string args, Action<string> progress) {
        var errors = new StringBuilder();
        var start = new ProcessStartInfo(ffmpeg, "-hide_banner -nostdin -v error -nostats -y -progress pipe:1 " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(start)) {
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            string line; while ((line = p.StandardOutput.ReadLine()) != null) if (progress != null) progress(line);
            p.WaitForExit();
            if (p.ExitCode != 0) { Console.Error.WriteLine("ERROR: Postprocessing: ffmpeg exited with code " + p.ExitCode + ": " + errors.ToString().Trim()); Environment.Exit(1); }
        }
    }
    // Quotes one argument for the command line that Mono splits by shell rules.
    static string Q(string a) { return "\"" + Regex.Replace(a, @"[\\""$`]", @"\$0") + "\""; }
}
