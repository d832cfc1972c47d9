/*
 * Tests the Crestron core against a scripted in-process transport and a settable clock, with no
 * network involved. Helpers bring a session online through the default login, system-info and mode
 * replies, and run one operation at a time by blocking on its callback. Individual tests replace
 * the transport's Reply to script failures, close its Gate to hold requests in flight and watch
 * the queue order, or step the clock to age realtime data. The JSON, redaction, containment,
 * request-building and detection helpers are checked directly, without a session.
 */
using Torsaren.Crestron.Core;
using Xunit;

namespace Torsaren.Tests;

public class CoreTests
{
    /// <summary>
    /// Time moves only when a test assigns UtcNow, so the realtime test can age its data by exactly
    /// 11 seconds.
    /// </summary>
    sealed class Clock : IClock { public DateTime UtcNow { get; set; } = new(2026, 1, 1); }

    /// <summary>Answers each request from Reply once Gate is open, as a device on the wire would.</summary>
    sealed class ScriptedTransport : ITransport
    {
        public readonly List<ApiRequest> Sent = new();
        /// <summary>
        /// Starts open, so requests are answered at once; Reset holds every callback so that later
        /// requests stay in the session's queue, and Set releases them.
        /// </summary>
        public readonly ManualResetEventSlim Gate = new(true);
        /// <summary>
        /// The default device answers login with token t1, system info with the model N-60, the
        /// mode read with encoder, and any other path with an empty object, each inside a code-0
        /// envelope.
        /// </summary>
        public Func<ApiRequest, TransportResponse> Reply = request => Ok(request.Path switch
        {
            "/api/users/login" => "{\"token\":\"t1\"}",
            "/api/sys/system_info" => "{\"model\":\"N-60\"}",
            "/api/mode/get" => "{\"mode\":\"encoder\"}",
            _ => "{}"
        });
        /// <summary>
        /// Throwing for the endpoint "bad" lets a test check that the session turns a transport
        /// configuration failure into InvalidParameter.
        /// </summary>
        public void Configure(string endpoint, bool useHttps, bool allowSelfSigned) { if (endpoint == "bad") throw new ArgumentException(); }
        /// <summary>
        /// The request is recorded on the calling thread before the callback is scheduled, so Sent
        /// counts a dispatch even while Gate holds back its answer.
        /// </summary>
        public void Send(ApiRequest request, TransportCallback callback) { lock (Sent) Sent.Add(request); Task.Run(() => { Gate.Wait(); callback(Reply(request)); }); }
        public void Abort() { }
        public List<string> Paths() { lock (Sent) return Sent.Select(r => r.Path).ToList(); }
    }

    /// <summary>
    /// The data is inserted as raw text, so it must already be valid JSON; Ok("{}") gives
    /// {"code":0,"msg":"","data":{}}.
    /// </summary>
    static TransportResponse Ok(string data) => new() { StatusCode = 200, Body = "{\"code\":0,\"msg\":\"\",\"data\":" + data + "}" };

    static (DeviceSession, ScriptedTransport) Online(Clock clock = null, AdapterFamily adapter = AdapterFamily.Auto)
    {
        var transport = new ScriptedTransport();
        var session = new DeviceSession(transport, clock ?? new Clock());
        Assert.Equal(CanonicalError.None, session.Configure(new SessionConfiguration { Endpoint = "127.0.0.1:1", Username = "admin", Password = "admin", Language = "nb", AdapterOverride = adapter }));
        session.Connect();
        Rig.Wait(() => session.State.Connection == ConnectionPhase.Online);
        return (session, transport);
    }

    /// <summary>
    /// Waits at most ten seconds for the callback, so an operation that never answers fails the
    /// test instead of hanging it.
    /// </summary>
    static AdapterResult Run(DeviceSession session, DeviceOperation op, string args = "{}")
    {
        var done = new TaskCompletionSource<AdapterResult>();
        session.Execute(op, JsonValue.Parse(args), QueuePriority.High, null, (_, result) => done.SetResult(result));
        Assert.True(done.Task.Wait(10000));
        return done.Task.Result;
    }

