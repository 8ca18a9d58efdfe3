/*
 * Installs the four external executables the app needs into Program.Tools, verifying each one
 * against a published SHA-256 before it is put in place. Ensure is the entry point: it makes a
 * fresh staging folder, runs up to three install steps, then launches every tool with a version
 * flag. Each step either asks GitHub's latest-release API for an asset and its checksum
 * (GetGitHub) or reads a fixed checksum URL. Download streams the file into staging and checks its
 * hash, and AtomicFile moves it over the installed copy. Progress goes through the optional report
 * callback, where -1 means no known percentage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObriTro {
    internal sealed class ToolInstaller : IDisposable {
        private readonly HttpClient http; private readonly Action<ToolProgress> report;
        public ToolInstaller(Action<ToolProgress> report) {
            // Or-ing TLS 1.2 into ServicePointManager changes a process-wide setting and keeps any
            // protocols already enabled.
            this.report = report; ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });
            // The 20-minute overall timeout covers whole large downloads; stalls are caught
            // separately by the 75-second per-read limit in Download.
            http.Timeout = TimeSpan.FromMinutes(20); http.DefaultRequestHeaders.UserAgent.ParseAdd("ELNETRA-Video-Downloader/1.0");
        }
        public void Dispose() { http.Dispose(); } private void Show(string t, int p) { if (report != null) report(new ToolProgress(t, p)); }
        /// <summary>
        /// Takes the first standalone run of 64 hex digits anywhere in the text, so a checksum file
        /// in "hash  filename" form yields just its hash. The result is lowercased, and a missing
        /// match throws rather than returning null.
        /// </summary>
        private static string HashText(string text) { Match m = Regex.Match(text ?? "", @"\b[a-fA-F0-9]{64}\b"); if (!m.Success) throw new IOException("El proveedor no publicó una suma SHA-256 válida. No se instalará ese archivo."); return m.Value.ToLowerInvariant(); }

        private async Task<string> GetText(string url, CancellationToken ct) {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            using (HttpResponseMessage res = await http.SendAsync(req, ct).ConfigureAwait(false)) {
                // 403 and 429 are checked before EnsureSuccessStatusCode so rate limiting gets its
                // own message instead of a generic HTTP error.
                if (res.StatusCode == HttpStatusCode.Forbidden || res.StatusCode == (HttpStatusCode)429) throw new IOException("El proveedor de componentes limita temporalmente las solicitudes. Intenta más tarde.");
                res.EnsureSuccessStatusCode(); ct.ThrowIfCancellationRequested(); return await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Looks for the checksum in three places in order: the asset's own "digest" field, then a
        /// SHA2-256SUMS asset, then a per-file ".sha256sum" or ".sha256" asset. Only if all three
        /// fail does it throw.
        /// </summary>
        private async Task<ReleaseAsset> GetGitHub(string repo,string filename,CancellationToken ct) {
            IDictionary<string,object> root=(IDictionary<string,object>)Json.Parse(await GetText("https://api.github.com/repos/"+repo+"/releases/latest",ct).ConfigureAwait(false));
            List<IDictionary<string,object>> assets=((System.Collections.IEnumerable)root["assets"]).Cast<IDictionary<string,object>>().ToList();
            IDictionary<string,object> asset=assets.FirstOrDefault(x=>Json.Str(x,"name")==filename);
            if(asset==null) throw new IOException("El proveedor cambió el paquete "+filename+". Se necesita revisar el instalador.");
            string digest=Json.Str(asset,"digest"); string hash=null;
            // Substring(7) drops the "sha256:" prefix, so "sha256:ABC…" is passed to HashText as
            // "ABC…".
            if(digest.StartsWith("sha256:",StringComparison.OrdinalIgnoreCase)) hash=HashText(digest.Substring(7));
            if(hash==null){
                IDictionary<string,object> sums=assets.FirstOrDefault(x=>Json.Str(x,"name")=="SHA2-256SUMS");
                // A sums line such as "<hash> *yt-dlp.exe" splits into two parts; TrimStart('*')
                // removes the binary-mode marker so the name compares equal to filename.
                if(sums!=null){ string text=await GetText(Json.Str(sums,"browser_download_url"),ct).ConfigureAwait(false); foreach(string line in text.Split('\n')){ string[] p=line.Trim().Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries); if(p.Length>=2&&p[1].TrimStart('*')==filename){ hash=HashText(p[0]); break; } } }
            }
            if(hash==null){
                IDictionary<string,object> s=assets.FirstOrDefault(x=>Json.Str(x,"name")==filename+".sha256sum" || Json.Str(x,"name")==filename+".sha256");
                if(s!=null) hash=HashText(await GetText(Json.Str(s,"browser_download_url"),ct).ConfigureAwait(false));
            }
            if(hash==null) throw new IOException("No hay SHA-256 disponible para "+filename+". Se canceló por integridad.");
            string url=Json.Str(asset,"browser_download_url");
            // The download link must sit under this repository's own releases/download path, so an
            // asset pointing anywhere else is refused even when its name matches.
            if(!url.StartsWith("https://github.com/"+repo+"/releases/download/",StringComparison.OrdinalIgnoreCase)) throw new IOException("El enlace del componente no coincide con su repositorio oficial.");
            return new ReleaseAsset { Url=url, Hash=hash, Version=Json.Str(root,"tag_name") };
        }
        /// <summary>
        /// dest is opened with FileMode.CreateNew, so it must not exist yet; Ensure meets this by
        /// using a new GUID-named staging folder each run.
        /// </summary>
        private async Task Download(string url,string dest,string hash,string label,CancellationToken ct) {
            Show(label,-1);
            using (HttpResponseMessage res=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false)) {
                res.EnsureSuccessStatusCode(); long total = res.Content.Headers.ContentLength ?? -1;
                using (Stream src=await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream outp=new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None,131072,true)) {
                    byte[] buf=new byte[131072]; long done=0; var clock=Stopwatch.StartNew();
                    while(true) {
                        // A new linked source is made for each read, so the 75-second limit
                        // restarts after every chunk and applies to idle time only, not to the
                        // total download.
                        using (var idle=CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                            idle.CancelAfter(TimeSpan.FromSeconds(75));
                            int n;
                            try { n=await src.ReadAsync(buf,0,buf.Length,idle.Token).ConfigureAwait(false); }
                            catch(OperationCanceledException){ ct.ThrowIfCancellationRequested(); throw new IOException("La conexión al proveedor dejó de responder. Vuelve a intentar."); }
                            if(n==0) break;
                            await outp.WriteAsync(buf,0,n,ct).ConfigureAwait(false); done+=n;
                            // Updates are sent at most about every 180 ms. Percent is
                            // done*100/total capped at 100, for example 50 MB of 200 MB gives 25;
                            // without a Content-Length the percent stays -1.
                            if (clock.ElapsedMilliseconds > 180) { Show(label+" · "+Logic.Size(done)+(total>0?" / "+Logic.Size(total):""),total>0?(int)Math.Min(100,done*100/total):-1); clock.Restart(); }
                        }
                    }
                    // The size check only runs when the server sent a Content-Length; otherwise
                    // completeness rests on the hash check alone.
                    if(total>=0 && done!=total) throw new IOException("El componente llegó incompleto. Vuelve a intentar.");
                }
            }
            ct.ThrowIfCancellationRequested(); Show("Verificando SHA-256 · "+label,-1);
            // The hash is computed over the file as written to disk, after the write stream has
            // been closed, not over the bytes in memory.
            using(SHA256 sha=SHA256.Create()) using(FileStream f=File.OpenRead(dest)) {
                string actual=BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant();
                if(!string.Equals(actual,hash,StringComparison.OrdinalIgnoreCase)) throw new IOException("La verificación SHA-256 falló. No se instaló el archivo; vuelve a intentar.");
            }
        }
        private static void AtomicFile(string staged,string target) {
            // File.Replace needs source and target on the same volume; the staging folder sits
            // inside Program.Tools, which meets that. The null argument means no backup copy is
            // kept.
            if(File.Exists(target)) File.Replace(staged,target,null); else File.Move(staged,target);
        }
        private static void ExtractExe(string zip,string name,string destination) {
            using(ZipArchive archive=ZipFile.OpenRead(zip)){
                // Name has no folder part, so the exe is matched at any depth in the archive. If
                // two entries share that name, SingleOrDefault throws instead of picking one.
                var entry=archive.Entries.SingleOrDefault(e=>e.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
                // Entries that are empty or larger than 1 GiB (1,073,741,824 bytes) are rejected
                // the same way as a missing entry.
                if(entry==null || entry.Length<=0 || entry.Length>1024L*1024L*1024L) throw new IOException("No se encontró "+name+" dentro del paquete.");
                using(Stream src=entry.Open()) using(FileStream dst=File.Create(destination)) src.CopyTo(dst);
            }
        }
        /// <summary>
        /// A file of 1024 bytes or less counts as absent, so a truncated or empty leftover causes a
        /// reinstall.
        /// </summary>
        private static bool Present(string name){ string p=Path.Combine(Program.Tools,name); return File.Exists(p)&&new FileInfo(p).Length>1024; }
        public static bool Ready { get { return Present("yt-dlp.exe")&&Present("ffmpeg.exe")&&Present("ffprobe.exe")&&Present("deno.exe"); } }
        /// <summary>
        /// With update false, only missing tools are fetched. nightly only changes which repository
        /// yt-dlp comes from, and the version note written next to it.
        /// </summary>
        public async Task Ensure(bool update,bool nightly,CancellationToken ct) {
            Directory.CreateDirectory(Program.Tools);
            string stage=Path.Combine(Program.Tools,"preparacion-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
            try {
                if(update||!Present("yt-dlp.exe")){ Show("1/3 · Buscando el motor de descarga",-1);
                    ReleaseAsset yt=await GetGitHub(nightly?"yt-dlp/yt-dlp-nightly-builds":"yt-dlp/yt-dlp","yt-dlp.exe",ct).ConfigureAwait(false);
                    string f=Path.Combine(stage,"yt-dlp.exe"); await Download(yt.Url,f,yt.Hash,"1/3 · Motor yt-dlp "+yt.Version,ct).ConfigureAwait(false); ct.ThrowIfCancellationRequested();
                    AtomicFile(f,Path.Combine(Program.Tools,"yt-dlp.exe")); File.WriteAllText(Path.Combine(Program.Tools,"yt-dlp.version.txt"),yt.Version+(nightly?" (nightly)":" (estable)"));
                }
                // ffmpeg.exe and ffprobe.exe come from the same zip, so either one missing
                // reinstalls both.
                if(update||!Present("ffmpeg.exe")||!Present("ffprobe.exe")){ Show("2/3 · Buscando el procesador de audio y video",-1);
                    // The checksum is fetched first, so a bad or missing checksum stops the step
                    // before the large zip is downloaded.
                    string hash=HashText(await GetText("https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip.sha256",ct).ConfigureAwait(false));
                    string zip=Path.Combine(stage,"ffmpeg.zip");
                    await Download("https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip",zip,hash,"2/3 · FFmpeg",ct).ConfigureAwait(false);
                    Show("2/3 · Preparando FFmpeg y FFprobe",-1);
                    foreach(string name in new[]{"ffmpeg.exe","ffprobe.exe"}) { ct.ThrowIfCancellationRequested(); string dst=Path.Combine(stage,name); ExtractExe(zip,name,dst); AtomicFile(dst,Path.Combine(Program.Tools,name)); }
                }
                if(update||!Present("deno.exe")){ Show("3/3 · Buscando el componente de YouTube",-1);
                    ReleaseAsset deno=await GetGitHub("denoland/deno","deno-x86_64-pc-windows-msvc.zip",ct).ConfigureAwait(false);
                    string zip=Path.Combine(stage,"deno.zip"); await Download(deno.Url,zip,deno.Hash,"3/3 · Deno "+deno.Version,ct).ConfigureAwait(false);
                    Show("3/3 · Preparando Deno",-1); string exe=Path.Combine(stage,"deno.exe"); ExtractExe(zip,"deno.exe",exe); ct.ThrowIfCancellationRequested();
                    AtomicFile(exe,Path.Combine(Program.Tools,"deno.exe"));
                }
                Show("Comprobando los componentes",-1);
                // Every tool is probed, including ones not installed in this run, so Ensure only
                // succeeds when all four start and exit with code 0.
                foreach(string exe in new[]{"yt-dlp.exe","ffmpeg.exe","ffprobe.exe","deno.exe"}) {
                    ct.ThrowIfCancellationRequested();
                    using(CancellationTokenSource probe=CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                        probe.CancelAfter(TimeSpan.FromSeconds(45));
                        // Names starting with "ff" (ffmpeg, ffprobe) take the single-dash
                        // "-version"; yt-dlp and deno take "--version".
                        var args=exe.StartsWith("ff")?"-version":"--version";
                        // The probe token adds a 45-second limit. A timeout becomes an
                        // IOException, while a caller cancel is rethrown by the check in the
                        // catch.
                        try{ if(await Runner.Run(Path.Combine(Program.Tools,exe),new[]{args},null,probe.Token).ConfigureAwait(false)!=0) throw new IOException(exe+" no pudo arrancar. Revisa los registros o usa Actualizar motores."); }
                        catch(OperationCanceledException){ ct.ThrowIfCancellationRequested(); throw new IOException(exe+" tardó demasiado en iniciar. Revisa si Windows bloqueó ese archivo."); }
                    }
                }
                Show("Componentes listos",100);
            } finally { try { Directory.Delete(stage,true); } catch {} }
        }
    }
}
