// A plain stand-in for the Torsaren devices (N6, N60, U4, D350, Cube R1), which are not rebuilt here.
// It serves the routes the project's own core sends, on 127.0.0.1 only, from fixtures/<model>.json:
// reads return a section, writes change the section that the matching read returns.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace TorsarenDevice;

public sealed class DeviceStandIn : IDisposable
{
    // The N6 read routes and the section each returns.
    static readonly Dictionary<string, string> Reads = new()
    {
        ["/api/sys/system_info"] = "info", ["/api/device/get_hostname"] = "hostname", ["/api/mode/get"] = "mode",
        ["/api/mode/status"] = "status", ["/api/encoder/ndi/status?types=ndihb"] = "hbStatus", ["/api/encoder/ndi/status?types=ndihx"] = "hxStatus",
        ["/api/decoderMode/current/get"] = "decoderMode", ["/api/source/groups/list"] = "sources", ["/api/ndi/discovery/sources"] = "discovery",
        ["/api/device/get_discovery_server"] = "discoveryServer", ["/api/preview/get"] = "presets", ["/api/ptz/get"] = "ptz",
        ["/api/network/get"] = "network", ["/api/network/getStatic"] = "staticNetwork", ["/api/tally/get"] = "tally",
        ["/api/sys/server_info"] = "deviceRuntime", ["/api/systemctrl/system_maintenance/get"] = "maintenance", ["/api/firmware/get"] = "upgrade",
        ["/api/encoder/type/get"] = "encodingMode", ["/api/encoder/ndi/get?types=ndihb"] = "hb", ["/api/encoder/ndi/get?types=ndihx"] = "hx",
        ["/api/encoder/audio/get?types=ndihb"] = "inputAudio", ["/api/encoder/audio/get?types=ndihx"] = "inputAudio",
        ["/api/output/resolution/list"] = "outputResolutions", ["/api/encoder/get_video_source"] = "videoInputs",
        ["/api/encoder/audio/list"] = "audioInputs", ["/api/output/list"] = "outputSummary", ["/api/output/get?output_id=1"] = "output",
        ["/api/edid/get"] = "edid",
    };
    readonly HttpListener _listener = new();
    readonly JsonObject _sections;
    readonly JsonObject? _credentials;
    readonly string _token = Guid.NewGuid().ToString("N");
    readonly object _sync = new();

    public string Model { get; }
    public int Port { get; }