    [Fact]
    public void JsonParsesWritesAndConvertsValues()
    {
        var value = JsonValue.Parse(" {\"a\":[1,2.5,-3e2],\"s\":\"q\\\"\\u0041\\n\",\"t\":true,\"n\":null,\"o\":{}} ");
        Assert.Equal("{\"a\":[1,2.5,-300],\"s\":\"q\\\"A\\n\",\"t\":true,\"n\":null,\"o\":{}}", value.ToString());
        Assert.Equal("48", JsonValue.From(48.0).AsString(""));
        Assert.Equal(7, JsonValue.From("7").AsInt(0));
        Assert.True(JsonValue.From("1").AsBoolean(false));
        Assert.True(JsonValue.From(2).AsBoolean(true));
        Assert.Equal("d", value.Get("o").AsString("d"));
        // Reading a key from an array gives a Null value instead of throwing, and ArrayValue of a
        // string is empty.
        Assert.Equal(JsonKind.Null, value.Get("a").Get("x").Kind);
        Assert.Empty(value.Get("s").ArrayValue);
        // Each input must throw FormatException: empty text, an unclosed object, a trailing comma,
        // a missing colon, a partial literal, trailing content and an unterminated string.
        foreach (var bad in new[] { "", "{", "[1,]", "{\"a\" 1}", "tru", "1 2", "\"open" })
            Assert.Throws<FormatException>(() => JsonValue.Parse(bad));
    }

    [Fact]
    public void RedactionContainmentAndDetectionRules()
    {
        var source = JsonValue.Parse("{\"User_Password\":\"x\",\"list\":[{\"accessToken\":\"y\",\"name\":\"n\"}],\"Cookie\":{\"k\":1}}");
        // Keys as varied as User_Password, accessToken and Cookie are redacted, including Cookie's
        // whole object value, while name passes through; the next line shows that the source
        // itself is unchanged.
        Assert.Equal("{\"User_Password\":\"[redacted]\",\"list\":[{\"accessToken\":\"[redacted]\",\"name\":\"n\"}],\"Cookie\":\"[redacted]\"}", JsonRedactor.Redact(source).ToString());
        Assert.Equal("x", source.Get("User_Password").AsString(""));
        Assert.Equal(JsonKind.Null, JsonRedactor.Redact(null).Kind);

        var actual = JsonValue.Parse("{\"a\":1.0,\"b\":{\"c\":\"x\",\"d\":2},\"e\":[1,2]}");
        // Containment is a subset test: 1.0 matches 1 and nested objects may leave keys out, but a
        // string never matches a number, arrays must match in full, and a key missing from actual
        // fails even when the expected value is null.
        Assert.True(QsysOperations.Contains(actual, JsonValue.Parse("{\"a\":1,\"b\":{\"c\":\"x\"},\"e\":[1,2]}")));
        Assert.False(QsysOperations.Contains(actual, JsonValue.Parse("{\"a\":\"1\"}")));
        Assert.False(QsysOperations.Contains(actual, JsonValue.Parse("{\"e\":[1]}")));
        Assert.False(QsysOperations.Contains(actual, JsonValue.Parse("{\"z\":null}")));

        var write = QsysOperations.Build(DeviceOperation.SetNetEncoder, JsonValue.Parse("{\"x\":1,\"__internal\":2}"), new AuthContext { Token = "t" }, null);
        // The __internal key is left out of the body, and the token travels in a Cookie header.
        Assert.Equal("POST /api/qsys/SetNetEncoder {\"x\":1} token=t", $"{write.Method} {write.Path} {write.Body} {write.Headers["Cookie"]}");
        Assert.Equal("/api/qsys?realtime=1", QsysOperations.Build(DeviceOperation.ReadQsys, null, null, null, true).Path);
        Assert.Equal("GET /api/qsys/hbStatus", QsysOperations.Build(DeviceOperation.GetHbState, null, null, null) is var read ? $"{read.Method} {read.Path}" : "");

        // Detection ignores case and any words after the model name; an unknown model gives Auto.
        Assert.Equal(AdapterFamily.N50N60, Capabilities.Detect("n-60 pro"));
        Assert.Equal(AdapterFamily.N5N6, Capabilities.Detect("N6"));
        Assert.Equal(AdapterFamily.CubeR1, Capabilities.Detect("Cube R1"));
        Assert.Equal(AdapterFamily.Auto, Capabilities.Detect("X9"));
        Assert.True(Capabilities.For(AdapterFamily.U4).Supports("Preset"));
        Assert.Equal(100, Capabilities.For(AdapterFamily.U4).PresetMaximum);
        Assert.False(Capabilities.For(AdapterFamily.N50N60).Supports("N6Modern"));
    }

