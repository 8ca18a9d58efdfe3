/*
 * Runs a small HTTP/1.1 server on the loopback interface that lets one web page at a time call
 * into the app. Each connection is parsed by hand and checked in a fixed order: Host, Origin, CORS
 * preflight, shared token, paired origin, method, then body. A successful POST to /api/pair stores
 * the caller's origin, and other paths are passed to the dispatch callback. Rotate replaces the
 * token and clears the paired origin, so every earlier page must pair again. The token and paired
 * origin are shared across handler threads under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObriTro
{
    internal sealed class LoopbackBridge : IDisposable
    {
        /// <summary>
        /// Default port; another can be passed in, and the Host check always compares against the
        /// port the listener actually bound.
        /// </summary>
        public const int Port = 47832;
        private readonly TcpListener listener;
        private readonly Func<string, IDictionary<string, object>, object> dispatch;
        private readonly Func<string, bool> approve;
        /// <summary>
        /// Caps concurrent handlers at four; Listen closes extra connections at once instead of
        /// queueing them.
        /// </summary>
        private readonly SemaphoreSlim clients = new SemaphoreSlim(4);
        private readonly object gate = new object();
        /// <summary>
        /// The token and the paired origin are read and written under gate; an origin of null means
        /// no page is paired.
        /// </summary>
        private string token;
        private string origin;
        /// <summary>
        /// Volatile because the accept loop reads it on a pool thread while Dispose sets it on
        /// another.
        /// </summary>
        private volatile bool stopped;
        public string Token { get { lock (gate) return token; } }
        public LoopbackBridge(Func<string, IDictionary<string, object>, object> dispatch, Func<string, bool> approve, int port = Port)
        {
            // Rotate runs before the listener starts, so a token exists before the first request
            // can arrive.
            this.dispatch = dispatch; this.approve = approve; Rotate();
            listener = new TcpListener(IPAddress.Loopback, port); listener.Start(8);
            Task.Run(Listen);
        }
        public void Rotate()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // BitConverter gives "AB-CD-…" for 32 bytes; removing the dashes and lowercasing
            // yields exactly 64 hex characters, the length SameToken requires.
            lock (gate) { token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); origin = null; }
        }
        public static bool ValidOrigin(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && string.IsNullOrEmpty(uri.UserInfo) && uri.AbsolutePath == "/" && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) &&
                ((uri.Scheme == "https") || (uri.Scheme == "http" && (uri.Host == "localhost" || uri.Host == "127.0.0.1"))) && uri.GetLeftPart(UriPartial.Authority) == value;
        }
        private static bool SameToken(string a, string b)
        {
            if (a == null || b == null || a.Length != 64 || b.Length != 64) return false;
            // XOR-ORs every character pair through all 64 positions, so the loop never stops early
            // at the first mismatch; any difference leaves diff nonzero.
            int diff = 0; for (int i = 0; i < 64; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
        private void Listen()
        {
            while (!stopped)
            {
                TcpClient client;
                // After listener.Stop, AcceptTcpClient throws, and the break ends the loop.
                try { client = listener.AcceptTcpClient(); } catch { break; }
                // Wait(0) does not block: if all four slots are busy, the new client is dropped.
                if (!clients.Wait(0)) { client.Close(); continue; }
                // The finally block both closes the socket and returns the slot, even when Handle
                // throws.
                Task.Run(() => { try { Handle(client); } catch { } finally { client.Close(); clients.Release(); } });
            }
        }
        private static string HeaderLine(Stream stream, ref int total)
        {
            var bytes = new List<byte>();
            int b;
            // Reads one byte at a time so that no body bytes are consumed past the blank line; the
            // body read later starts exactly where the headers end.
            while ((b = stream.ReadByte()) != -1)
            {
                // The total is shared by reference across every header line of one request, so
                // 16384 bytes caps the whole header block, not each line.
                if (++total > 16384) throw new IOException("Encabezado demasiado grande.");
                if (b == 10) return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
                if (b == 0) throw new IOException("Encabezado inválido.");
                bytes.Add((byte)b);
            }
            throw new IOException("Solicitud incompleta.");
        }
        private void Handle(TcpClient client)
        {
            client.ReceiveTimeout = 6000; client.SendTimeout = 6000;
            using (var stream = client.GetStream())
            {
                string origin = null;
                try
                {
                    int total = 0; var first = HeaderLine(stream, ref total).Split(' ');
                    // A request line such as "GET /api/state HTTP/1.1" must split into exactly
                    // three parts, so any path containing a space is rejected.
                    if (first.Length != 3 || first[2] != "HTTP/1.1") { Reply(stream, 400, null, new { ok = false, error = "Solicitud inválida." }); return; }
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    while (true)
                    {
                        string line = HeaderLine(stream, ref total); if (line == "") break;
                        int colon = line.IndexOf(':'); if (colon <= 0) throw new IOException("Encabezado inválido.");
                        string header = line.Substring(0, colon), value = line.Substring(colon + 1).Trim();
                        // Header names are matched case-insensitively, so a second "origin"
                        // collides with "Origin" and aborts the request.
                        if (headers.ContainsKey(header)) throw new IOException("Encabezado duplicado.");
                        headers.Add(header, value);
                    }
                    string host, requestToken;
                    headers.TryGetValue("Host", out host); headers.TryGetValue("Origin", out origin);
                    string expectedHost = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                    if (host != expectedHost && host != expectedHost.Replace("127.0.0.1", "localhost")) { Reply(stream, 403, null, new { ok = false, error = "Host rechazado." }); return; }
                    // A missing Origin header leaves origin null, which fails ValidOrigin, so
                    // every request needs a valid Origin header.
                    if (!ValidOrigin(origin)) { Reply(stream, 403, null, new { ok = false, error = "Origen no permitido." }); return; }
                    if (headers.ContainsKey("Transfer-Encoding")) throw new IOException("No se acepta Transfer-Encoding.");
                    // A preflight passes the Host and Origin checks but needs no token; it returns
                    // 204 with the CORS headers.
                    if (first[0] == "OPTIONS") { Reply(stream, 204, origin, null); return; }
                    headers.TryGetValue("X-ELNETRA-Token", out requestToken);
                    string current; lock (gate) current = this.origin;
                    if (!SameToken(requestToken, Token)) { Reply(stream, 401, origin, new { ok = false, error = "Código incorrecto o vencido. Copia el código desde Conectar web en Windows." }); return; }
                    bool pairing = first[0] == "POST" && first[1] == "/api/pair";
                    if (!pairing && current != origin) { Reply(stream, 403, origin, new { ok = false, error = "Autoriza esta página desde el programa de Windows." }); return; }
                    // /api/state accepts only GET, and every other path accepts only POST; for
                    // example, GET /api/pair gets 405.
                    if ((first[1] == "/api/state" && first[0] != "GET") || (first[1] != "/api/state" && first[0] != "POST")) { Reply(stream, 405, origin, new { ok = false, error = "Método no permitido." }); return; }
                    int length = 0;
                    // A missing Content-Length leaves length at 0. A value that is not an integer,
                    // or lies outside 0–65536, throws and ends as a 400.
                    if (headers.TryGetValue("Content-Length", out var rawLength) && (!int.TryParse(rawLength, out length) || length < 0 || length > 65536)) throw new IOException("Cuerpo demasiado grande.");
                    var body = new Dictionary<string, object>();
                    if (first[0] == "POST")
                    {
                        headers.TryGetValue("Content-Type", out var type);
                        if (type == null || !type.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) throw new IOException("Se requiere JSON.");
                        var raw = new byte[length]; int offset = 0;
                        // Stream.Read may return fewer bytes than asked, so it loops until length
                        // bytes arrive; a zero return means the peer closed early.
                        while (offset < length) { int n = stream.Read(raw, offset, length - offset); if (n == 0) throw new IOException("Cuerpo incompleto."); offset += n; }
                        // With length 0 the body stays an empty dictionary. Otherwise any parse
                        // result that is not a Dictionary<string, object> becomes null and is
                        // rejected below.
                        if (length > 0) body = Json.Parse(Encoding.UTF8.GetString(raw)) as Dictionary<string, object>;
                        if (body == null) throw new IOException("JSON inválido.");
                    }
                    if (pairing)
                    {
                        // The callback is asked only when the caller is not already the paired
                        // origin, so re-pairing the same page skips it.
                        if (current != origin && !approve(origin)) { Reply(stream, 403, origin, new { ok = false, error = "No se autorizó la conexión en Windows." }); return; }
                        // The token is checked again under the lock because Rotate may have run
                        // while approve was waiting; only then does this origin replace any
                        // earlier one.
                        lock (gate) { if (!SameToken(requestToken, token)) throw new IOException("Código revocado."); this.origin = origin; }
                        Reply(stream, 200, origin, new { ok = true, version = "1.0.0", app = "ELNETRA Video Downloader" }); return;
                    }
                    // Disconnect rotates the token, which also unpairs the page; the caller then
                    // needs the new code to pair again.
                    if (first[1] == "/api/disconnect") { Rotate(); Reply(stream, 200, origin, new { ok = true }); return; }
                    var result = dispatch(first[1], body);
                    Reply(stream, 200, origin, result);
                }
                catch (Exception ex) { try { Reply(stream, 400, ValidOrigin(origin) ? origin : null, new { ok = false, error = ex.GetBaseException().Message }); } catch { } }
            }
        }
        private static void Reply(Stream stream, int code, string origin, object body)
        {
            // A null body gives an empty payload with Content-Length 0, as used for the 204
            // preflight reply.
            var raw = body == null ? new byte[0] : Encoding.UTF8.GetBytes(Json.Write(body));
            var builder = new StringBuilder("HTTP/1.1 " + code + " " + (code < 300 ? "OK" : "Error") + "\r\n");
            // Connection: close matches the one-request-per-connection handling; the socket is
            // closed after this reply.
            builder.Append("Content-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n");
            if (origin != null)
            {
                builder.Append("Access-Control-Allow-Origin: " + origin + "\r\nVary: Origin\r\n");
                builder.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, X-ELNETRA-Token\r\nAccess-Control-Allow-Private-Network: true\r\nAccess-Control-Max-Age: 300\r\n");
            }
            // Uses the UTF-8 byte count, not the character count, so non-ASCII error messages are
            // framed correctly.
            builder.Append("Content-Length: " + raw.Length + "\r\n\r\n");
            var head = Encoding.ASCII.GetBytes(builder.ToString());
            stream.Write(head, 0, head.Length); stream.Write(raw, 0, raw.Length);
        }
        /// <summary>
        /// Stopping the listener makes the accept loop exit, and Rotate leaves the last token and
        /// pairing unusable.
        /// </summary>
        public void Dispose() { stopped = true; listener.Stop(); Rotate(); }
    }
    internal static class BridgeTests
    {
        public static void Run(Action<string, bool> check)
        {
            check("Origen HTTPS válido", LoopbackBridge.ValidOrigin("https://web.panel.example"));
            check("Origen HTTP remoto rechazado", !LoopbackBridge.ValidOrigin("http://evil.example"));
            check("Origen null rechazado", !LoopbackBridge.ValidOrigin("null"));
            check("Origen con salto de línea rechazado", !LoopbackBridge.ValidOrigin("https://panel.example\r\nX-Evil: yes"));
            check("Origen con ruta rechazado", !LoopbackBridge.ValidOrigin("https://panel.example/otra"));
            // Binds port 0 to get a free port from the OS, then releases it so the bridge can bind
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            using (var bridge = new LoopbackBridge((method, body) => new { ok = true }, origin => true, port))
            {
                Func<string, string, string, int> request = (method, origin, requestToken) => {
                    // POST always goes to /api/pair and every other method to /api/state; the
                    // helper returns the status code, including error statuses carried by
                    // WebException.
                    var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + (method == "POST" ? "/api/pair" : "/api/state"));
                    req.Proxy = null; req.Method = method; req.Timeout = 5000;
                    if (origin != null) req.Headers.Add("Origin", origin);
                    if (requestToken != null) req.Headers.Add("X-ELNETRA-Token", requestToken);
                    if (method == "POST") { req.ContentType = "application/json"; var raw = Encoding.UTF8.GetBytes("{}"); req.ContentLength = raw.Length; using (var stream = req.GetRequestStream()) stream.Write(raw, 0, raw.Length); }
                    try { using (var response = (HttpWebResponse)req.GetResponse()) return (int)response.StatusCode; }
                    catch (WebException error) { var bad = error.Response as HttpWebResponse; try { if (bad == null) throw; return (int)bad.StatusCode; } finally { if (bad != null) bad.Dispose(); } }
                };
                // The checks below depend on their order: state is refused before pairing, allowed
                // after it, refused for another origin, and refused again once Rotate invalidates
                // the old token.
                var token = bridge.Token; check("Código aleatorio de 256 bits", token.Length == 64);
                check("Sin Origin no hay acceso", request("GET", null, token) == 403);
                check("Sin código no hay acceso", request("GET", "https://panel.example", null) == 401);
                check("Preflight local disponible", request("OPTIONS", "https://panel.example", null) == 204);
                check("Requiere emparejar", request("GET", "https://panel.example", token) == 403);
                check("Emparejamiento autorizado", request("POST", "https://panel.example", token) == 200);
                check("Estado autorizado", request("GET", "https://panel.example", token) == 200);
                check("Otro origen rechazado", request("GET", "https://other.example", token) == 403);
                bridge.Rotate(); check("Revocar invalida código anterior", request("GET", "https://panel.example", token) == 401);
            }
        }
    }
}
