/*
 * Pure helpers for a download batch. ParseUrls pulls supported video links out of pasted text, and
 * DownloadArgs turns one link, a mode and a height into the downloader's argument list. Quote and
 * Args render such a list as a Windows command line. Num, Size and ETA parse and format numbers
 * for display, FriendlyError maps raw error text to Spanish messages, and IsInside tests whether a
 * path lies under a folder. In DownloadArgs mode 0 gives MP4 video, 1 gives MKV video and any
 * other value gives MP3 audio.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ObriTro {
    static class Logic {
        /// <summary>
        /// Follows Windows command-line quoting: backslashes stay as they are unless a quote
        /// follows, in which case each is doubled and one more escapes the quote. A trailing run is
        /// doubled so it can't escape the closing quote, and null becomes "". For example, a\"b
        /// becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        public static string Quote(string a) {
            if (a == null) a = "";
            StringBuilder s = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in a) {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') { s.Append('\\', slashes * 2 + 1); s.Append(c); }
                else { s.Append('\\', slashes); s.Append(c); }
                slashes = 0;
            }
            s.Append('\\', slashes * 2);
            s.Append('"');
            return s.ToString();
        }
        /// <summary>
        /// Every argument is quoted, even one with no spaces, and the results are joined by single
        /// spaces.
        /// </summary>
        public static string Args(IEnumerable<string> args) { return string.Join(" ", args.Select(Quote).ToArray()); }
        /// <summary>
        /// Matches the domain itself or any subdomain of it; because of the leading dot,
        /// notyoutube.com does not match youtube.com.
        /// </summary>
        public static bool HostIs(string host, string root) { return host.Equals(root, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + root, StringComparison.OrdinalIgnoreCase); }
        public static string Platform(Uri u) {
            if (HostIs(u.Host, "youtube.com") || HostIs(u.Host, "youtu.be")) return "YouTube";
            if (HostIs(u.Host, "tiktok.com")) return "TikTok";
            if (HostIs(u.Host, "facebook.com") || HostIs(u.Host, "fb.watch")) return "Facebook";
            return "";
        }
        /// <summary>
        /// Throws ArgumentException with a Spanish message on the first link that fails a check, so
        /// one bad link rejects the whole batch; text with no links also throws.
        /// </summary>
        public static List<Uri> ParseUrls(string text) {
            List<Uri> urls = new List<Uri>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match m in Regex.Matches(text ?? "", @"https?://[^\s<>""\u3000]+", RegexOptions.IgnoreCase)) {
                // Strips trailing punctuation picked up from prose, so "(…watch?v=abc)." yields a
                // link ending in v=abc.
                string raw = m.Value.TrimEnd('.', ',', ';', ')', ']', '}', '\'', '!');
                Uri u;
                if (!Uri.TryCreate(raw, UriKind.Absolute, out u) || !string.IsNullOrEmpty(u.UserInfo) || !u.IsDefaultPort || string.IsNullOrEmpty(Platform(u))) throw new ArgumentException("Ese enlace no es de YouTube, TikTok o Facebook. Pega el enlace directo del video.");
                // Forces https with no explicit port and no fragment, so http and #anchor copies
                // of one video dedupe to one entry.
                UriBuilder b = new UriBuilder(u) { Scheme = "https", Port = -1, Fragment = "" }; u = b.Uri;
                string path = u.AbsolutePath.ToLowerInvariant();
                bool video = false;
                string platform = Platform(u);
                // For youtu.be any path past "/" counts; other hosts need /watch with a non-empty
                // v parameter, or a shorts, embed or live path, so channel and playlist pages
                // fail.
                if (platform == "YouTube") video = HostIs(u.Host, "youtu.be") ? path.Length > 1 : (path == "/watch" && Regex.IsMatch(u.Query, @"(?:[?&])v=[^&]+")) || path.StartsWith("/shorts/") || path.StartsWith("/embed/") || path.StartsWith("/live/");
                if (platform == "TikTok") video = u.Host.Equals("vm.tiktok.com", StringComparison.OrdinalIgnoreCase) || u.Host.Equals("vt.tiktok.com", StringComparison.OrdinalIgnoreCase) || path.Contains("/video/") || path.StartsWith("/t/");
                if (platform == "Facebook") video = HostIs(u.Host, "fb.watch") ? path.Length > 1 : path.Contains("/videos/") || path.Contains("/reel/") || path.Contains("/reels/") || path.StartsWith("/watch") || path.StartsWith("/share/v/") || path.StartsWith("/share/r/") || path == "/video.php" || path == "/story.php";
                if (!video) throw new ArgumentException("Se necesita un enlace de video, Short o Reel; no una página de perfil, canal o lista.");
                // Duplicates are skipped without error and don't count toward the limit; the 31st
                // distinct link throws.
                if (seen.Add(u.AbsoluteUri)) urls.Add(u);
                if (urls.Count > 30) throw new ArgumentException("Pega hasta 30 enlaces por lote.");
            }
            if (urls.Count == 0) throw new ArgumentException("Pega un enlace completo que empiece con https://");
            return urls;
        }
        /// <summary>
        /// A positive height caps video height, and zero or less leaves it open. Mode 2 ignores
        /// height. For example, mode 0 with 720 gives
        /// bv*[ext=mp4][height&lt;=720]+ba[ext=m4a]/b[ext=mp4][height&lt;=720].
        /// </summary>
        public static string FormatSelector(int mode, int height) {
            string limit = height > 0 ? "[height<=" + height.ToString(CultureInfo.InvariantCulture) + "]" : "";
            if (mode == 2) return "ba/b";
            if (mode == 0) return "bv*[ext=mp4]" + limit + "+ba[ext=m4a]/b[ext=mp4]" + limit;
            return "bv*" + limit + "+ba/b" + limit;
        }
        public static List<string> DownloadArgs(Uri url, string folder, int mode, int height, string toolDir) {
            // This label goes into the file name: height 1080 gives [1080p], height 0 gives
            // [original] and mode 2 gives [audio].
            string q = mode == 2 ? "audio" : (height > 0 ? height + "p" : "original");
            // "--" goes before the URL so the URL can never be read as an option. The ELNETRA_
            // prefixes tag the lines the caller parses from output; progress fields are joined by
            // '|'.
            var args = new List<string> {"--ignore-config", "--no-plugin-dirs", "--no-playlist", "--playlist-end", "1", "--no-simulate", "--no-colors", "--newline", "--progress", "--progress-delta", "0.3", "--encoding", "utf-8", "--no-overwrites", "--continue", "--windows-filenames", "--trim-filenames", "170", "--socket-timeout", "25", "--retries", "3", "--fragment-retries", "3", "--extractor-retries", "2", "--abort-on-unavailable-fragments", "--abort-on-error", "--match-filters", "!is_live", "--no-mtime", "--ffmpeg-location", toolDir, "--js-runtimes", "deno:" + Path.Combine(toolDir, "deno.exe"), "--paths", folder, "--output", "%(title).110B [%(id)s] [" + q + "].%(ext)s", "--format", FormatSelector(mode, height), "--print", "before_dl:ELNETRA_TITLE:%(title)j", "--print", "after_move:ELNETRA_FILE:%(filepath)j", "--progress-template", "download:ELNETRA_PROGRESS:%(progress.status)s|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress.speed)s|%(progress.eta)s|%(info.format_id)s", "--progress-template", "postprocess:ELNETRA_POST:%(progress.status)s|%(progress.postprocessor)s"};
            // Mode 0 sorts toward h264 and aac and outputs MP4. Mode 1 outputs MKV. Any other mode
            // extracts 192K MP3.
            if (mode == 0) args.AddRange(new [] {"--format-sort", "vcodec:h264,acodec:aac", "--merge-output-format", "mp4", "--remux-video", "mp4"});
            else if (mode == 1) args.AddRange(new [] {"--merge-output-format", "mkv", "--remux-video", "mkv"});
            else args.AddRange(new [] {"--extract-audio", "--audio-format", "mp3", "--audio-quality", "192K"});
            args.Add("--");
            args.Add(url.AbsoluteUri);
            return args;
        }
        /// <summary>
        /// Parse failures, NaN and infinity all give 0, so "NA" gives 0 while "1.5e3" gives 1500.
        /// </summary>
        public static double Num(string s) { double v; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v) ? v : 0; }
        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 1536
        /// gives "1.5 KB", 500 gives "500 B", and zero or less gives a dash.
        /// </summary>
        public static string Size(double b) { if (b <= 0) return "—"; string[] u = {"B","KB","MB","GB","TB"}; int i = 0; while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; } return b.ToString(i == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + u[i]; }
        /// <summary>
        /// Zero, negatives and values over a year show "Calculando". For example, 65 gives "01:05",
        /// and from an hour up the hours are unpadded, so 3725 gives "1:02:05".
        /// </summary>
        public static string ETA(double seconds) { if (seconds <= 0 || seconds > 31536000) return "Calculando"; TimeSpan t = TimeSpan.FromSeconds(seconds); return t.TotalHours >= 1 ? ((int)t.TotalHours) + ":" + t.ToString(@"mm\:ss") : t.ToString(@"mm\:ss"); }
        /// <summary>
        /// Checks are case-insensitive substring tests run in order, and the first match wins, so
        /// text containing both "private" and "403" gets the sign-in message.
        /// </summary>
        public static string FriendlyError(string raw) {
            string r = (raw ?? "").ToLowerInvariant();
            if (r.Contains("private") || r.Contains("login") || r.Contains("sign in") || r.Contains("cookies") || r.Contains("log in")) return "La plataforma pide iniciar sesión o limita el acceso. Esta versión no usa cuentas ni cookies. Prueba un video público autorizado.";
            if (r.Contains("drm")) return "El video está protegido con DRM. El programa no evita esa protección.";
            if (r.Contains("requested format") || r.Contains("no video formats")) return "La plataforma no ofreció ese formato. Prueba Video MKV (original) y calidad original, o actualiza los motores.";
            if (r.Contains("403") || r.Contains("429") || r.Contains("bot") || r.Contains("blocked")) return "La plataforma bloqueó la solicitud o pide una verificación. Actualiza los motores o vuelve a intentarlo después; no se fuerza el acceso.";
            if (r.Contains("unavailable") || r.Contains("not available") || r.Contains("404")) return "El video no está disponible, fue eliminado o tiene una restricción de acceso.";
            if (r.Contains("timed out") || r.Contains("timeout") || r.Contains("resolve") || r.Contains("connection") || r.Contains("network")) return "No se pudo conectar. Revisa internet y vuelve a intentar.";
            if (r.Contains("no space") || r.Contains("disk full")) return "No hay espacio suficiente en el disco de destino.";
            if (r.Contains("permission") || r.Contains("access is denied")) return "No se pudo escribir en la carpeta. Elige una carpeta donde tengas permiso.";
            if (r.Contains("unsupported url")) return "Ese enlace no está reconocido. Usa Compartir > Copiar enlace directamente desde el video.";
            if (r.Contains("does not pass filter")) return "Esta versión descarga videos terminados, no transmisiones en vivo.";
            return "No se pudo terminar la descarga. Actualiza los motores y revisa los detalles del error.";
        }
        /// <summary>
        /// A separator is appended before the prefix test, so C:\Videos2\a.mp4 is not inside
        /// C:\Videos. The folder itself does not count as inside it. Case is ignored.
        /// </summary>
        public static bool IsInside(string file, string folder) { return Path.GetFullPath(file).StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
    }
}