    [Fact]
    public void QueueSendsHighestPriorityFirstAndSupersedesBySerialToken()
    {
        var (session, transport) = Online();
        // The first request carries the configured language, and the last carries the login token
        // t1 as a cookie.
        Assert.Equal("nb", transport.Sent[0].Headers["Accept-Language"]);
        Assert.Equal("token=t1", transport.Sent[^1].Headers["Cookie"]);
        int before = transport.Sent.Count;
        transport.Gate.Reset();
        var results = new List<string>();
        void Queue(DeviceOperation op, QueuePriority priority, string token) =>
            session.Execute(op, JsonValue.Object(), priority, token, (o, r) => { lock (results) results.Add($"{o}:{r.Error}"); });
        Queue(DeviceOperation.SetNetEncoder, QueuePriority.Low, null);
        // Waiting here makes SetNetEncoder the request in flight, held at the gate, so the four
        // calls below stay queued.
        Rig.Wait(() => transport.Sent.Count == before + 1);
        Queue(DeviceOperation.SetHbEncoder, QueuePriority.Low, null);
        Queue(DeviceOperation.SetAudioEncoder, QueuePriority.Normal, "same");
        // This call has the same serial token as SetAudioEncoder, so the earlier call is answered
        // Superseded at once, before the gate opens.
        Queue(DeviceOperation.SetStreamEnabled, QueuePriority.Normal, "same");
        Queue(DeviceOperation.SetHxEncoder, QueuePriority.High, null);
        Assert.Equal("SetAudioEncoder:Superseded", results.Single());
        transport.Gate.Set();
        Rig.Wait(() => results.Count == 5);
        // The expected send order is the request already in flight, then High, Normal and Low; the
        // superseded operation is never sent.
        Assert.Equal(new[] { "/api/qsys/SetNetEncoder", "/api/qsys/SetHxEncoder", "/api/qsys/SetStreamEnabled", "/api/qsys/SetHbEncoder" }, transport.Paths().Skip(before).Take(4));
        Rig.Wait(() => transport.Paths().Count(p => p == "/api/qsys") == 2);
        session.Dispose();
    }

    [Fact]
    public void DeviceAnswersMapToErrorsAndAFailedTransportReconnectsOnPoll()
    {
        var (session, transport) = Online();
        var fallback = transport.Reply;
        transport.Reply = request => request.Path switch
        {
            "/api/qsys/SetStreamEnabled" => new TransportResponse { StatusCode = 404 },
            "/api/qsys/SetDeviceName" => new TransportResponse { StatusCode = 200, Body = "{\"code\":7,\"msg\":\"busy\"}" },
            "/api/qsys/SetNetEncoder" => new TransportResponse { StatusCode = 401 },
            "/api/qsys/SetHbEncoder" => new TransportResponse { TlsFailure = true, ErrorMessage = "tls" },
            "/api/qsys/SetHxEncoder" => new TransportResponse { TimedOut = true },
            _ => fallback(request)
        };
        // The expected mapping is HTTP 404 to Unsupported, a non-zero envelope code to
        // DeviceRejected with its msg, and HTTP 401 to AuthenticationFailed.
        Assert.Equal(CanonicalError.Unsupported, Run(session, DeviceOperation.SetStreamEnabled).Error);
        var rejected = Run(session, DeviceOperation.SetDeviceName);
        Assert.Equal("DeviceRejected busy", $"{rejected.Error} {rejected.Message}");
        Assert.Equal(CanonicalError.AuthenticationFailed, Run(session, DeviceOperation.SetNetEncoder).Error);
        // A TLS failure takes the session Offline, and the same operation is then answered
        // Offline.
        Assert.Equal(CanonicalError.TlsFailure, Run(session, DeviceOperation.SetHbEncoder).Error);
        Assert.Equal(ConnectionPhase.Offline, session.State.Connection);
        Assert.Equal(CanonicalError.Offline, Run(session, DeviceOperation.SetHbEncoder).Error);
        // A polling interval of 1 brings the session back Online through the default login and
        // info replies; a timeout then takes it Offline again.
        session.SetPollingInterval(1);
        Rig.Wait(() => session.State.Connection == ConnectionPhase.Online);
        Assert.Equal(CanonicalError.Timeout, Run(session, DeviceOperation.SetHxEncoder).Error);
        Assert.Equal(ConnectionPhase.Offline, session.State.Connection);
        session.Dispose();

        var unconfigured = new DeviceSession(new ScriptedTransport(), new Clock());
        // Connect throws before any successful Configure, and Configure rejects both an endpoint
        // the transport refuses and a blank endpoint.
        Assert.Throws<InvalidOperationException>(unconfigured.Connect);
        Assert.Equal(CanonicalError.InvalidParameter, unconfigured.Configure(new SessionConfiguration { Endpoint = "bad" }));
        Assert.Equal(CanonicalError.InvalidParameter, unconfigured.Configure(new SessionConfiguration { Endpoint = " " }));
    }

