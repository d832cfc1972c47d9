/*
 * Runs a loopback-only HTTP host that serves four fixed console files from a root directory and a
 * small JSON API over one DeviceSession. Every session StateChanged event rebuilds a JSON snapshot
 * string, and /api/state returns it. /api/command needs the per-run token that /api/health hands
 * out. It runs connect, disconnect, refresh or a numbered device operation, one command at a time
 * behind a single-permit semaphore. Each request runs on its own task. Any exception becomes a 400
 * JSON failure, and the response is always closed.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torsaren.Crestron.Core;
using Torsaren.DeviceProbe;

// A relative root resolves against the current directory, so the default works only when started
// from the expected folder.
var root = Path.GetFullPath(args.Length > 0 ? args[0] : "work/N6/console");
// A non-numeric second argument makes int.Parse throw, so the host stops before it listens.
int port = args.Length > 1 ? int.Parse(args[1]) : 8766;
// 32 random bytes give a 64-character hex token that is new on every run; commands must send it
// back in X-N6-Token.
string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
var transport = new HttpClientTransport();
var session = new DeviceSession(transport, new SystemClock());
// One permit, so only one command reaches the session at a time; health, state and file requests
// never wait on it.
var gate = new SemaphoreSlim(1);
// Stays "{}" until the first StateChanged. Each update swaps in a whole new string, so readers get
// either the old snapshot or the new one.
string snapshot = "{}";
// The Qsys value goes through JsonRedactor.Redact and is parsed back into an object, so it nests
// as JSON instead of an escaped string.
session.StateChanged += s => snapshot = JsonSerializer.Serialize(new
{
    online = s.Connection == ConnectionPhase.Online,
    authenticated = s.Authenticated,
    connection = s.Connection.ToString(),
    model = s.Device.Model,
    firmware = s.Device.Firmware,
    mode = s.Mode.ToString(),
    name = s.Device.Hostname,
    error = (int)s.Error,
    message = s.ErrorMessage,
    revision = s.Revision,
    data = JsonSerializer.Deserialize<object>(JsonRedactor.Redact(s.Qsys).ToString())
});
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"N6 shared-core validation host: http://127.0.0.1:{port}/");
while (true)
{
    // Contexts are accepted one after another, and each is handed to a background task, so a long
    // command does not block new connections.
    var context = await listener.GetContextAsync();
    _ = Task.Run(async () =>
    {
        try
        {
            var r = context.Request;
            var w = context.Response;
            w.Headers["Cache-Control"] = "no-store";
            w.Headers["X-Content-Type-Options"] = "nosniff";
            if (r.Url!.Host != "127.0.0.1" || !IPAddress.IsLoopback(r.RemoteEndPoint.Address))
            {
                w.StatusCode = 403;
                return;
            }

            // Prefixed routes fold onto plain ones: /api/n6/state becomes /api/state and
            // /n6-assets/app.js becomes /app.js.
            string path = r.Url.AbsolutePath.Replace("/api/n6/", "/api/").Replace("/n6-assets/", "/");
            if (path == "/api/health")
            {
                await Json(context, JsonSerializer.Serialize(new { app = "Torsaren N6 Console", status = "PASS", scope = "shared-core desktop host; not Crestron processor acceptance", csrf = token }));
                return;
            }
            if (path == "/api/state") { await Json(context, snapshot); return; }
            if (path == "/api/command")
            {
                if (r.HttpMethod != "POST" || r.Headers["X-N6-Token"] != token) { w.StatusCode = 403; return; }
                // Origin is checked only when the header is present; without it, the token alone
                // admits the command.
                if (r.Headers["Origin"] is { } origin && origin != $"http://127.0.0.1:{port}" && origin != "http://127.0.0.1:8760") { w.StatusCode = 403; return; }
                if (r.ContentLength64 > 32768) { w.StatusCode = 413; return; }
                string body = await new StreamReader(r.InputStream).ReadToEndAsync();
                // A body that fails to parse throws into the outer catch and gets a 400; this
                // happens before the gate is taken, so bad input never holds the permit.
                var doc = JsonValue.Parse(body);
                await gate.WaitAsync();
                try
                {
                    string command = doc.Get("action").AsString("");
                    if (command == "connect")
                    {
                        // Any existing session is dropped before it is reconfigured, so a new
                        // endpoint replaces the old connection.
                        session.Disconnect();
                        string endpoint = doc.Get("endpoint").AsString("");
                        var error = session.Configure(new SessionConfiguration
                        {
                            Endpoint = endpoint,
                            Username = doc.Get("username").AsString(""),
                            Password = doc.Get("password").AsString(""),
                            UseHttps = endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase),
                            AllowSelfSignedCertificate = doc.Get("allowSelfSigned").AsBoolean(false),
                            AdapterOverride = AdapterFamily.N5N6,
                            Language = "en"
                        });
                        // A configuration error returns FAIL with the enum name, and Connect is
                        // not called.
                        if (error != CanonicalError.None) { await Json(context, JsonSerializer.Serialize(new { status = "FAIL", error = error.ToString() })); return; }
                        session.Connect();
                        // Connect finishes in the background; clients poll /api/state to follow
                        // progress.
                        await Json(context, "{\"status\":\"CONNECTING\"}");
                        return;
                    }
                    if (command == "disconnect") { session.Disconnect(); await Json(context, "{\"status\":\"PASS\"}"); return; }
                    // Both refreshes are queued, and the reply does not wait for them.
                    if (command == "refresh") { session.RefreshCore(); session.RefreshQsys(); await Json(context, "{\"status\":\"QUEUED\"}"); return; }
                    int operationId = doc.Get("operation").AsInt(-1);
                    // A missing or non-integer operation reads as -1. Unknown ids and Login, which
                    // only connect performs, get a 400.
                    if (!Enum.IsDefined(typeof(DeviceOperation), operationId) || operationId == (int)DeviceOperation.Login) { w.StatusCode = 400; return; }
                    // RunContinuationsAsynchronously keeps this handler's continuation off the
                    // thread that runs the session callback.
                    var completion = new TaskCompletionSource<AdapterResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var arguments = doc.Get("arguments");
                    if (arguments.Kind != JsonKind.Object) arguments = JsonValue.Object();
                    session.Execute((DeviceOperation)operationId, arguments, QueuePriority.High, null, (_, result) => completion.TrySetResult(result));
                    // Waits at most 110000 ms (110 s) for the callback. If it never fires, the
                    // session is disconnected, because a write's outcome is unknown.
                    var completed = await Task.WhenAny(completion.Task, Task.Delay(110000));
                    if (completed != completion.Task)
                    {
                        session.Disconnect();
                        await Json(context, "{\"status\":\"FAIL\",\"error\":\"Host timeout; session disconnected; inspect device before retrying a write.\"}");
                        return;
                    }
                    var result = await completion.Task;
                    bool hasVerification = result.Success && N6Operations.Verification((DeviceOperation)operationId).HasValue;
                    // verified is true only on success when N6Operations.Verification has a value
                    // for the operation. acceptedOnly marks a successful SetPtz or Reboot.
                    await Json(context, JsonSerializer.Serialize(new
                    {
                        status = result.Success ? "PASS" : "FAIL",
                        operation = operationId,
                        verified = hasVerification,
                        acceptedOnly = result.Success && (operationId == (int)DeviceOperation.SetPtz || operationId == (int)DeviceOperation.Reboot),
                        error = (int)result.Error,
                        message = result.Message,
                        data = JsonSerializer.Deserialize<object>(JsonRedactor.Redact(result.Data ?? JsonValue.Null()).ToString())
                    }));
                }
                finally { gate.Release(); }
                return;
            }
            // "/" and "/n6" map to index.html; other paths lose their leading slash, so /app.js
            // becomes app.js.
            string file = path == "/" || path == "/n6" ? "index.html" : path.TrimStart('/');
            string[] allowed = { "index.html","app.js","style.css","signals.json" };
            // Only these four exact names are served. Anything else, including nested paths, gets
            // a 404, so Path.Combine never sees request-built names.
            if (!allowed.Contains(file)) { w.StatusCode = 404; return; }
            w.ContentType = file.EndsWith(".js") ? "text/javascript; charset=utf-8" : file.EndsWith(".css") ? "text/css; charset=utf-8" : file.EndsWith(".json") ? "application/json; charset=utf-8" : "text/html; charset=utf-8";
            await w.OutputStream.WriteAsync(await File.ReadAllBytesAsync(Path.Combine(root, file)));
        }
        catch
        {
            // Also covers a listed file missing from root.
            context.Response.StatusCode = 400;
            await Json(context, "{\"status\":\"FAIL\",\"error\":\"Invalid request or unavailable resource.\"}");
        }
        finally { context.Response.Close(); }
    });
}
// Sets the JSON content type and writes the UTF-8 bytes; the caller's finally closes the response.
static async Task Json(HttpListenerContext c, string s) { c.Response.ContentType = "application/json; charset=utf-8"; await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(s)); }