    public DeviceStandIn(string model, int port)
    {
        var fixture = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "fixtures", model + ".json")))!.AsObject();
        _sections = fixture["sections"]!.AsObject();
        _credentials = fixture["credentials"]?.AsObject();
        Model = model;
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        int status = 200;
        JsonNode? reply;
        try
        {
            string body = new StreamReader(request.InputStream).ReadToEnd();
            var args = body.Length > 0 ? JsonNode.Parse(body)!.AsObject() : new JsonObject();
            string path = request.Url!.PathAndQuery;
            lock (_sync)
            {
                if (path == "/api/users/login") reply = Login(args, ref status);
                else if (_credentials != null && request.Cookies["token"]?.Value != _token) { status = 401; reply = Answer(401, "Login required."); }
                else reply = Route(request.HttpMethod, path, args);
            }
            if (reply == null) { status = 404; reply = Answer(404, "Unknown route."); }
        }
        catch (RefusedException e) { reply = Answer(1, e.Message); }
        catch (Exception e) { status = 400; reply = Answer(400, e.Message); }
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    static JsonObject Answer(int code, string message, JsonNode? data = null) => new() { ["code"] = code, ["msg"] = message, ["data"] = data };

    JsonNode Login(JsonObject args, ref int status)
    {
        if (_credentials == null) return Answer(0, "", new JsonObject { ["token"] = "" });
        if ((string?)args["user"] == (string?)_credentials["user"] && (string?)args["password"] == (string?)_credentials["password"])
            return Answer(0, "", new JsonObject { ["token"] = _token });
        status = 401;
        return Answer(401, "Wrong user or password.");
    }

    JsonNode? Route(string method, string path, JsonObject a)
    {
        if (Reads.TryGetValue(path, out var read)) return Ok(_sections[read]);
        if (path == "/api/qsys" || path == "/api/qsys?realtime=1")
        {
            var all = new JsonObject();
            foreach (var (key, value) in _sections)
                if (key != "codecRuntime" || path.EndsWith("realtime=1")) all[key] = value?.DeepClone();
            return Ok(all);
        }
        if (path.StartsWith("/api/qsys/"))
        {
            string name = path["/api/qsys/".Length..];
            return Ok(method == "GET" ? _sections[name] : Qsys(name, a));
        }
        return method == "POST" ? Ok(N6Write(path, a)) : null;
    }

    // A reply with the section's current data, or 404 (null) when the fixture does not hold it.
    static JsonNode? Ok(JsonNode? data) => data == null ? null : Answer(0, "", data.DeepClone());

    JsonObject Section(string name) => _sections[name] as JsonObject ?? throw new RefusedException("Section " + name + " is not held.");
    JsonArray List(string name) => _sections[name] as JsonArray ?? throw new RefusedException("List " + name + " is not held.");

    static JsonObject Row(JsonArray rows, string key, JsonNode? value) =>
        rows.OfType<JsonObject>().FirstOrDefault(r => r[key]?.ToJsonString().Trim('"') == value?.ToJsonString().Trim('"'))
        ?? throw new RefusedException($"No row with {key} {value?.ToJsonString()}.");

    // The id a new row gets: one above the highest held, 1 for an empty list.
    static int NextId(JsonArray rows) => rows.Select(p => (int?)p!["id"] ?? 0).DefaultIfEmpty(0).Max() + 1;

    static JsonObject Merge(JsonObject target, JsonObject values, params string[] skip)
    {
        foreach (var (key, value) in values)
            if (Array.IndexOf(skip, key) < 0) target[key] = value?.DeepClone();
        return target;
    }

    // The N6 write routes that N6Operations builds.
    JsonNode? N6Write(string path, JsonObject a)
    {
        switch (path)
        {
            case "/api/mode/switch": Section("mode")["mode"] = (string?)a["mode"]; return Section("mode");
            case "/api/output/source/set":
                var to = a["to"]!.AsObject();
                return SetPosition(Section("output"), 1, (string?)to["stream_id"], (string?)to["stream_name"], (string?)to["stream_url"]);
            case "/api/output/source/remove": return SetPosition(Section("output"), 1, "", "", "");
            case "/api/preview/source/modify":
                var stream = Stream((string?)a["to"]!["stream_id"]);
                var positions = Section("presets")["position"]!.AsArray();
                int id = (int?)a["to"]!["pos_id"] ?? 0;
                if (id == 0) { id = NextId(positions); positions.Add(new JsonObject { ["id"] = id }); }
                return SetPosition(Section("presets"), id, (string?)stream["id"], (string?)stream["name"], (string?)stream["url"]);
            case "/api/preview/source/remove":
                var list = Section("presets")["position"]!.AsArray();
                list.Remove(Row(list, "id", a["pos_id"]));
                return Section("presets");
            case "/api/output/interfaces/get": return _sections[(string?)a["type"] == "audio" ? "outputAudio" : "outputs"];
            case "/api/output/interfaces/set":
                bool audio = (string?)a["type"] == "audio";
                var item = Merge(Row(List(audio ? "outputAudio" : "outputs"), "id", a["intf_id"]), a, "output_id", "intf_id", "type");
                // The device reports its sample rate in kHz.
                if (audio && a["samplerate"] != null) item["samplerate"] = (double)a["samplerate"]! / 1000;
                return item;
            case "/api/tally/set": return Merge(Section("tally"), a);
            case "/api/encoder/type/set": return Merge(Section("encodingMode"), a);
            case "/api/encoder/ndi/modify": return Merge(Section((string?)a["types"] == "ndihx" ? "hx" : "hb"), a, "types");
            case "/api/encoder/audio/modify": return Merge(Section("inputAudio"), a);
            case "/api/encoder/select_video_source": Section("capture")["video_source"] = (string?)a["video_source"]; return Section("capture");
            case "/api/device/set_hostname": return Merge(Section("hostname"), a);
            case "/api/output/resolution/set": return Merge(Row(List("outputSummary"), "id", a["output_id"]), a, "output_id");
            case "/api/ptz/ptzControl": case "/api/sys/reboot": return new JsonObject();
        }
        return null;
    }

    JsonObject Stream(string? id) =>
        List("sources").SelectMany(g => g!["streams"]!.AsArray()).OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == id)
        ?? throw new RefusedException("Unknown stream " + id + ".");

    static JsonObject SetPosition(JsonObject section, int id, string? streamId, string? name, string? url)
    {
        var row = Row(section["position"]!.AsArray(), "id", id);
        row["stream_id"] = streamId; row["stream_name"] = name; row["stream_url"] = url;
        return section;
    }

    // The generic writes, POST /api/qsys/<Op>; null for an operation the stand-in does not know.
    JsonNode? Qsys(string op, JsonObject a)
    {
        switch (op)
        {
            case "SetMode":
                string mode = (string?)a["mode"] ?? "";
                Section("mode")["mode"] = mode.StartsWith("enc") ? "encoder" : mode.StartsWith("dec") ? "decoder" : throw new RefusedException("Unknown mode.");
                return Section("mode");
            case "SetOutputAudio":
                if (a["id"] != null) return Merge(Row(List("outputs"), "id", a["id"]), a, "id");
                return _sections["outputAudio"] is JsonArray ports ? Merge(ports[0]!.AsObject(), a) : Merge(Section("outputAudio"), a);
            case "SetHbIdentity": case "SetHxIdentity": return Merge(Section(op[3..5].ToLowerInvariant()), a);
            case "SetHbEncoder": case "SetHxEncoder": return Merge(Section(op[3..5].ToLowerInvariant() + "Encoder"), a);
            case "SetNetEncoder": return Merge(Section("net"), a);
            case "SetStreamEnabled": Row(List("streams"), "id", a["stream_id"])["enable"] = a["stream_enable"]?.DeepClone(); return List("streams");
            case "SetAudioEncoder": return Merge(Row(List("audioEncoders"), "id", a["audio_id"]), a, "audio_id");
            case "SetEncodingMode": Section("encodingMode")["encode_mode"] = (string?)a["mode"]; return Section("encodingMode");
            case "SetDeviceName": Section("hostname")["hostname"] = (string?)a["name"]; return Section("hostname");
            case "SelectVideoInput": Section("capture")["video_source"] = (string?)a["source"]; return Section("capture");
            case "SetAudioInput": return Merge(Section("inputAudio"), a);
            case "SetOutputResolution": Row(List("outputs"), "id", a["id"])["resolution"] = (string?)a["resolution"]; return List("outputs");
            case "HdmiAudioGain": Section("decoder")["window"]!["gain"] = a["gain"]?.DeepClone(); return Section("decoder");
            case "SetFourKOutput": Section("fourK")["interface"] = (string?)a["interface"]; return Section("fourK");
            case "SetOutput": return Merge(Row(List("outputs"), "id", a["id"]), a, "id");
            case "RecallPreset":
                var preset = Row(List("presetList"), "id", a["id"]);
                if (a["expected_stream_id"] != null && (string?)a["expected_stream_id"] != (string?)preset["source_id"]) throw new RefusedException("The preset's source has changed.");
                foreach (var row in List("presetList")) row!["current"] = row == preset;
                return preset;
        }
        // The multiview canvases are addressed by output and position, the recorder channels by position.
        if (a["output_id"] != null) return Canvas(op, a);
        if (_sections["mvPreviews"] is JsonArray previews) return Previews(op, a, previews);
        return _sections["channels"] is JsonArray ? Recorder(op, a) : null;
    }

    JsonNode? Canvas(string op, JsonObject a)
    {
        var canvas = Section("canvases")[(string?)a["output_id"] ?? ""] as JsonObject ?? throw new RefusedException("Unknown output.");
        var window = Row(canvas["position"]!.AsArray(), "id", a["pos_id"]);
        switch (op)
        {
            case "LoadCanvas": return canvas;
            case "SetLayout": canvas["layout_id"] = a["layout_id"]?.DeepClone(); return canvas;
            case "ClearWindow": return Merge(window, new JsonObject { ["enable"] = false, ["stream_id"] = "", ["stream_name"] = "", ["resolution"] = "", ["status"] = 0 });
            case "SelectSource":
                var source = Row(List("mvSources"), "id", a["stream_id"]);
                return Merge(window, new JsonObject { ["enable"] = true, ["stream_id"] = source["id"]?.DeepClone(), ["stream_name"] = source["name"]?.DeepClone(), ["resolution"] = source["resolution"]?.DeepClone(), ["status"] = 2 });
            case "RecallPreview":
                var preview = Row(List("mvPreviews"), "id", a["preview_id"]);
                return Merge(window, new JsonObject { ["enable"] = true, ["stream_id"] = preview["stream_id"]?.DeepClone(), ["stream_name"] = preview["stream_name"]?.DeepClone(), ["resolution"] = preview["resolution"]?.DeepClone(), ["status"] = 2 });
        }
        return null;
    }

    JsonNode? Previews(string op, JsonObject a, JsonArray previews)
    {
        if (op == "RemovePreview") { previews.Remove(Row(previews, "id", a["preview_id"])); return previews; }
        if (op != "AddPreviewSource") return null;
        var source = Row(List("mvSources"), "id", a["stream_id"]);
        int id = NextId(previews);
        previews.Add(new JsonObject { ["id"] = id, ["stream_id"] = source["id"]?.DeepClone(), ["stream_name"] = source["name"]?.DeepClone(), ["resolution"] = source["resolution"]?.DeepClone(), ["status"] = 2 });
        return previews;
    }

    JsonNode? Recorder(string op, JsonObject a)
    {
        var channels = List("channels");
        var status = Section("recordStatus");
        if (op == "SetLayout") { status["mode"] = a["count"]?.DeepClone(); return status; }
        if (op == "StartAll" || op == "StopAll") foreach (var row in channels) row!["isRecording"] = op == "StartAll" ? 1 : 0;
        else
        {
            var channel = Row(channels, "position", a["position"]);
            switch (op)
            {
                case "StartRecordChannel": case "StopRecordChannel": channel["isRecording"] = op.StartsWith("Start") ? 1 : 0; break;
                case "RenameRecordChannel": channel["name"] = (string?)a["name"]; break;
                case "ClearWindow": channel["stream_id"] = ""; channel["ip"] = ""; break;
                case "SelectSource": channel["stream_id"] = (string?)a["name"]; channel["ip"] = (string?)a["ip"]; break;
                default: return null;
            }
        }
        status["recording"] = channels.Any(c => (int?)c!["isRecording"] == 1) ? 1 : 0;
        return channels;
    }

    public void Dispose() => _listener.Close();

    sealed class RefusedException(string message) : Exception(message);
}