    [Fact]
    public void ConnectionRefusalsAndUnknownModels()
    {
        foreach (var (reply, phase, error) in new[]
        {
            (new TransportResponse { StatusCode = 401 }, ConnectionPhase.AuthFailed, CanonicalError.AuthenticationFailed),
            (Ok("{\"model\":\"X9\"}"), ConnectionPhase.Offline, CanonicalError.Unsupported),
        })
        {
            var transport = new ScriptedTransport();
            var fallback = transport.Reply;
            // Only the login path or only the system-info path is scripted, depending on which
            // refusal the row expects.
            transport.Reply = request => request.Path == (phase == ConnectionPhase.AuthFailed ? "/api/users/login" : "/api/sys/system_info") ? reply : fallback(request);
            var session = new DeviceSession(transport, new Clock());
            session.Configure(new SessionConfiguration { Endpoint = "127.0.0.1:1" });
            session.Connect();
            // A refused login ends in AuthFailed, while the unknown model X9 leaves the session
            // Offline with Unsupported.
            Rig.Wait(() => session.State.Connection == phase && session.State.Error == error);
        }
        var (open, _) = Online();
        Assert.False(open.AuthenticationDisabled);
    }

    [Fact]
    public void N6WritesFallBackVerifyAndRespectTheWorkMode()
    {
        var (session, transport) = Online(adapter: AdapterFamily.N5N6);
        Assert.Equal(WorkMode.Encode, session.State.Mode);
        Assert.True(Run(session, DeviceOperation.SetHbIdentity, "{\"quality\":120}").Success);
        // Even with the N5N6 adapter forced, SetHbIdentity is sent on the generic /api/qsys path.
        Assert.Contains("/api/qsys/SetHbIdentity", transport.Paths());
        var refused = Run(session, DeviceOperation.SetTally, "{}");
        Assert.Equal("InvalidParameter Specify tally state.", $"{refused.Error} {refused.Message}");
        // SetOutput is expected to be Unsupported while the device is in encode mode.
        Assert.Equal(CanonicalError.Unsupported, Run(session, DeviceOperation.SetOutput, "{\"stream_id\":\"s\"}").Error);
        // The tally read-back gets the default empty object, which cannot show pgm 1, so the write
        // ends VerificationFailed.
        Assert.Equal(CanonicalError.VerificationFailed, Run(session, DeviceOperation.SetTally, "{\"pgm\":1}").Error);
        Assert.Equal("/api/tally/get", transport.Paths().Last(p => p.StartsWith("/api/tally")));
        session.Dispose();
    }

    [Fact]
    public void RealtimeIsWaitingLiveThenStale()
    {
        var clock = new Clock();
        var (session, transport) = Online(clock);
        var fallback = transport.Reply;
        transport.Reply = request => request.Path == "/api/qsys?realtime=1" ? Ok("{\"codecRuntime\":{\"fps\":30}}") : fallback(request);
        Assert.Equal("Off", session.RealtimeStatus);
        session.SetRealtimeEnabled(1);
        // The status stays Off until realtime is enabled, then Waiting until realtime data
        // arrives.
        Assert.Equal("Waiting", session.RealtimeStatus);
        session.RefreshQsys();
        Rig.Wait(() => session.RealtimeFresh);
        Assert.Equal("Live", session.RealtimeStatus);
        Assert.Equal("30", QsysProjection.ReadField(session.State, "codecRuntime", "fps"));
        // Eleven seconds without new data is enough to turn the status Stale.
        clock.UtcNow = clock.UtcNow.AddSeconds(11);
        Assert.Equal("Stale", session.RealtimeStatus);
        Assert.False(session.RealtimeFresh);
        session.Dispose();
    }
}
