/*
 * Wraps a TorsarenBridge so a control program that passes only ushort and string values can drive
 * a device session. Public setters build small JSON argument objects and route them through
 * Execute, which checks the session, the operation code and the arguments, tracks preset recalls,
 * and queues the operation at High priority with a completion delegate. Attach subscribes
 * OnStateChanged to the session's StateChanged event and replays the current state at once. Each
 * later state then fans out through the optional callback properties and the Publish methods for
 * presets, multiview, dock and recorder. Panel selections such as list pages, dock output, canvas
 * target, preset page and recorder page live in fields and are clamped against each published
 * state. Feedback getters read the session's cached Qsys JSON through dotted-path helpers and cap
 * string lengths before returning them.
 */
using System;
using System.Globalization;
using System.Reflection;
using Torsaren.Crestron.Core;

namespace PritaNor
{
    /// <summary>
    /// Adapts TorsarenBridge to the control program. It turns numeric and string inputs into device
    /// operations, and it fans session state out through many callbacks. It also keeps panel-side
    /// paging, dock, canvas and recording selections, which are clamped against each published
    /// state.
    /// </summary>
    public sealed class TorsarenN6Bridge : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this bridge already exists when
        /// TorsarenRuntime.Initialize is called. Every device call reads _bridge.Session, which the
        /// code checks for null before use.
        /// </summary>
        readonly TorsarenBridge _bridge = new TorsarenBridge();
        /// <summary>
        /// Held apart from _bridge.Session so that Unsubscribe removes the handler from the same
        /// session it was added to, even after a new Attach.
        /// </summary>
        DeviceSession _subscribedSession;
        /// <summary>
        /// One of "USB", "HDMI" or "DP", and only SelectDockOutput changes it. Because it starts at
        /// USB, ApplyDockOutput sends no resolution until HDMI or DP is chosen.
        /// </summary>
        string _dockOutput = "USB";
        /// <summary>
        /// Current 1-based page of each multiview list, indexed by kind minus 1: 0 for sources, 1
        /// for previews and 2 for layouts. PublishMultiview lowers each entry to that list's page
        /// count.
        /// </summary>
        readonly ushort[] _listPages = { 1, 1, 1 };
        /// <summary>
        /// Canvas output id used by Target() and PublishMultiview. A null id passed to
        /// SetCanvasTarget is stored as an empty string.
        /// </summary>
        string _canvasOutput = "1";
        /// <summary>
        /// Window position id within the canvas output. It is matched against each position's "id"
        /// and is not an array index.
        /// </summary>
        ushort _canvasPosition = 1;
        /// <summary>
        /// 1-based page of ten quick-preset slots. RecallPresetPosition, PublishPresetNavigation
        /// and the dock preset status all read it, and PublishPresetNavigation lowers it to the
        /// page count.
        /// </summary>
        ushort _presetPage = 1;
        /// <summary>
        /// 1-based page of ten recorder source rows, clamped to the page count in PublishRecorder.
        /// </summary>
        ushort _cubePage = 1;
        /// <summary>
        /// The ten source rows of the current recorder page as last published. A null entry marks
        /// an empty slot. CubeSelectSource reads these rows instead of the live state, so a
        /// selection matches what the panel last showed.
        /// </summary>
        readonly JsonValue[] _cubeRows = new JsonValue[10];
        /// <summary>
        /// Set when Configure throws and cleared when it succeeds. While it is set, Connect returns
        /// without calling the bridge.
        /// </summary>
        bool _configurationFailed;
        /// <summary>
        /// Id of the most recent preset recall still awaiting completion, or 0. It is stored
        /// through Word, so it stays within 0 to 65535.
        /// </summary>
        ushort _pendingPresetId;
        /// <summary>
        /// True from BeginPresetRequest until the matching completion arrives or the connection
        /// drops to Offline or AuthFailed.
        /// </summary>
        bool _presetPending;
        /// <summary>
        /// Incremented for each preset recall. A completion clears the pending flag only when it
        /// carries the latest number.
        /// </summary>
        int _presetRequestSequence;

        /// <summary>
        /// Every callback property is optional. The state and operation handlers copy a property
        /// into a local before the null check, so a handler cleared between the check and the call
        /// is not invoked through a null reference.
        /// </summary>
        public TorsarenConnectionCallback ConnectionCallback { get; set; }
        public TorsarenDeviceCallback DeviceCallback { get; set; }
        public TorsarenOperationCallback OperationCallback { get; set; }
        public TorsarenDataCallback DataCallback { get; set; }
        public TorsarenPresetCallback PresetCallback { get; set; }
        public TorsarenOutputCallback OutputCallback { get; set; }
        public TorsarenEncoderCallback EncoderCallback { get; set; }
        public TorsarenDecoderCallback DecoderCallback { get; set; }
        public TorsarenTallyCallback TallyCallback { get; set; }
        public TorsarenRecordCallback RecordCallback { get; set; }
        public TorsarenSystemCallback SystemCallback { get; set; }

        /// <summary>
        /// Calls TorsarenRuntime.Initialize once for each bridge instance created.
        /// </summary>
        public TorsarenN6Bridge()
        {
            TorsarenRuntime.Initialize();
        }

        /// <summary>
        /// Re-attaching is supported. The previous subscription is removed before the bridge
        /// attaches to the new key, so one instance never listens to two sessions.
        /// </summary>
        public void Attach(string sessionKey)
        {
            Unsubscribe();
            _bridge.Attach(sessionKey);
            _subscribedSession = _bridge.Session;
            // From here on, each state change drives every publisher through OnStateChanged.
            _subscribedSession.StateChanged += OnStateChanged;
            // Replays the current state at once, so the panel gets full feedback without waiting
            // for the next change on the device.
            OnStateChanged(_subscribedSession.State);
        }

        /// <summary>
        /// Passes the settings straight to the bridge. Success clears _configurationFailed, and any
        /// exception sets it and reports an Offline phase through ConnectionCallback.
        /// </summary>
        public void Configure(string endpoint, string username, string password, string language,
            ushort useHttps, ushort allowSelfSigned, string adapterOverride)
        {
            try
            {
                _bridge.Configure(endpoint, username, password, language,
                    useHttps, allowSelfSigned, adapterOverride);
                _configurationFailed = false;
            }
            catch (Exception e)
            {
                _configurationFailed = true;
                // Only an exception message equal to "SessionConflict" maps to SessionConflict.
                // Any other exception, whatever its type, is reported as InvalidParameter.
                CanonicalError error = e.Message == "SessionConflict" ? CanonicalError.SessionConflict : CanonicalError.InvalidParameter;
                TorsarenConnectionCallback cb = ConnectionCallback;
                // Reports phase Offline, authenticated 0 and adapter "Auto", with the chosen error
                // code and a message that matches that code.
                if (cb != null) cb((ushort)ConnectionPhase.Offline, 0, "Auto", (ushort)error,
                    error == CanonicalError.SessionConflict
                        ? "This Session_Key is already configured for another device or account."
                        : "Attach a session and provide valid device connection settings.");
            }
        }

        public void Connect()
        {
            // An invalid explicit adapter/credential configuration is a
            // terminal user error. Toggling Online later must not make the
            // runtime reset it back into an ordinary disconnected state.
            if (_configurationFailed) return;
            // Any exception from the bridge's Connect is reported as Offline with
            // InvalidParameter, whatever its cause. Nothing is rethrown.
            try { _bridge.Connect(); }
            catch (Exception) { TorsarenConnectionCallback cb = ConnectionCallback; if (cb != null) cb((ushort)ConnectionPhase.Offline,0,"Auto",(ushort)CanonicalError.InvalidParameter,"Configure the device connection before connecting."); }
        }
        /// <summary>
        /// Unlike Connect, Disconnect and Refresh do not consult _configurationFailed.
        /// </summary>
        public void Disconnect() { _bridge.Disconnect(); }
        public void Refresh() { _bridge.Refresh(); }
        public void SetPollingInterval(ushort seconds) { _bridge.SetPollingInterval(seconds); }
        /// <summary>
        /// Returns 1 only when a session exists and its capability set reports the named
        /// capability. Otherwise it returns 0, including when no session is attached.
        /// </summary>
        public ushort Supports(string capability)
        {
            return Flag(_bridge.Session != null && _bridge.Session.State.Capabilities.Supports(capability));
        }
        public ushort PresetCount()
        {
            // The count is clamped before the cast, so a list longer than 65535 reports 65535
            // instead of wrapping to a small number.
            return _bridge.Session == null ? (ushort)0 :
                (ushort)Math.Min(ushort.MaxValue, _bridge.Session.State.Presets.Count);
        }
        public ushort OutputCount()
        {
            // Same clamping as PresetCount, applied to the output list.
            return _bridge.Session == null ? (ushort)0 :
                (ushort)Math.Min(ushort.MaxValue, _bridge.Session.State.Outputs.Count);
        }
        public string FourKOwner()
        {
            // Id of the output that currently holds the 4K role. It is empty without a session and
            // capped at 255 characters.
            return _bridge.Session != null ? Safe(_bridge.Session.State.FourKOutputId) : string.Empty;
        }
        public void RecallPreset(ushort id)
        {
            // Builds the JSON by concatenation; a ushort renders as plain digits. Going through
            // Execute makes the recall set the pending-preset state.
            Execute((ushort)DeviceOperation.RecallPreset, "{\"id\":" + id + "}");
        }
        public void SetMode(string mode)
        {
            Execute((ushort)DeviceOperation.SetMode,
                JsonValue.Object().Set("mode", JsonValue.From(mode)).ToString());
        }
        /// <summary>
        /// Central path for every device command. It checks, in order, that a session exists, that
        /// the code names a DeviceOperation, and that the arguments form a JSON object. Each
        /// failure goes to OperationCallback with success 0 and returns before anything is queued.
        /// A null or empty argumentsJson counts as an empty object.
        /// </summary>
        public void Execute(ushort operation, string argumentsJson)
        {
            // Casting an undefined ushort to the enum does not throw, so the Enum.IsDefined check
            // below catches codes outside DeviceOperation.
            DeviceOperation op = (DeviceOperation)operation;
            if (_bridge.Session == null)
            {
                ReportOperationFailure(operation, CanonicalError.Offline, "Attach a session first.");
                return;
            }
            if (!Enum.IsDefined(typeof(DeviceOperation), op))
            {
                ReportOperationFailure(operation, CanonicalError.Unsupported, "Unknown device operation.");
                return;
            }
            JsonValue args;
            // Text that does not parse is rejected here. Text that parses to a non-object, such as
            // "[1]" or "5", is rejected on the next line.
            try { args = string.IsNullOrEmpty(argumentsJson) ? JsonValue.Object() : JsonValue.Parse(argumentsJson); }
            catch (Exception) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Arguments_JSON must be a valid JSON object."); return; }
            if (args.Kind != JsonKind.Object) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Arguments_JSON must be a JSON object."); return; }
            // Runs only after every validation has passed, so a rejected recall never marks a
            // preset as pending. The sequence number is captured by the completion delegate.
            int presetSequence = op == DeviceOperation.RecallPreset
                ? BeginPresetRequest(args) : 0;
            // For dock sessions the recall also carries the SourceId of each preset whose Id
            // equals the requested id. When several match, the last one wins. When none match,
            // including a missing id read as -1, no field is added.
            if (op == DeviceOperation.RecallPreset &&
                _bridge.Session.State.Capabilities.Supports("SingleWindowDock"))
            {
                foreach (PresetInfo preset in _bridge.Session.State.Presets)
                    if (preset.Id == args.Get("id").AsInt(-1))
                        args.Set("expected_stream_id", JsonValue.From(preset.SourceId));
            }
            // Token for this operation, for example "simpl:RecallPreset". Output operations append
            // the "id" argument, or "interface" when there is no id, giving
            // "simpl:SetOutput:HDMI". With neither field the token ends in a bare colon.
            string serialToken = "simpl:" + op.ToString();
            if (op == DeviceOperation.SetOutput || op == DeviceOperation.SetOutputAudio || op == DeviceOperation.SetOutputResolution)
                serialToken += ":" + args.Get("id").AsString(args.Get("interface").AsString(""));
            // Sessions that support Multiview, RecorderChannels or N6Modern receive null here
            // instead of the serial token.
            _bridge.Session.Execute(op, args, QueuePriority.High,
                _bridge.Session.State.Capabilities.Supports("Multiview") || _bridge.Session.State.Capabilities.Supports("RecorderChannels") || _bridge.Session.State.Capabilities.Supports("N6Modern") ? null : serialToken,
                delegate(DeviceOperation completed, AdapterResult result)
            {
                // Clears the pending state only when this completion belongs to the latest recall,
                // whether or not the recall succeeded.
                if (op == DeviceOperation.RecallPreset)
                    CompletePresetRequest(presetSequence);
                TorsarenOperationCallback callback = OperationCallback;
                // Reports the operation the session completed, the success flag, the error code,
                // and a message capped at 255 characters.
                if (callback != null) callback((ushort)completed, Flag(result.Success), (ushort)result.Error, Safe(result.Message));
                TorsarenDataCallback data = DataCallback;
                // Data goes out only on success. It is redacted first, and JSON over 8192
                // characters is replaced by the fixed truncation notice from SafeLong.
                if (data != null && result.Success) data((ushort)completed, SafeLong(JsonRedactor.Redact(result.Data).ToString()));
            });
        }

        /// <summary>
        /// Shared failure report. It sends success 0 with the given code, and DataCallback is not
        /// called.
        /// </summary>
        void ReportOperationFailure(ushort operation, CanonicalError error, string message)
        {
            TorsarenOperationCallback cb = OperationCallback;
            if (cb != null) cb(operation, 0, (ushort)error, message);
        }

        /// <summary>
        /// Pushes one full snapshot to the callbacks in a fixed order: connection, device, preset
        /// list, output list, preset navigation, multiview, dock, recorder, encoder, decoder,
        /// tally, record and system. Callbacks left null are skipped.
        /// </summary>
        void OnStateChanged(CanonicalState state)
        {
            TorsarenConnectionCallback connection = ConnectionCallback;
            if (connection != null) connection((ushort)state.Connection, Flag(state.Authenticated), state.Adapter.ToString(), (ushort)state.Error, Safe(state.ErrorMessage));
            TorsarenDeviceCallback device = DeviceCallback;
            // Only the low 16 bits of the revision are sent, so it wraps: revision 65537 is
            // published as 1.
            if (device != null) device(Safe(state.Device.Model), Safe(state.Device.Hostname), Safe(state.Device.Firmware),
                Safe(state.Device.HardwareVersion), Safe(state.Device.SerialNumber), (ushort)state.Mode, (ushort)(state.Revision & 0xFFFF));
            TorsarenPresetCallback presets = PresetCallback;
            if (presets != null)
            {
                // An index-0 call with empty values comes before the rows. The rows themselves are
                // numbered from 1.
                presets(0, 0, string.Empty, 0);
                // At most 100 presets are listed here, although PresetCount still reports the full
                // count, clamped to 65535.
                int count = Math.Min(100, state.Presets.Count);
                for (int index = 0; index < count; index++)
                { PresetInfo preset = state.Presets[index]; presets((ushort)(index + 1), (ushort)preset.Id, Safe(preset.Name), Flag(preset.Current)); }
            }
            TorsarenOutputCallback outputs = OutputCallback;
            if (outputs != null)
            {
                outputs(0, string.Empty, string.Empty, 0, string.Empty, string.Empty);
                // At most 16 outputs are published, numbered 1 to 16 after the index-0 call.
                int count = Math.Min(16, state.Outputs.Count);
                for (int index = 0; index < count; index++)
                { OutputInfo output = state.Outputs[index]; outputs((ushort)(index + 1), Safe(output.Id), Safe(output.Type), Flag(output.Connected), Safe(output.ConfiguredResolution), Safe(output.ActualResolution)); }
            }
            // Runs before PublishDock because it may lower _presetPage, and the dock preset status
            // then uses the clamped page.
            PublishPresetNavigation(state);
            PublishMultiview(state);
            PublishDock(state);
            PublishRecorder(state);
            EncoderState encoder = state.Encoder;
            TorsarenEncoderCallback encoderCallback = EncoderCallback;
            // Numeric encoder values go through Word and are clamped to 0..65535. For example, a
            // bitrate of 70000 is published as 65535 and a negative value as 0.
            if (encoderCallback != null) encoderCallback(Flag(encoder.InputSignal), Safe(encoder.InputSource), Safe(encoder.SourceResolution), Safe(encoder.FrameRate),
                Safe(encoder.Codec), Word(encoder.Bitrate), Flag(encoder.NdiHighBandwidthActive), Flag(encoder.NdiHxActive), Word(encoder.Connections), Safe(encoder.Status));
            DecoderState decoder = state.Decoder;
            TorsarenDecoderCallback decoderCallback = DecoderCallback;
            if (decoderCallback != null) decoderCallback(Safe(decoder.SourceId), Safe(decoder.SourceName), Safe(decoder.SourceUrl), Flag(decoder.Online),
                Safe(decoder.SourceType), Safe(decoder.Resolution), Safe(decoder.FrameRate), Safe(decoder.Codec), Word(decoder.Bitrate),
                Word(decoder.AudioSampling), Word(decoder.AudioChannels), Safe(decoder.Status), Safe(decoder.Warning));
            TorsarenTallyCallback tally = TallyCallback;
            if (tally != null) tally(Flag(state.Tally.Program), Flag(state.Tally.Preview));
            TorsarenRecordCallback record = RecordCallback;
            // Free storage in megabytes is also clamped by Word, so anything from 65535 MB up is
            // published as 65535.
            if (record != null) record(Flag(state.Record.Recording), Flag(state.Record.StorageReady), Word(state.Record.StorageFreeMegabytes), Safe(state.Record.Status));
            TorsarenSystemCallback system = SystemCallback;
            if (system != null) system(Word(state.System.CpuPercent), Word(state.System.MemoryPercent), Word(state.System.DiskPercent),
                Word(state.System.TemperatureCelsius), Flag(state.System.MaintenanceEnabled));
        }

        // ------------------------------------------------------ single dock
        public TorsarenDockOutputCallback DockOutputCallback { get; set; }
        /// <summary>
        /// The dock callbacks are filled only by PublishDock. It returns early when all four are
        /// null.
        /// </summary>
        public TorsarenDockStatusCallback DockStatusCallback { get; set; }
        public TorsarenDockResolutionCallback DockResolutionCallback { get; set; }
        public TorsarenDockPresetStatusCallback DockPresetStatusCallback { get; set; }
        /// <summary>
        /// Slot 1, 2 or 3 selects USB, HDMI or DP. Any other slot is reported under
        /// SetOutputInterface and leaves the selection unchanged.
        /// </summary>
        public void SelectDockOutput(ushort slot)
        {
            if (slot < 1 || slot > 3) { ReportOperationFailure((ushort)DeviceOperation.SetOutputInterface, CanonicalError.InvalidParameter, "Output selection must be 1=USB, 2=HDMI or 3=DP."); return; }
            _dockOutput = new[] { "USB", "HDMI", "DP" }[slot - 1];
            // Republishes the dock because resolution availability depends on the selected output.
            if (_bridge.Session != null) PublishDock(_bridge.Session.State);
        }
        /// <summary>
        /// Always sends the output id and audio_enable. HDMI and DP also get the resolution, even
        /// when it is an empty string, and color_sampling only when one is given. USB gets neither.
        /// Readiness failures are reported as SetOutputInterface, while the command itself runs as
        /// SetOutput.
        /// </summary>
        public void ApplyDockOutput(string resolution, ushort audio, string color)
        {
            if (!DockReady((ushort)DeviceOperation.SetOutputInterface)) return;
            JsonValue args = JsonValue.Object().Set("id", JsonValue.From(_dockOutput)).Set("audio_enable", JsonValue.From(audio != 0));
            if (_dockOutput != "USB") { args.Set("resolution", JsonValue.From(resolution)); if (!string.IsNullOrEmpty(color)) args.Set("color_sampling", JsonValue.From(color)); }
            Execute((ushort)DeviceOperation.SetOutput, args.ToString());
        }
        public void SetDockGain(string gain)
        {
            if (!DockReady((ushort)DeviceOperation.HdmiAudioGain)) return;
            double value;
            // The text is parsed with the invariant culture, so "-6.5" is accepted and "-6,5" is
            // rejected. Values must be finite and between -40 and 20 inclusive.
            if (!double.TryParse(gain, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value) || value < -40 || value > 20) { ReportOperationFailure((ushort)DeviceOperation.HdmiAudioGain, CanonicalError.InvalidParameter, "Gain must be a number from -40 to +20 dB."); return; }
            Execute((ushort)DeviceOperation.HdmiAudioGain, JsonValue.Object().Set("gain", JsonValue.From(value)).ToString());
        }
        public void SetDockFourK(string target)
        {
            // The target is upper-cased and sent as is ("hdmi" becomes "HDMI", null becomes "").
            // Only DockReady gates it.
            if (DockReady((ushort)DeviceOperation.SetFourKOutput)) Execute((ushort)DeviceOperation.SetFourKOutput, JsonValue.Object().Set("interface", JsonValue.From((target ?? "").ToUpperInvariant())).ToString());
        }
        /// <summary>
        /// Slot n picks row n of the reported "resolutionChoices", so slot 1 is the first row. The
        /// row's id is passed to ApplyDockOutput, which checks DockReady a second time.
        /// </summary>
        public void ApplyDockResolutionSlot(ushort slot, ushort audio, string color)
        {
            if (!DockReady((ushort)DeviceOperation.SetOutput)) return;
            // A USB selection is refused with Unsupported before the rows are read.
            if (_dockOutput == "USB") { ReportOperationFailure((ushort)DeviceOperation.SetOutput, CanonicalError.Unsupported, "USB resolution is negotiated by the host."); return; }
            JsonValue rows = _bridge.Session.State.Qsys.Get("resolutionChoices");
            if (slot < 1 || slot > rows.ArrayValue.Count) { ReportOperationFailure((ushort)DeviceOperation.SetOutput, CanonicalError.InvalidParameter, "Select a reported resolution row."); return; }
            ApplyDockOutput(rows.ArrayValue[slot - 1].Get("id").AsString(""), audio, color);
        }
        /// <summary>
        /// Both conditions are needed: the connection must be Online and the session must support
        /// SingleWindowDock. The failure is reported under the operation the caller passes in.
        /// </summary>
        bool DockReady(ushort operation)
        {
            if (_bridge.Session == null || _bridge.Session.State.Connection != ConnectionPhase.Online)
            { ReportOperationFailure(operation, CanonicalError.Offline, "Connect the device first."); return false; }
            if (!_bridge.Session.State.Capabilities.Supports("SingleWindowDock"))
            { ReportOperationFailure(operation, CanonicalError.Unsupported, "This session does not support a single-window dock."); return false; }
            return true;
        }
        void PublishDock(CanonicalState state)
        {
            if (DockOutputCallback == null && DockStatusCallback == null && DockResolutionCallback == null && DockPresetStatusCallback == null) return;
            // When this is false, every dock field below is published blank or 0 instead of the
            // cached values.
            bool ready = state.Connection == ConnectionPhase.Online && state.Capabilities.Supports("SingleWindowDock");
            string[] names = { "USB", "HDMI", "DP" };
            // One call for each of USB, HDMI and DP, in that order. Each call uses the Qsys output
            // whose id matches the name; the last match wins, and an output that is missing or not
            // an object publishes as not present.
            if (DockOutputCallback != null) for (int index = 1; index <= 3; index++)
            {
                JsonValue output = JsonValue.Null();
                if (ready) foreach (JsonValue value in state.Qsys.Get("outputs").ArrayValue)
                        if (value.Get("id").AsString("") == names[index - 1]) output = value;
                bool present = output.Kind == JsonKind.Object;
                // USB counts as connected when usb_port is above 0, while HDMI and DP use their
                // "connected" flag. The codec is published only for USB.
                DockOutputCallback((ushort)index, names[index - 1], Flag(present), Flag(index == 1 ? output.Get("usb_port").AsInt(0) > 0 : output.Get("connected").AsBoolean(false)),
                    Flag(output.Get("audio_enable").AsBoolean(false)), Safe(output.Get("resolution").AsString("")),
                    Safe(output.Get("actual_resolution").AsString("")), Safe(output.Get("color_sampling").AsString("")),
                    index == 1 ? Safe(output.Get("codec").AsString("")) : "", Word(output.Get("usb_port").AsInt(0)),
                    output.Get("audio_sampling").AsString(""), output.Get("audio_channels").AsString(""));
            }
            // Publishes the 4K owner, then the output gain, uptime and temperature read through
            // GetFeedback, then the authentication-disabled flag. All of these are blank or 0 when
            // not ready. GetFeedback reads the live session, not the state argument.
            if (DockStatusCallback != null) DockStatusCallback(ready ? Safe(state.FourKOutputId) : "", ready ? GetFeedback("OutputGain") : "", ready ? GetFeedback("UptimeSeconds") : "", ready ? GetFeedback("Temperature") : "", Flag(ready && _bridge.Session.AuthenticationDisabled));
            if (DockResolutionCallback != null)
            {
                // "selected" becomes true only when the current dock output appears among the
                // session's outputs.
                JsonValue rows = state.Qsys.Get("resolutionChoices"); bool selected = false;
                if (ready) foreach (OutputInfo output in state.Outputs) if (output.Id == _dockOutput) selected = true;
                // Eight fixed slots. Rows past the reported count publish an empty id with
                // availability 0.
                for (int slot = 1; slot <= 8; slot++)
                {
                    JsonValue row = ready && slot <= rows.ArrayValue.Count ? rows.ArrayValue[slot - 1] : JsonValue.Null();
                    // A row is available only if the selected output exists, is not USB, and
                    // either the row needs no 4K owner or the selected output holds 4K. For
                    // example, a row marked requires_4k_owner, with FourKOutputId "HDMI" and DP
                    // selected, is unavailable.
                    bool available = selected && _dockOutput != "USB" && row.Kind == JsonKind.Object && (!row.Get("requires_4k_owner").AsBoolean(false) || state.FourKOutputId == _dockOutput);
                    DockResolutionCallback((ushort)slot, row.Get("id").AsString(""), Flag(available));
                }
            }
            // Ten slots on the current preset page, looked up by id (page - 1) * 10 + slot. For
            // example, page 2 slot 3 looks up preset id 13.
            if (DockPresetStatusCallback != null) for (int slot = 1; slot <= 10; slot++)
            { PresetInfo preset = ready ? FindPreset(state, ((_presetPage - 1) * 10) + slot) : null; DockPresetStatusCallback((ushort)slot, preset == null ? "" : preset.Status); }
        }

        // ---------------------------------------------------- Multiview list/canvas
        public TorsarenListPageCallback ListPageCallback { get; set; }
        /// <summary>
        /// The multiview callbacks are published by PublishMultiview for list kinds 1 = sources, 2
        /// = previews and 3 = layouts.
        /// </summary>
        public TorsarenListRowCallback ListRowCallback { get; set; }
        public TorsarenCanvasCallback CanvasCallback { get; set; }
        public TorsarenWindowCallback WindowCallback { get; set; }
        public void SetMultiviewPage(ushort kind, ushort page)
        {
            // Kinds outside 1 to 3 are ignored without any report.
            if (kind < 1 || kind > 3) return;
            // Page 0 becomes 1. There is no upper bound here, because PublishMultiview lowers the
            // page to the list's page count and runs only when a session exists.
            _listPages[kind - 1] = page == 0 ? (ushort)1 : page;
            if (_bridge.Session != null) PublishMultiview(_bridge.Session.State);
        }
        /// <summary>
        /// Word clamps the next page at 65535, and the publish step then clamps it to the real page
        /// count.
        /// </summary>
        public void NextMultiviewPage(ushort kind) { if (kind >= 1 && kind <= 3) SetMultiviewPage(kind, Word(_listPages[kind - 1] + 1)); }
        /// <summary>
        /// Never goes below page 1.
        /// </summary>
        public void PreviousMultiviewPage(ushort kind) { if (kind >= 1 && kind <= 3) SetMultiviewPage(kind, Word(Math.Max(1, _listPages[kind - 1] - 1))); }
        public void SetCanvasTarget(string outputId, ushort positionId)
        {
            // A null output id is stored as an empty string. The position is stored as given.
            _canvasOutput = outputId ?? ""; _canvasPosition = positionId;
            if (_bridge.Session != null)
            { PublishMultiview(_bridge.Session.State);
                // When the session is Online, the new target is also loaded on the device through
                // LoadCanvas with output_id and pos_id.
                if (_bridge.Session.State.Connection == ConnectionPhase.Online) Execute((ushort)DeviceOperation.LoadCanvas, Target().ToString()); }
        }
        /// <summary>
        /// Builds a new object on every call, so callers can add fields without affecting other
        /// commands.
        /// </summary>
        JsonValue Target() { return JsonValue.Object().Set("output_id", JsonValue.From(_canvasOutput)).Set("pos_id", JsonValue.From(_canvasPosition)); }
        public void TakeSource(string streamId) { Execute((ushort)DeviceOperation.SelectSource, Target().Set("stream_id", JsonValue.From(streamId)).ToString()); }
        public void TakePreview(ushort previewId) { Execute((ushort)DeviceOperation.RecallPreview, Target().Set("preview_id", JsonValue.From(previewId)).ToString()); }
        public void ApplyLayout(ushort layoutId) { Execute((ushort)DeviceOperation.SetLayout, Target().Set("layout_id", JsonValue.From(layoutId)).ToString()); }
        public void ClearCanvasWindow() { Execute((ushort)DeviceOperation.ClearWindow, Target().ToString()); }
        /// <summary>
        /// Preview additions carry only the stream id, with no canvas target.
        /// </summary>
        public void AddSourceToPreview(string streamId) { Execute((ushort)DeviceOperation.AddPreviewSource, JsonValue.Object().Set("stream_id", JsonValue.From(streamId)).ToString()); }
        public void RemovePreviewEntry(ushort previewId) { Execute((ushort)DeviceOperation.RemovePreview, JsonValue.Object().Set("preview_id", JsonValue.From(previewId)).ToString()); }
        /// <summary>
        /// The operation code is chosen before validation so that each failure reports a fitting
        /// code: kind 2 is RecallPreview, kind 1 is SelectSource, and anything else is SetLayout.
        /// </summary>
        public void SelectMultiviewRow(ushort kind, ushort slot)
        {
            ushort operation = kind == 2 ? (ushort)DeviceOperation.RecallPreview : kind == 1 ? (ushort)DeviceOperation.SelectSource : (ushort)DeviceOperation.SetLayout;
            if (_bridge.Session == null) { ReportOperationFailure(operation, CanonicalError.Offline, "Attach a session first."); return; }
            if (!_bridge.Session.State.Capabilities.Supports("Multiview")) { ReportOperationFailure(operation, CanonicalError.Unsupported, "Multiview is unavailable."); return; }
            if (kind < 1 || kind > 3 || slot < 1 || slot > 10) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Choose a loaded list row."); return; }
            // Maps the panel slot to a row index on the stored page. For example, page 3 slot 4
            // gives index 23.
            JsonValue rows = ListRows(_bridge.Session.State, kind); int rowIndex = ((_listPages[kind - 1] - 1) * 10) + slot - 1;
            if (rowIndex >= rows.ArrayValue.Count) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "This list row is empty."); return; }
            JsonValue row = rows.ArrayValue[rowIndex];
            // Preview and layout rows forward the row's own JSON nodes, so the device receives the
            // ids with the value kinds the state holds.
            if (kind == 1) TakeSource(row.Get("id").AsString(""));
            else if (kind == 2) Execute((ushort)DeviceOperation.RecallPreview, Target().Set("preview_id", row.Get("id")).Set("stream_id", row.Get("stream_id")).ToString());
            else Execute((ushort)DeviceOperation.SetLayout, Target().Set("layout_id", row.Get("layout_id")).ToString());
        }
        /// <summary>
        /// Kind 2 returns previews and kind 3 layouts. Any other value falls back to the source
        /// list.
        /// </summary>
        static JsonValue ListRows(CanonicalState state, int kind)
        { return kind == 2 ? state.Multiview.Preview : kind == 3 ? state.Multiview.Layouts : state.Multiview.Sources; }
        void PublishMultiview(CanonicalState state)
        {
            // When not ready, every list is treated as empty, so every page is clamped back to 1
            // and every row publishes as blank.
            bool ready = state.Connection == ConnectionPhase.Online && state.Authenticated && state.Capabilities.Supports("Multiview");
            for (int kind = 1; kind <= 3; kind++)
            {
                JsonValue rows = ready ? ListRows(state, kind) : JsonValue.Array();
                // Ten rows per page with at least one page; for example, 25 rows make 3 pages.
                int pages = Math.Max(1, (rows.ArrayValue.Count + 9) / 10);
                _listPages[kind - 1] = Word(Math.Min(_listPages[kind - 1], pages));
                if (ListPageCallback != null) ListPageCallback((ushort)kind, _listPages[kind - 1], Word(pages), Word(rows.ArrayValue.Count));
                if (ListRowCallback != null) for (int slot = 1; slot <= 10; slot++)
                {
                    int index = ((_listPages[kind - 1] - 1) * 10) + slot - 1;
                    JsonValue row = index < rows.ArrayValue.Count ? rows.ArrayValue[index] : JsonValue.Null();
                    // Per row, the id comes from layout_id for layouts, the name from stream_name
                    // for previews, and the detail is the preview resolution, "group / type" for
                    // sources, or layout_count for layouts. An empty source slot still shows " / "
                    // as its detail, with present flag 0.
                    ListRowCallback((ushort)kind, (ushort)slot, Safe(row.Get(kind == 3 ? "layout_id" : "id").AsString("")), Safe(row.Get(kind == 2 ? "stream_name" : "name").AsString("")), Safe(kind == 2 ? row.Get("resolution").AsString("") : kind == 1 ? row.Get("group_name").AsString("") + " / " + row.Get("type").AsString("") : row.Get("layout_count").AsString("")), Flag(row.Kind != JsonKind.Null), Word(row.Get("status").AsInt(0)));
                }
            }
            // Finds the canvas of the chosen output and its position entry whose "id" equals the
            // stored position.
            JsonValue outputCanvas = ready ? state.Multiview.Canvases.Get(_canvasOutput) : JsonValue.Null();
            JsonValue window = D350Adapter.Find(outputCanvas.Get("position"), "id", _canvasPosition.ToString());
            bool present = window.Get("enable").AsBoolean(false) && window.Get("stream_id").AsString("").Length > 0;
            string resolution = window.Get("resolution").AsString("");
            // The last flag means live: the window is present, its status is 2, and it has a
            // resolution that is neither empty nor starting with "0x0". For example, "1920x1080"
            // with status 2 is live and "0x0" is not.
            if (CanvasCallback != null) CanvasCallback(_canvasOutput, Word(outputCanvas.Get("layout_id").AsInt(0)), _canvasPosition, Safe(window.Get("stream_id").AsString("")), Safe(window.Get("stream_name").AsString("")), Safe(resolution), Flag(present), Flag(present && window.Get("status").AsInt(0) == 2 && resolution.Length > 0 && !resolution.StartsWith("0x0", StringComparison.Ordinal)));
            // Sixteen window slots follow the order of the position array, not position ids. Each
            // slot carries its own id so the panel can tell them apart.
            if (WindowCallback != null) for (int position = 0; position < 16; position++)
            { JsonValue positionWindow = position < outputCanvas.Get("position").ArrayValue.Count ? outputCanvas.Get("position").ArrayValue[position] : JsonValue.Null(); WindowCallback((ushort)(position + 1), Word(positionWindow.Get("id").AsInt(0)), Safe(positionWindow.Get("stream_id").AsString("")), Safe(positionWindow.Get("stream_name").AsString("")), Safe(positionWindow.Get("resolution").AsString("")), Word(positionWindow.Get("status").AsInt(0))); }
        }

        // ----------------------------------------------------- N6 labelled adapter
        public string N6SourceField(ushort index,string field)
        { if(_bridge.Session==null||index==0)return ""; int current=0; foreach(JsonValue g in _bridge.Session.State.Qsys.Get("sources").ArrayValue) foreach(JsonValue s in g.Get("streams").ArrayValue)
        { if(s.Get("type").AsString("")=="ndi"||s.Get("type").AsString("")=="blank"){current++;if(current==index)return Safe(s.Get(field).AsString(""));} } return ""; }
        /// <summary>
        /// Walks every group in Qsys "sources" and counts streams whose type is "ndi" or "blank".
        /// N6SourceField walks the same way, so indexes 1 to this count address the same streams,
        /// and index 0 returns an empty string.
        /// </summary>
        public ushort N6SourceCount()
        { if(_bridge.Session==null)return 0; int current=0; foreach(JsonValue g in _bridge.Session.State.Qsys.Get("sources").ArrayValue) foreach(JsonValue s in g.Get("streams").ArrayValue) if(s.Get("type").AsString("")=="ndi"||s.Get("type").AsString("")=="blank")current++; return (ushort)Math.Min(ushort.MaxValue,current); }
        /// <summary>
        /// Returns 1 when N6Operations.Verification yields a value for the operation code,
        /// otherwise 0.
        /// </summary>
        public ushort N6Verified(ushort operation)
        { return Flag(N6Operations.Verification((DeviceOperation)operation).HasValue); }
        /// <summary>
        /// The N6 commands below pass their values to Execute with almost no local checks. Execute
        /// still requires a session, a known operation and an object argument.
        /// </summary>
        public void N6Encoding(ushort select) { Execute((ushort)DeviceOperation.SetHbType,JsonValue.Object().Set("select",JsonValue.From(select)).ToString()); }
        public void N6Name(string name) { Execute((ushort)DeviceOperation.SetHostname,JsonValue.Object().Set("hostname",JsonValue.From(name)).ToString()); }
        public void N6Video(string source) { Execute((ushort)DeviceOperation.SetVideoInput,JsonValue.Object().Set("video_source",JsonValue.From(source)).ToString()); }
        /// <summary>
        /// The gain is shifted by -40, so 40 sends 0, 0 sends -40 and 60 sends 20. Subtracting an
        /// int from a ushort gives an int, so low gains become negative.
        /// </summary>
        public void N6InputAudio(string source,ushort gain) { Execute((ushort)DeviceOperation.SetAudioInputs,JsonValue.Object().Set("signal",JsonValue.From(source)).Set("volume",JsonValue.From(gain-40)).ToString()); }
        public void N6Source(string id) { Execute((ushort)DeviceOperation.SetOutput,JsonValue.Object().Set("stream_id",JsonValue.From(id)).ToString()); }
        public void N6SavePreview(ushort id,string stream) { Execute((ushort)DeviceOperation.AddPreview,JsonValue.Object().Set("id",JsonValue.From(id)).Set("stream_id",JsonValue.From(stream)).ToString()); }
        public void N6DeletePreview(ushort id) { Execute((ushort)DeviceOperation.RemovePreview,JsonValue.Object().Set("id",JsonValue.From(id)).ToString()); }
        public void N6Resolution(string id) { Execute((ushort)DeviceOperation.SetOutputResolution,JsonValue.Object().Set("res_id",JsonValue.From(id)).ToString()); }
        public void N6VideoEnable(ushort enabled) { Execute((ushort)DeviceOperation.SetOutputInterface,JsonValue.Object().Set("enable",JsonValue.From(enabled!=0)).ToString()); }
        /// <summary>
        /// Uses the same -40 gain shift. Mute and enable are sent as booleans, with any nonzero
        /// value meaning true.
        /// </summary>
        public void N6Audio(string port,ushort gain,ushort mute,ushort enabled) { Execute((ushort)DeviceOperation.SetAudioOut,JsonValue.Object().Set("interface",JsonValue.From(port)).Set("volume",JsonValue.From(gain-40)).Set("mute",JsonValue.From(mute!=0)).Set("enable",JsonValue.From(enabled!=0)).ToString()); }
        public void N6Ptz(string action,ushort speed,ushort id) { Execute((ushort)DeviceOperation.SetPtz,JsonValue.Object().Set("Action",JsonValue.From(action)).Set("speed",JsonValue.From(speed)).Set("id",JsonValue.From(id)).ToString()); }
        /// <summary>
        /// Any nonzero pgm or pvw value is sent as 1.
        /// </summary>
        public void N6Tally(ushort pgm,ushort pvw) { Execute((ushort)DeviceOperation.SetTally,JsonValue.Object().Set("pgm",JsonValue.From(pgm!=0?1:0)).Set("pvw",JsonValue.From(pvw!=0?1:0)).ToString()); }
        /// <summary>
        /// The command is sent even when confirm is 0; it then carries "confirmed": false.
        /// </summary>
        public void N6Reboot(ushort confirm) { Execute((ushort)DeviceOperation.Reboot,JsonValue.Object().Set("confirmed",JsonValue.From(confirm!=0)).ToString()); }

        // -------------------------------------------------------------- presets
        public TorsarenPresetPageCallback PresetPageCallback { get; set; }
        /// <summary>
        /// Quick presets and pins share one callback type. Quick slots follow _presetPage, while
        /// the 100 pins always start at PresetMinimum.
        /// </summary>
        public TorsarenPresetSlotCallback QuickPresetCallback { get; set; }
        public TorsarenPresetSlotCallback PresetPinCallback { get; set; }
        public TorsarenPresetPendingCallback PresetPendingCallback { get; set; }
        /// <summary>
        /// Page 0 becomes 1. The page is republished to preset navigation, which may lower it, and
        /// then to the dock preset status.
        /// </summary>
        public void SetPresetPage(ushort page)
        {
            _presetPage = page == 0 ? (ushort)1 : page;
            if (_bridge.Session != null) { PublishPresetNavigation(_bridge.Session.State); PublishDock(_bridge.Session.State); }
        }
        public void PreviousPresetPage() { SetPresetPage(_presetPage > 1 ? (ushort)(_presetPage - 1) : (ushort)1); }
        /// <summary>
        /// Stops at 65535 instead of wrapping. The publish step clamps the page further to the real
        /// page count.
        /// </summary>
        public void NextPresetPage() { SetPresetPage(_presetPage < ushort.MaxValue ? (ushort)(_presetPage + 1) : _presetPage); }
        public void PreviousPreset() { RecallAdjacentPreset(-1); }
        public void NextPreset() { RecallAdjacentPreset(1); }
        /// <summary>
        /// Steps to the neighbouring preset by id, not by list position. For next, the target is
        /// the smallest id above the active one; for previous, the largest id below. With no such
        /// preset, or no active preset, it uses the endpoint: the lowest id for next, the highest
        /// for previous. For example, with ids {1, 3, 7}, next from 7 recalls 1 and previous from 3
        /// recalls 1.
        /// </summary>
        void RecallAdjacentPreset(int direction)
        {
            CanonicalState state = _bridge.Session == null ? null : _bridge.Session.State;
            // An attached session with an empty preset list reports InvalidParameter. No session
            // reports Offline.
            if (state == null || state.Presets.Count == 0)
            {
                ReportOperationFailure((ushort)DeviceOperation.RecallPreset,
                    state == null ? CanonicalError.Offline : CanonicalError.InvalidParameter,
                    "Load the device preset list first.");
                return;
            }
            // A pending recall takes priority over the device's current flag, so quick repeated
            // presses keep stepping from the last requested preset.
            int activeId = _presetPending ? _pendingPresetId : -1;
            if (!_presetPending)
                for (int index = 0; index < state.Presets.Count; index++)
                    if (state.Presets[index].Current) { activeId = state.Presets[index].Id; break; }
            PresetInfo target = null; PresetInfo endpoint = null;
            for (int index = 0; index < state.Presets.Count; index++)
            {
                PresetInfo candidate = state.Presets[index];
                // The endpoint is kept for every candidate, even when no active preset is known,
                // so the wrap target is always defined.
                if (endpoint == null || (direction > 0 ? candidate.Id < endpoint.Id : candidate.Id > endpoint.Id)) endpoint = candidate;
                if (activeId < 0) continue;
                // Skips the active preset and every id on the wrong side of it.
                if (direction > 0 ? candidate.Id <= activeId : candidate.Id >= activeId) continue;
                if (target == null || (direction > 0 ? candidate.Id < target.Id : candidate.Id > target.Id)) target = candidate;
            }
            // Relative navigation wraps to the extremes at the ends.
            RecallPreset(Word((target ?? endpoint).Id));
        }
        /// <summary>
        /// Starts tracking a recall and publishes the pending state at once. The id is clamped
        /// through Word, so a missing id becomes 0, -5 becomes 0 and 70000 becomes 65535.
        /// </summary>
        int BeginPresetRequest(JsonValue arguments)
        {
            _presetRequestSequence++; _pendingPresetId = Word(arguments.Get("id").AsInt(0)); _presetPending = true;
            PublishPresetPending(); return _presetRequestSequence;
        }
        /// <summary>
        /// Ignores stale completions. If preset A is sent as sequence 1 and preset B as sequence 2,
        /// A's completion changes nothing and only B's completion clears the pending state.
        /// </summary>
        void CompletePresetRequest(int sequence)
        {
            if (sequence != _presetRequestSequence) return;
            _presetPending = false; _pendingPresetId = 0; PublishPresetPending();
        }
        /// <summary>
        /// Publishes the pending id with a 0 or 1 flag.
        /// </summary>
        void PublishPresetPending()
        { TorsarenPresetPendingCallback cb = PresetPendingCallback; if (cb != null) cb(_pendingPresetId, Flag(_presetPending)); }
        public void RecallQuickPreset(ushort slot) { RecallPresetPosition(slot, true); }
        public void RecallPresetPin(ushort slot) { RecallPresetPosition(slot, false); }
        /// <summary>
        /// Maps a panel slot to a preset id: PresetMinimum + (quick ? (page - 1) * 10 : 0) + slot -
        /// 1. For example, with minimum 1, quick page 3 slot 2 gives id 22, and pin slot 45 gives
        /// id 45.
        /// </summary>
        void RecallPresetPosition(ushort slot, bool quick)
        {
            if (_bridge.Session == null) { ReportOperationFailure((ushort)DeviceOperation.RecallPreset, CanonicalError.Offline, "Attach a session first."); return; }
            CanonicalState state = _bridge.Session.State;
            int id = state.Capabilities.PresetMinimum + (quick ? (_presetPage - 1) * 10 : 0) + slot - 1;
            // Rejects slot 0, slots above 10 for quick presets or above 100 for pins, ids above
            // the device maximum, and ids missing from the loaded preset list.
            if (slot == 0 || (slot > (quick ? 10 : 100)) || id > state.Capabilities.PresetMaximum || FindPreset(state, id) == null)
            { ReportOperationFailure((ushort)DeviceOperation.RecallPreset, CanonicalError.InvalidParameter, "This preset slot is empty or outside the device range."); return; }
            RecallPreset(Word(id));
        }
        void PublishPresetNavigation(CanonicalState state)
        {
            // Dropping to Offline or AuthFailed clears any pending recall, so a recall in flight
            // at that moment no longer shows as pending.
            if (state.Connection == ConnectionPhase.Offline || state.Connection == ConnectionPhase.AuthFailed)
            { _presetPending = false; _pendingPresetId = 0; }
            PublishPresetPending();
            int minimum = state.Capabilities.PresetMinimum;
            int maximum = state.Capabilities.PresetMaximum;
            // The range size is 0 unless the session supports "Preset" and the maximum is at least
            // the minimum. For example, minimum 0 and maximum 255 give 256.
            int range = state.Capabilities.Supports("Preset") && maximum >= minimum ? maximum - minimum + 1 : 0;
            // Dock sessions publish presets only while Online. Other sessions publish them in any
            // connection phase.
            bool owned = !state.Capabilities.Supports("SingleWindowDock") || state.Connection == ConnectionPhase.Online;
            // Ten ids per page with at least one page, so a range of 256 gives 26 pages. A page
            // above that is lowered on the next line.
            int pages = Math.Max(1, (range + 9) / 10);
            if (_presetPage > pages) _presetPage = (ushort)pages;
            PresetInfo active = null;
            for (int index = 0; owned && index < state.Presets.Count; index++)
                if (state.Presets[index].Current) { active = state.Presets[index]; break; }
            if (PresetPageCallback != null)
                PresetPageCallback(_presetPage, (ushort)pages, owned ? Word(state.Presets.Count) : (ushort)0, active == null ? (ushort)0 : Word(active.Id), Flag(active != null), active == null ? string.Empty : Safe(active.Name));
            // Quick slots show ids minimum + (page - 1) * 10 + slot - 1, and pins show minimum +
            // slot - 1 for slots 1 to 100.
            if (QuickPresetCallback != null) for (int slot = 1; slot <= 10; slot++)
                PublishSlot(QuickPresetCallback, state, slot, minimum + ((_presetPage - 1) * 10) + slot - 1, range > 0 && owned, maximum);
            if (PresetPinCallback != null) for (int slot = 1; slot <= 100; slot++)
                PublishSlot(PresetPinCallback, state, slot, minimum + slot - 1, range > 0 && owned, maximum);
        }
        /// <summary>
        /// A slot is in range when the session has a range and the id is from 0 to the maximum.
        /// Out-of-range slots publish id 0 and a blank name; an in-range id not in the preset list
        /// publishes its id with a blank name and present 0.
        /// </summary>
        static void PublishSlot(TorsarenPresetSlotCallback callback, CanonicalState state, int slot, int id, bool hasRange, int maximum)
        {
            bool inRange = hasRange && id >= 0 && id <= maximum; PresetInfo preset = inRange ? FindPreset(state, id) : null;
            callback((ushort)slot, inRange ? Word(id) : (ushort)0, preset == null ? string.Empty : Safe(preset.Name), Flag(preset != null), Flag(preset != null && preset.Current));
        }
        /// <summary>
        /// Linear search that returns the first preset with the id, or null.
        /// </summary>
        static PresetInfo FindPreset(CanonicalState state, int id)
        { for (int index = 0; index < state.Presets.Count; index++) if (state.Presets[index].Id == id) return state.Presets[index]; return null; }

        public string GetMetric(string section, string field)
        {
            if(_bridge.Session==null)return string.Empty;
            // The projection does the lookup. The result is capped at 255 characters.
            return Safe(QsysProjection.ReadField(_bridge.Session.State,section,field));
        }

        // Section snapshots are returned as redacted JSON.
        public string GetSection(string section)
        {
            // Without a session the result is "{}". Otherwise the section is redacted, and output
            // over 8192 characters becomes the truncation notice.
            if(_bridge.Session==null)return "{}";
            return SafeLong(JsonRedactor.Redact(_bridge.Session.State.Qsys.Get(section)).ToString());
        }

        /// <summary>
        /// The index is 1-based, in the session's list order, not by preset id. The id text uses
        /// the invariant culture.
        /// </summary>
        public string PresetIdAt(ushort index)
        {
            if(_bridge.Session==null||index==0||index>_bridge.Session.State.Presets.Count)return string.Empty;
            return _bridge.Session.State.Presets[index-1].Id.ToString(CultureInfo.InvariantCulture);
        }

        public string PresetNameAt(ushort index)
        {
            // Returns an empty string for index 0 or an index past the end of the list.
            if(_bridge.Session==null||index==0||index>_bridge.Session.State.Presets.Count)return string.Empty;
            return Safe(_bridge.Session.State.Presets[index-1].Name);
        }

        public void SetEncodingMode(string mode)
        {
            Execute((ushort)DeviceOperation.SetEncodingMode,
                JsonValue.Object().Set("mode",JsonValue.From(mode)).ToString());
        }

        public void SetDeviceName(string name)
        {
            Execute((ushort)DeviceOperation.SetDeviceName,
                JsonValue.Object().Set("name",JsonValue.From(name)).ToString());
        }

        public void SelectVideoInput(string source)
        {
            Execute((ushort)DeviceOperation.SelectVideoInput,
                JsonValue.Object().Set("source",JsonValue.From(source)).ToString());
        }

        /// <summary>
        /// Uses the same -40 offset as the N6 gain commands: an offset of 40 sends gain 0.
        /// </summary>
        public void SetAudioInput(string source,ushort gainOffset)
        {
            Execute((ushort)DeviceOperation.SetAudioInput,
                JsonValue.Object().Set("source",JsonValue.From(source))
                    .Set("gain",JsonValue.From(gainOffset-40)).ToString());
        }

        public void SetResolution(string interfaceId,string resolution)
        {
            Execute((ushort)DeviceOperation.SetOutputResolution,
                JsonValue.Object().Set("id",JsonValue.From(interfaceId))
                    .Set("resolution",JsonValue.From(resolution)).ToString());
        }

        /// <summary>
        /// Always targets output_id 1 and pos_id 0. The gain is the offset minus 40.
        /// </summary>
        public void SetOutputGain(ushort gainOffset)
        {
            Execute((ushort)DeviceOperation.HdmiAudioGain,
                JsonValue.Object().Set("output_id",JsonValue.From(1))
                    .Set("pos_id",JsonValue.From(0))
                    .Set("gain",JsonValue.From(gainOffset-40)).ToString());
        }

        public void RefreshQsys()
        {
            if(_bridge.Session!=null)_bridge.Session.RefreshQsys();
        }

        /// <summary>
        /// Any nonzero hx selects the HX identity operation; 0 selects HB.
        /// </summary>
        public void SetNdiIdentity(ushort hx,string channel,string group,string connection)
        {
            Execute(hx!=0?(ushort)DeviceOperation.SetHxIdentity:(ushort)DeviceOperation.SetHbIdentity,
                JsonValue.Object().Set("channel_name",JsonValue.From(channel))
                    .Set("group",JsonValue.From(group))
                    .Set("connection",JsonValue.From(connection)).ToString());
        }

        /// <summary>
        /// The audio id comes from 1-based row index of the "audioEncoders" list. An index outside
        /// the list yields an empty audio_id, which is still sent. A blank bitrate leaves the field
        /// out; otherwise it must be a positive, finite, invariant-culture number.
        /// </summary>
        public void SetSelectedAudioEncoder(ushort index,ushort gainOffset,string bitrate)
        {
            string id=GetListField("audioEncoders",index,"id");
            JsonValue arguments=JsonValue.Object().Set("audio_id",JsonValue.From(id))
                .Set("gain",JsonValue.From(gainOffset-40));
            if(!string.IsNullOrEmpty(bitrate))
            {
                double value;
                if(!double.TryParse(bitrate,NumberStyles.Float,CultureInfo.InvariantCulture,out value)||
                    double.IsNaN(value)||double.IsInfinity(value)||value<=0)
                {
                    ReportOperationFailure((ushort)DeviceOperation.SetAudioEncoder,
                        CanonicalError.InvalidParameter,"Audio bitrate must be a positive number, or blank to keep current.");
                    return;
                }
                arguments.Set("bitrate",JsonValue.From(value));
            }
            Execute((ushort)DeviceOperation.SetAudioEncoder,arguments.ToString());
        }

        /// <summary>
        /// The stream is chosen by 1-based row in "streams". An unknown row is rejected before
        /// anything is sent.
        /// </summary>
        public void SetSelectedStream(ushort index,ushort enabled)
        {
            string id=GetListField("streams",index,"id");
            if(id.Length==0)
            {
                ReportOperationFailure((ushort)DeviceOperation.SetStreamEnabled,
                    CanonicalError.InvalidParameter,"Select an existing stream first.");
                return;
            }
            Execute((ushort)DeviceOperation.SetStreamEnabled,
                JsonValue.Object().Set("stream_id",JsonValue.From(id))
                    .Set("stream_enable",JsonValue.From(enabled!=0)).ToString());
        }

        public void SetSelectedResolution(string outputInterface,ushort index)
        {
            // Takes the row's id, or its name when the id is blank. Only when both are blank is
            // the row rejected.
            string value=GetListField("resolutionChoices",index,"id");
            if(value.Length==0)value=GetListField("resolutionChoices",index,"name");
            if(value.Length==0)
            {
                ReportOperationFailure((ushort)DeviceOperation.SetOutputResolution,
                    CanonicalError.InvalidParameter,"Select an existing resolution first.");
                return;
            }
            SetResolution(outputInterface,value);
        }

        /// <summary>
        /// N5N6 sessions send "quality" through the HB or HX identity operation. Every other case,
        /// including no session, sends "target_bitrate" through the encoder operation. Execute then
        /// reports Offline when no session exists.
        /// </summary>
        public void SetNdiQuality(ushort hx,string value)
        {
            bool n5n6 = _bridge.Session != null && _bridge.Session.State.Adapter == AdapterFamily.N5N6;
            ushort operation = n5n6
                ? (hx!=0?(ushort)DeviceOperation.SetHxIdentity:(ushort)DeviceOperation.SetHbIdentity)
                : (hx!=0?(ushort)DeviceOperation.SetHxEncoder:(ushort)DeviceOperation.SetHbEncoder);
            // The value must be a finite integer, as SetScalarControl checks it in numeric mode.
            SetScalarControl(operation, n5n6 ? "quality" : "target_bitrate", value, false, false);
        }

        public void SetN60VideoField(ushort hx,string field,string value)
        {
            ushort operation = hx != 0 ? (ushort)DeviceOperation.SetHxEncoder : (ushort)DeviceOperation.SetHbEncoder;
            if (!ControlFamily(AdapterFamily.N50N60, operation)) return;
            // color_depth and yuv are accepted for HB and HX. mode_version and hx_version are
            // accepted only when hx is nonzero; for example, hx 0 with "mode_version" is rejected.
            // Only yuv is sent as text; the rest are sent as integers.
            bool text = field == "color_depth" || field == "yuv";
            if (!text && (hx == 0 || (field != "mode_version" && field != "hx_version")))
            { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Unsupported video setting."); return; }
            SetScalarControl(operation, field, value, field=="yuv", false);
        }

        public void SetNetField(string field,string value)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetNetEncoder)) return;
            switch(field)
            {
            // Allowed Net fields. control_rate is sent as text and every other field as an
            // integer.
            case "mode": case "control_rate": case "target_bitrate": case "framerate_mode": case "target_bitrate_custom":
            case "max_bitrate": case "gop_length": case "framerate_custom":
                SetScalarControl((ushort)DeviceOperation.SetNetEncoder,field,value,field=="control_rate",false); break;
            default: ReportOperationFailure((ushort)DeviceOperation.SetNetEncoder,CanonicalError.InvalidParameter,"Unsupported Net setting."); break;
            }
        }

        public void SetN60OutputField(string field,string value)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetOutputAudio)) return;
            // Only these five output fields are accepted, and each is sent as an integer.
            if (field != "output_framerate" && field != "hdmi_channels" && field != "hdcp" &&
                field != "out_colorspace" && field != "output_bitdepth_mode")
            { ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio, CanonicalError.InvalidParameter, "Unsupported N60 output setting."); return; }
            SetScalarControl((ushort)DeviceOperation.SetOutputAudio,field,value,false,false);
        }

        public void SetHdmiMapping(ushort channel1,ushort channel2,ushort channel3,ushort channel4,ushort channel5,ushort channel6,ushort channel7,ushort channel8)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetOutputAudio)) return;
            // Builds an eight-entry mapping where output channel n (1 to 8) takes the nth argument
            // as its source channel.
            ushort[] values = { channel1, channel2, channel3, channel4, channel5, channel6, channel7, channel8 }; JsonValue mapping = JsonValue.Array();
            for (int index = 0; index < values.Length; index++) mapping.ArrayValue.Add(JsonValue.Object().Set("output_channel", JsonValue.From(index+1)).Set("source_channel", JsonValue.From(values[index])));
            Execute((ushort)DeviceOperation.SetOutputAudio, JsonValue.Object().Set("hdmi_channels_mapping", mapping).ToString());
        }

        public void SetLineMapping(ushort left,ushort right)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetOutputAudio)) return;
            // ControlFamily has already confirmed a session, so State is read directly.
            JsonValue cached=_bridge.Session.State.Qsys.Get("outputAudio").Get("line_out_channels_mapping");
            // Needs a cached mapping of exactly eight entries, so the six channels not set here
            // can be sent back unchanged.
            if(cached.Kind!=JsonKind.Array || cached.ArrayValue.Count!=8)
            {
                ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio, CanonicalError.InvalidParameter, "Refresh output audio before changing Line Out mapping.");
                return;
            }
            // Edits a value parsed from the cached text instead of the cached node. Only the first
            // two entries, left and right, are changed.
            JsonValue mapping=JsonValue.Parse(cached.ToString());
            mapping.ArrayValue[0].Set("source_channel", JsonValue.From(left));
            mapping.ArrayValue[1].Set("source_channel", JsonValue.From(right));
            Execute((ushort)DeviceOperation.SetOutputAudio, JsonValue.Object().Set("line_out_channels_mapping", mapping).ToString());
        }

        public void SetN6AudioField(string field,string value)
        {
            if (!ControlFamily(AdapterFamily.N5N6, (ushort)DeviceOperation.SetOutputAudio)) return;
            if (field != "enable" && field != "mute" && field != "samplerate" && field != "channels" && field != "gain")
            { ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio, CanonicalError.InvalidParameter, "Unsupported N6 audio setting."); return; }
            // enable and mute go through the boolean check (0, 1, true or false). samplerate,
            // channels and gain must be integers.
            SetScalarControl((ushort)DeviceOperation.SetOutputAudio,field,value,false,field=="enable"||field=="mute");
        }

        public void SetU4Audio(string outputInterface,ushort enabled)
        {
            // Restricted to the U4 family. The interface id is sent as given, with any nonzero
            // value enabling audio.
            if (!ControlFamily(AdapterFamily.U4, (ushort)DeviceOperation.SetOutputAudio)) return;
            Execute((ushort)DeviceOperation.SetOutputAudio,JsonValue.Object().Set("id",JsonValue.From(outputInterface)).Set("audio_enable",JsonValue.From(enabled!=0)).ToString());
        }

        public void SetN6VideoEnabled(ushort enabled)
        {
            if (!ControlFamily(AdapterFamily.N5N6, (ushort)DeviceOperation.SetOutputInterface)) return;
            // Always targets output_id 1 with type "video".
            Execute((ushort)DeviceOperation.SetOutputInterface,JsonValue.Object().Set("output_id",JsonValue.From(1)).Set("type",JsonValue.From("video")).Set("enable",JsonValue.From(enabled!=0)).ToString());
        }

        /// <summary>
        /// There is no family check, only the integer rule, so "-6" is sent and "-6.5" is rejected.
        /// </summary>
        public void SetExactOutputGain(string value)
        { SetScalarControl((ushort)DeviceOperation.HdmiAudioGain, "gain", value, false, false); }
        /// <summary>
        /// Reports Offline when there is no session, or Unsupported when the adapter family
        /// differs, and returns whether the caller may go on.
        /// </summary>
        bool ControlFamily(AdapterFamily family, ushort operation)
        {
            if (_bridge.Session == null) { ReportOperationFailure(operation, CanonicalError.Offline, "Attach a device session first."); return false; }
            if (_bridge.Session.State.Adapter != family) { ReportOperationFailure(operation, CanonicalError.Unsupported, "This setting is not available for the selected device family."); return false; }
            return true;
        }
        /// <summary>
        /// Sends one field in one of three modes. Text must be non-empty. Boolean accepts exactly
        /// "0", "1", "true" or "false", case-sensitive. Otherwise the text must parse, with the
        /// invariant culture, as a finite integral number: "12", "12.0" and "1e3" are sent as 12,
        /// 12 and 1000, while "12.5" and "abc" are rejected.
        /// </summary>
        void SetScalarControl(ushort operation,string field,string value,bool text,bool boolean)
        {
            JsonValue v;
            if (text)
            { if (string.IsNullOrEmpty(value)) { ReportOperationFailure(operation,CanonicalError.InvalidParameter,"Choose a value before applying."); return; } v = JsonValue.From(value); }
            else if (boolean)
            { if (value != "0" && value != "1" && value != "true" && value != "false") { ReportOperationFailure(operation,CanonicalError.InvalidParameter,"Boolean setting must be 0 or 1."); return; } v = JsonValue.From(value == "1" || value == "true"); }
            else
            { double number; if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsNaN(number) || double.IsInfinity(number) || Math.Truncate(number) != number) { ReportOperationFailure(operation,CanonicalError.InvalidParameter,"Setting must be a finite integer."); return; } v = JsonValue.From(number); }
            Execute(operation,JsonValue.Object().Set(field,v).ToString());
        }

        public void SetRealtimeEnabled(ushort enabled)
        {
            // Passed through to the session. Without a session the call does nothing.
            if(_bridge.Session!=null)_bridge.Session.SetRealtimeEnabled(enabled);
        }

        /// <summary>
        /// The name is matched case-insensitively after lowercasing. Lookups go in order: realtime
        /// freshness and status keys; business measurements suppressed as inactive; input video
        /// fields without signal; live codecRuntime values; then prefix handlers (net, hb/hx,
        /// decode) or the fixed keys. Unknown names return an empty string. For example,
        /// "HBBitrateBps" becomes business "hb", field "bitratebps".
        /// </summary>
        public string GetFeedback(string name)
        {
            if(_bridge.Session==null||string.IsNullOrEmpty(name))return string.Empty;
            CanonicalState state=_bridge.Session.State;
            // A null Qsys section is replaced by an empty object, so every later read finds
            // missing fields instead of a null.
            JsonValue q=state.Qsys??JsonValue.Object();
            JsonValue input=q.Get("capture"),audio=q.Get("inputAudio"),runtime=q.Get("deviceRuntime");
            string key=name.ToLowerInvariant(),v=string.Empty;
            if(key=="realtimefresh")
                return _bridge.Session.RealtimeFresh?"1":"0";
            if(key=="realtimestatus")
                return Safe(_bridge.Session.RealtimeStatus);
            // Runs before the realtime lookup, so a suppressed hb, hx or net measurement stays
            // blank even when live telemetry has a value.
            if(SuppressBusinessMeasurement(q,key)) return string.Empty;
            // These three keys have live counterparts in RealtimeFeedback, so they are blanked
            // here when the cached capture reports no signal, before live values are consulted.
            if(key=="inputresolution"||key=="inputcolorformat"||key=="inputcolordepth")
            { string inputSignal=BooleanText(FirstNode(input,"video_signal","signal","input_signal"));
                if(inputSignal=="0")return string.Empty; }
            // Fresh realtime telemetry is preferred; the cached sections
            // are the fallback.
            string realtime=RealtimeFeedback(_bridge.Session.RealtimeFresh?q.Get("codecRuntime"):JsonValue.Null(),key);
            if(realtime.Length>0)return Safe(realtime);
            // The remainder after the prefix names the field: "netcodec" gives "codec",
            // "hxresolution" gives business "hx" and field "resolution", and "decodename" gives
            // "name".
            if(key.StartsWith("net",StringComparison.Ordinal))
                v=NetFeedback(q,key.Substring(3));
            else if(key.StartsWith("hb",StringComparison.Ordinal)||key.StartsWith("hx",StringComparison.Ordinal))
                v=BusinessFeedback(state,key.Substring(0,2),key.Substring(2));
            else if(key.StartsWith("decode",StringComparison.Ordinal))
                v=DecoderFeedback(q.Get("decoder"),key.Substring(6));
            else switch(key)
            {
                case "encodingmode": v=FirstTelemetry(q.Get("encodingMode"),"encode_mode","select"); break;
                case "inputsignal": v=BooleanText(FirstNode(input,"video_signal","signal","input_signal")); break;
                case "inputresolution":
                    v=SuppressWithoutSignal(input,Resolution(input,true)); break;
                case "inputframerate":
                    v=SuppressWithoutSignal(input,FirstTelemetry(input,"real_fr","src_frame_rate","frame_rate","framerate")); break;
                case "inputsource": v=FirstTelemetry(input,"source","video_source"); break;
                case "inputcolorformat":
                    v=SuppressWithoutSignal(input,FirstTelemetry(input,"color_format","color_sampling")); break;
                case "inputcolordepth":
                    v=SuppressWithoutSignal(input,FirstTelemetry(input,"color_depth")); break;
                case "inputcolorspace":
                    v=SuppressWithoutSignal(input,FirstTelemetry(input,"color_space")); break;
                case "inputaspectratio":
                    v=SuppressWithoutSignal(input,FirstTelemetry(input,"aspect_ratio")); break;
                case "inputscan":
                    v=SuppressWithoutSignal(input,FlagLabel(input.Get("interlaced"),"Interlaced","Progressive")); break;
                case "inputhdr":
                    v=SuppressWithoutSignal(input,FlagLabel(input.Get("hdr_status"),"HDR","SDR")); break;
                case "inputaudiosource": v=FirstTelemetry(audio,"source","signal"); break;
                case "inputaudiosamplerate":
                    v=FirstTelemetry(audio,"samplerate","audio_sampling"); if(v.Length==0) v=FirstTelemetry(input,"audio_sampling","sample_rate"); break;
                case "inputaudiochannels":
                    v=FirstTelemetry(audio,"channels","audio_channels"); if(v.Length==0) v=FirstTelemetry(input,"audio_channels"); break;
                case "inputaudiogain": v=FirstTelemetry(audio,"volume","gain"); break;
                // The candidates are tried in order and the first scalar wins. Dotted paths walk
                // nested objects, so "cpu.percent" reads {"cpu":{"percent":...}}.
                case "cpupercent": v=FirstTelemetry(runtime,"cpu.percent","cpu.precent","cpu.usage","cpu_payload","cpu_usage","cpu"); break;
                case "memorypercent":
                    v=FirstTelemetry(runtime,"mem.percent","mem.precent","memory.percent","memory.precent","memory.usage","memory_usage","memory_percent","mem_percent");
                    double used,total;
                    // Without a direct percentage, usage is worked out from mem_used and
                    // mem_total. For example, 2048 of 8192 gives "25". A total of 0 gives nothing.
                    if(v.Length==0&&TelemetryNumber(runtime.Get("mem_used"),out used)&&TelemetryNumber(runtime.Get("mem_total"),out total)&&total>0) v=(used/total*100).ToString("G15",CultureInfo.InvariantCulture);
                    break;
                case "temperature": v=FirstTelemetry(runtime,"cpu_temperature","cpuTemperature","cpu_temp","system_temperature","systemTemperature","temperature.value","temperature"); break;
                // Each candidate is a dotted path, so "uptime.uptime" reads an "uptime" field
                // nested inside "uptime".
                case "uptimeseconds": v=FirstTelemetry(runtime,"uptime.uptime","persisTime.uptime","persisTime","persis","uptime","uptime_seconds"); break;
                // Read from the window that QsysProjection.Window picks out of the decoder
                // section.
                case "outputgain": v=FirstTelemetry(QsysProjection.Window(q.Get("decoder")),"output_audio_gain","gain"); break;
            }
            // Every result is capped at 255 characters.
            return Safe(v);
        }
        /// <summary>
        /// Returns true when an hb, hx or net value should be blanked. For resolution, only a
        /// capture reporting no signal blanks it. For bitratebps, connections and audiobitratebps,
        /// the value is also blanked when the encoding mode excludes this business, or when the
        /// encoder or streams are not running.
        /// </summary>
        static bool SuppressBusinessMeasurement(JsonValue q,string key)
        {
            string business=key.StartsWith("hb",StringComparison.Ordinal)?"hb":key.StartsWith("hx",StringComparison.Ordinal)?"hx":key.StartsWith("net",StringComparison.Ordinal)?"net":string.Empty;
            if(business.Length==0)return false;
            string field=key.Substring(business.Length);
            bool measurement=field=="bitratebps"||field=="connections"||field=="audiobitratebps";
            if(!measurement&&field!="resolution")return false;
            if(BooleanText(FirstNode(q.Get("capture"),"video_signal","signal","input_signal"))=="0")return true;
            if(!measurement)return false;
            string mode=FirstTelemetry(q.Get("encodingMode"),"encode_mode","select");
            // An empty mode skips both mode checks. Net needs "net" in the mode text.
            if(business=="net"&&mode.Length>0&&mode.IndexOf("net",StringComparison.Ordinal)<0)return true;
            // hb matches a mode containing "hb" or equal to "0" or "2". hx matches "hx", "1" or
            // "2". For example, mode "1" blanks "hbconnections".
            if(business!="net"&&mode.Length>0&&!(business=="hb"?mode.IndexOf("hb",StringComparison.Ordinal)>=0||mode=="0"||mode=="2":mode.IndexOf("hx",StringComparison.Ordinal)>=0||mode=="1"||mode=="2"))return true;
            JsonValue encoder=q.Get(business=="net"?"net":business+"Encoder");
            // When a streams array exists, Net is decided by the streams alone: it is kept only if
            // some stream is enabled and running.
            if(business=="net"&&q.Get("streams").Kind==JsonKind.Array)
            {
                foreach(JsonValue stream in q.Get("streams").ArrayValue)
                    if(BooleanText(stream.Get("enable"))=="1"&&Running(stream.Get("status")))return false;
                return true;
            }
            // An explicit false-like enable or started flag blanks the value. A missing flag does
            // not.
            if(BooleanText(encoder.Get("enable"))=="0"||BooleanText(encoder.Get("started"))=="0")return true;
            string status=FirstTelemetry(encoder,"status").ToLowerInvariant();
            return status=="stopped"||status=="disabled"||status=="stop"||status=="0"||status=="false";
        }
        static bool Running(JsonValue value)
        {
            // Lowercased, so "Running" and "CONNECTED" both count as running.
            string text=value.AsString(string.Empty).ToLowerInvariant();
            return BooleanText(value)=="1"||text=="running"||text=="start"||text=="started"||text=="connected";
        }
        /// <summary>
        /// Handles only codec and connections; any other Net field returns an empty string here.
        /// </summary>
        static string NetFeedback(JsonValue q,string field)
        {
            JsonValue encoder=q.Get("net");
            if(field=="codec")
            {
                string codec=FirstTelemetry(encoder,"video_codec","codec","codec_name");
                if(codec.Length>0)return codec;
                string mode=FirstTelemetry(encoder,"mode_version","mode");
                // mode_version or mode of "1" maps to "H.264" and "2" to "H.265". Other values
                // give an empty codec.
                return mode=="1"?"H.264":mode=="2"?"H.265":string.Empty;
            }
            if(field=="connections")
            {
                double total=0;bool found=false;
                foreach(JsonValue stream in q.Get("streams").ArrayValue)
                {
                    double value;
                    // Only enabled, running streams with a non-negative numeric count are summed.
                    // For example, counts 2 and 3 give "5". When no stream qualifies the result is
                    // empty, not "0".
                    if(BooleanText(stream.Get("enable"))=="1"&&Running(stream.Get("status"))&&TelemetryNumber(FirstNode(stream,"connections","connection_count"),out value)&&value>=0)
                    {
                        total+=value;found=true;
                    }
                }
                return found?total.ToString("G15",CultureInfo.InvariantCulture):string.Empty;
            }
            return string.Empty;
        }
        /// <summary>
        /// Reads the live codecRuntime object. Business keys use video_encode.&lt;business&gt; and,
        /// for audio, audio_encode.pcm for hb or audio_encode.aac for hx and net. The input keys
        /// read video_source or audio_source.
        /// </summary>
        static string RealtimeFeedback(JsonValue live,string key)
        {
            if(live.Kind!=JsonKind.Object)return string.Empty;
            // Business-specific nested values only; bare codec/format/
            // connections/bitratebps names are not looked up here.
            string business=key.StartsWith("hb",StringComparison.Ordinal)?"hb":key.StartsWith("hx",StringComparison.Ordinal)?"hx":key.StartsWith("net",StringComparison.Ordinal)?"net":string.Empty;
            if(business.Length>0)
            {
                string field=key.Substring(business.Length);
                JsonValue video=live.Get("video_encode").Get(business);
                JsonValue audio=live.Get("audio_encode").Get(business=="hb"?"pcm":"aac");
                switch(field)
                {
                    case "bitratebps": return FirstTelemetry(video,"bitrate_bps");
                    case "connections": return FirstTelemetry(video,"connection_num","connections","connection_count");
                    case "codec": return FirstTelemetry(video,"encode_type","codec","video_codec");
                    case "resolution": return FirstTelemetry(video,"resolution");
                    case "colorformat": return FirstTelemetry(video,"color_format");
                    case "colordepth": return FirstTelemetry(video,"color_depth");
                    case "audiobitratebps": return FirstTelemetry(audio,"bitrate_bps");
                    case "audiosamplerate": return FirstTelemetry(audio,"samplerate","sample_rate");
                    case "audiochannels": return FirstTelemetry(audio,"channels");
                    case "audiocodec":
                    if(audio.Kind!=JsonKind.Object)return string.Empty;
                    // The audio codec is inferred from which audio section exists: "PCM" for hb
                    // and "AAC" otherwise, or empty when the section is missing or not an object.
                    return business=="hb"?"PCM":"AAC";
                }
            }
            switch(key)
            {
                case "inputsource": return FirstTelemetry(live.Get("video_source"),"source");
                case "inputresolution": return FirstTelemetry(live.Get("video_source"),"resolution");
                case "inputcolorformat": return FirstTelemetry(live.Get("video_source"),"color_format");
                case "inputcolordepth": return FirstTelemetry(live.Get("video_source"),"color_depth");
                case "inputaudiosource": return FirstTelemetry(live.Get("audio_source"),"source");
                case "inputaudiosamplerate": return FirstTelemetry(live.Get("audio_source"),"samplerate","sample_rate");
                case "inputaudiochannels": return FirstTelemetry(live.Get("audio_source"),"channels");
            }
            return string.Empty;
        }
        public ushort GetListCount(string section)
        {
            // Zero unless the section resolves to an array. The count is clamped to 65535.
            JsonValue value=TelemetryList(section);
            return value.Kind!=JsonKind.Array?(ushort)0:Word(value.ArrayValue.Count);
        }
        /// <summary>
        /// The index is 1-based and the field may be a dotted path. Scalar values are redacted and
        /// capped at 255 characters. Arrays and objects are returned as redacted JSON, capped
        /// through SafeLong.
        /// </summary>
        public string GetListField(string section,ushort index,string field)
        {
            JsonValue list=TelemetryList(section);
            if(list.Kind!=JsonKind.Array||index==0||index>list.ArrayValue.Count)return string.Empty;
            JsonValue item=list.ArrayValue[index-1];
            JsonValue value=TelemetryNode(item,field);
            if(value.Kind!=JsonKind.Array&&value.Kind!=JsonKind.Object)
                return Safe(JsonRedactor.Redact(value).AsString(string.Empty));
            return SafeLong(JsonRedactor.Redact(value).ToString());
        }
        /// <summary>
        /// The section may itself be a dotted path. If it resolves to an array, that array is used;
        /// otherwise the first of items, list, audio_encodes, resolutions or outputs that holds an
        /// array. For example, "inputAudio" holding {"audio_encodes":[...]} yields that array.
        /// </summary>
        JsonValue TelemetryList(string section)
        {
            if(_bridge.Session==null||string.IsNullOrEmpty(section))return JsonValue.Null();
            JsonValue root=TelemetryNode(_bridge.Session.State.Qsys,section);
            if(root.Kind==JsonKind.Array)return root;
            foreach(string key in new[]{"items","list","audio_encodes","resolutions","outputs"})
                if(root.Get(key).Kind==JsonKind.Array)return root.Get(key);
            return JsonValue.Null();
        }
        // Business-specific telemetry reads only that business's own sections.
        static string BusinessFeedback(CanonicalState state,string business,string field)
        {
            // Reads three sections named after the business; for "hb" they are "hb", "hbEncoder"
            // and "hbStatus".
            JsonValue q=state.Qsys,config=q.Get(business),encoder=q.Get(business+"Encoder"),status=q.Get(business+"Status");
            if(field=="channel")return FirstTelemetry(config,"channel_name","name");
            if(field=="group")return FirstTelemetry(config,"group","device_group");
            if(field=="connection")return FirstTelemetry(config,"connection","ndi_connection");
            if(field=="targetbitrate")
            { string value=FirstTelemetry(encoder,"target_bitrate");
                // The encoder's target_bitrate comes first; the configured quality is the
                // fallback.
                return value.Length>0?value:FirstTelemetry(config,"quality"); }
            if(field=="codec")
            { string codec=FirstTelemetry(encoder,"video_codec","codec","codec_name");
                if(codec.Length==0)codec=FirstTelemetry(config,"codec");
                string mode=FirstTelemetry(encoder,"mode_version","mode");
                // Only hx infers its codec from mode_version or mode (1 gives H.264, 2 gives
                // H.265).
                if(codec.Length==0&&business=="hx")codec=mode=="1"?"H.264":mode=="2"?"H.265":string.Empty;
                return codec; }
            if(field=="bitratebps"||field=="connections")
            {
                string cachedMode=FirstTelemetry(q.Get("encodingMode"),"encode_mode","select");
                // Counts and bitrates are blank unless the cached encoding mode includes this
                // business, using the same hb and hx rules as SuppressBusinessMeasurement, and
                // capture does not report a missing signal.
                if(!(business=="hb"?cachedMode.IndexOf("hb",StringComparison.Ordinal)>=0||cachedMode=="0"||cachedMode=="2":cachedMode.IndexOf("hx",StringComparison.Ordinal)>=0||cachedMode=="1"||cachedMode=="2")||
                    BooleanText(FirstNode(q.Get("capture"),"video_signal","signal","input_signal"))=="0") return string.Empty;
                if(field=="connections")return FirstTelemetry(status,"connections","connection_count","connection_num");
                string bitrateBps=FirstTelemetry(status,"bitrate_bps");
                if(bitrateBps.Length>0)return bitrateBps;
                // A bitrate given in kbps is multiplied by 1000, so "4500" is returned as
                // "4500000".
                double kbps; return TelemetryNumber(FirstNode(status,"bitrate","real_bitrate"),out kbps)?(kbps*1000).ToString("G15",CultureInfo.InvariantCulture):string.Empty;
            }
            if(field.StartsWith("audio",StringComparison.Ordinal))
            {
                // Audio fields follow the config's bind_audio link to an encoder entry and fall
                // back to the status section.
                string binding=FirstTelemetry(config,"bind_audio");
                JsonValue audio=FindBoundAudio(q,binding);
                if(field=="audiocodec") { string codec=FirstTelemetry(audio,"codec","name"); return codec.Length>0?codec:FirstTelemetry(status,"audio_format"); }
                if(field=="audiosamplerate") { string value=FirstTelemetry(audio,"samplerate"); return value.Length>0?value:FirstTelemetry(status,"audio_sampling","sample_rate"); }
                if(field=="audiochannels") { string value=FirstTelemetry(audio,"channels"); return value.Length>0?value:FirstTelemetry(status,"audio_channels"); }
            }
            return string.Empty;
        }
        /// <summary>
        /// Searches "audioEncoders", then inputAudio.audio_encodes. An entry matches on an exact
        /// id, or on a codec or name compared without case. The first match wins, and an empty
        /// binding matches nothing.
        /// </summary>
        static JsonValue FindBoundAudio(JsonValue q,string binding)
        {
            if(string.IsNullOrEmpty(binding))return JsonValue.Null();
            foreach(JsonValue table in new[]{q.Get("audioEncoders"),q.Get("inputAudio").Get("audio_encodes")})
                foreach(JsonValue item in table.ArrayValue)
                    if(binding==item.Get("id").AsString(null)||string.Equals(binding,item.Get("codec").AsString(null),StringComparison.OrdinalIgnoreCase)||string.Equals(binding,item.Get("name").AsString(null),StringComparison.OrdinalIgnoreCase)) return item;
            return JsonValue.Null();
        }
        static string DecoderFeedback(JsonValue data,string field)
        {
            // Every field is read from the source node that QsysProjection.DecoderSource returns.
            JsonValue d=QsysProjection.DecoderSource(data);
            switch(field)
            {
                case "name": return FirstTelemetry(d,"stream_name","source_name","name","channel_name");
                case "ip": return FirstTelemetry(d,"stream_ip","ip","address");
                case "protocol": return FirstTelemetry(d,"protocol","ndi_connection","type");
                case "resolution": return Resolution(d,false);
                case "framerate": return FirstTelemetry(d,"frame_rate","framerate");
                case "bitratekbps": return FirstTelemetry(d,"video_bitrate","bitrate");
                case "audiosamplerate": return FirstTelemetry(d,"audio_sampling","sample_rate");
                case "audiochannels": return FirstTelemetry(d,"audio_channels");
                case "audiocodec": return FirstTelemetry(d,"audio_codec","audio_format","audio");
                case "colorformat": return FirstTelemetry(d,"color_sampling","color_format");
                case "colordepth": return FirstTelemetry(d,"color_depth");
                case "colorspace": return FirstTelemetry(d,"color_space","color_format");
                case "aspectratio": return FirstTelemetry(d,"aspect_ratio");
                case "online":
                    // An explicit "online" field wins, even when its text maps to an empty string.
                    // Otherwise status 2 gives "1", any other status gives "0", and no status
                    // gives an empty string.
                    if(d.Get("online").Kind!=JsonKind.Null)return BooleanText(d.Get("online"));
                    if(d.Get("status").Kind==JsonKind.Null)return string.Empty;
                    return d.Get("status").AsInt(-1)==2?"1":"0";
                case "warning": return FirstTelemetry(d,"warning","msg");
            }
            return string.Empty;
        }
        static string Resolution(JsonValue data,bool input)
        {
            // Input dimensions must come as a coherent pair; output resolution
            // may also be reported as separate width and height.
            if(!input)
            {
                string outputResolution=FirstTelemetry(data,"resolution","actual_resolution");
                if(outputResolution.Length>0) return outputResolution;
                string width=FirstTelemetry(data,"xRes"),height=FirstTelemetry(data,"yRes");
                return width.Length>0&&height.Length>0?width+"x"+height:string.Empty;
            }
            // Width and height may come from different candidates. For example, src_xRes 1920 with
            // yRes 1080 gives "1920x1080".
            string x=FirstTelemetry(data,"src_xRes","width","xRes");
            string y=FirstTelemetry(data,"src_yRes","height","yRes");
            return x.Length>0&&y.Length>0?x+"x"+y:FirstTelemetry(data,"input_resolution","src_resolution","resolution");
        }
        static string SuppressWithoutSignal(JsonValue input,string value)
        {
            // Blanks the value only when the signal explicitly reads as false. A missing or
            // unknown signal leaves it shown.
            return BooleanText(FirstNode(input,"video_signal","signal","input_signal"))=="0"?string.Empty:value;
        }
        static string FlagLabel(JsonValue value,string yes,string no)
        {
            // Three-way result: the yes label, the no label, or an empty string when the flag is
            // missing or not recognised.
            string b=BooleanText(value); return b=="1"?yes:b=="0"?no:string.Empty;
        }
        static string BooleanText(JsonValue value)
        {
            // Compared after lowercasing, so "Locked" gives "1" and "OFF" gives "0". Text such as
            // "yes" gives an empty string.
            string text=value.AsString(string.Empty).ToLowerInvariant();
            if(text=="true"||text=="1"||text=="locked"||text=="on")return "1";
            if(text=="false"||text=="0"||text=="none"||text=="off"||text=="unlocked")return "0";
            return string.Empty;
        }
        /// <summary>
        /// Only strings, numbers and booleans count. An object, array or null at one path moves on
        /// to the next candidate, so the order of candidates sets priority.
        /// </summary>
        static string FirstTelemetry(JsonValue node,params string[] fields)
        {
            foreach(string field in fields)
            {
                JsonValue value=TelemetryNode(node,field);
                if(value.Kind==JsonKind.String||value.Kind==JsonKind.Number||value.Kind==JsonKind.Boolean)
                    return value.AsString(string.Empty);
            }
            return string.Empty;
        }
        // Returns the first present nested node.
        static JsonValue FirstNode(JsonValue node,params string[] fields)
        {
            // Accepts any non-null kind, objects included, so callers such as BooleanText get the
            // raw node.
            foreach(string field in fields)
            { JsonValue value=TelemetryNode(node,field); if(value.Kind!=JsonKind.Null)return value; }
            return JsonValue.Null();
        }
        /// <summary>
        /// Brackets become dots, so "a[2].b" walks a, then index 2, then b. A number indexes only
        /// when the current node is an array, and an index out of range gives Null. Empty segments
        /// are skipped; a null node gives Null, and an empty path returns the node itself.
        /// </summary>
        static JsonValue TelemetryNode(JsonValue node,string path)
        {
            if(node==null)return JsonValue.Null();
            if(string.IsNullOrEmpty(path))return node;
            foreach(string raw in path.Replace("[",".").Replace("]","").Split('.'))
            {
                if(raw.Length==0)continue;
                int index;
                if(node.Kind==JsonKind.Array&&int.TryParse(raw,out index))
                    node=index>=0&&index<node.ArrayValue.Count?node.ArrayValue[index]:JsonValue.Null();
                else node=node.Get(raw);
            }
            return node;
        }
        static bool TelemetryNumber(JsonValue value,out double number)
        {
            // Parsed with the invariant culture, so "4,5" fails. NaN and infinity are rejected.
            return double.TryParse(value.AsString(string.Empty),
                NumberStyles.Float,CultureInfo.InvariantCulture,out number)&&
                !double.IsNaN(number)&&!double.IsInfinity(number);
        }

        // --------------------------------------------------- Cube R1 recorder
        public TorsarenCubeRecordHandler CubeRecordCallback { get; set; }
        /// <summary>
        /// The recorder callbacks are published by PublishRecorder, which also refreshes _cubeRows.
        /// </summary>
        public TorsarenCubeChannelHandler CubeChannelCallback { get; set; }
        public TorsarenCubeSourcePageHandler CubeSourcePageCallback { get; set; }
        public TorsarenCubeSourceRowHandler CubeSourceRowCallback { get; set; }
        public TorsarenCubeStorageHandler CubeStorageCallback { get; set; }
        /// <summary>
        /// Page 0 becomes 1. The publish step lowers the page to the real count and reloads the ten
        /// cached rows.
        /// </summary>
        public void CubeSetPage(ushort page){_cubePage=page<1?(ushort)1:page;if(_bridge.Session!=null)PublishRecorder(_bridge.Session.State);}
        /// <summary>
        /// Any nonzero value steps forward and 0 steps back, staying between 1 and 65535.
        /// </summary>
        public void CubeStepPage(ushort next){CubeSetPage(next!=0?(ushort)Math.Min(ushort.MaxValue,_cubePage+1):(ushort)Math.Max(1,_cubePage-1));}
        /// <summary>
        /// Uses the SetLayout code that multiview layouts also use, but sends only a window count.
        /// </summary>
        public void CubeSetLayout(ushort count){Execute((ushort)DeviceOperation.SetLayout,JsonValue.Object().Set("count",JsonValue.From(count)).ToString());}
        /// <summary>
        /// Queues two separate operations, record status then storage. Each one reports its own
        /// completion.
        /// </summary>
        public void CubeRefreshRecord(){Execute((ushort)DeviceOperation.RecordStatus,"{}");Execute((ushort)DeviceOperation.GetStorage,"{}");}
        public void CubeRecordAll(ushort start){Execute((ushort)(start!=0?DeviceOperation.StartAll:DeviceOperation.StopAll),"{}");}
        /// <summary>
        /// Channels 1 to 9 are sent as positions 0 to 8 by CubeChannelCommand.
        /// </summary>
        public void CubeRecordChannel(ushort channel,ushort start){CubeChannelCommand(start!=0?DeviceOperation.StartRecordChannel:DeviceOperation.StopRecordChannel,channel,JsonValue.Object());}
        public void CubeClearChannel(ushort channel){CubeChannelCommand(DeviceOperation.ClearWindow,channel,JsonValue.Object());}
        public void CubeRenameChannel(ushort channel,string name){CubeChannelCommand(DeviceOperation.RenameRecordChannel,channel,JsonValue.Object().Set("name",JsonValue.From(name)));}
        public void CubeSelectSource(ushort channel,ushort slot)
        {
            // Only a row loaded on the current page can be sent. Slots outside 1 to 10, or empty
            // slots, are rejected.
            if(slot<1||slot>10||_cubeRows[slot-1]==null){ReportOperationFailure((ushort)DeviceOperation.SelectSource,CanonicalError.InvalidParameter,"Choose a loaded source row (1-10).");return;}
            // Sends a value parsed from the cached row's text, with "position" added to it.
            CubeChannelCommand(DeviceOperation.SelectSource,channel,JsonValue.Parse(_cubeRows[slot-1].ToString()));
        }
        /// <summary>
        /// Sends only if the cached row still shows the same name, ip and disc_name the panel
        /// displayed. A page change or republish that alters the row makes it report that the row
        /// changed.
        /// </summary>
        public void CubeSelectSourceChecked(ushort channel,ushort slot,string name,string address,string group)
        {
            JsonValue row=slot>=1&&slot<=10?_cubeRows[slot-1]:null;
            if(row==null||row.Get("name").AsString("")!=name||row.Get("ip").AsString("")!=address||row.Get("disc_name").AsString("")!=group)
            { ReportOperationFailure((ushort)DeviceOperation.SelectSource,CanonicalError.InvalidParameter,"Source row changed; refresh and choose again."); return; }
            CubeChannelCommand(DeviceOperation.SelectSource,channel,JsonValue.Parse(row.ToString()));
        }
        void CubeChannelCommand(DeviceOperation op,ushort channel,JsonValue args)
        { if(channel<1||channel>9){ReportOperationFailure((ushort)op,CanonicalError.InvalidParameter,"Choose channel 1-9.");return;}Execute((ushort)op,args.Set("position",JsonValue.From(channel-1)).ToString()); }
        void PublishRecorder(CanonicalState s)
        {
            // Needs an Online connection and RecorderChannels. When not ready, every flag is 0,
            // the rows are cleared and storage is published as "{}".
            bool ready=s.Connection==ConnectionPhase.Online&&s.Capabilities.Supports("RecorderChannels");
            RecorderState r=s.Recorder;
            bool status=ready&&r.StatusValid,channels=ready&&r.ChannelsValid;
            // The mode is published as 65535 when not ready or when the recorder reports a
            // negative mode.
            if(CubeRecordCallback!=null)CubeRecordCallback(Flag(status),Flag(status&&s.Record.Recording),Flag(status&&r.Saving),Flag(channels),channels?Word(r.ChannelCount):(ushort)0,ready&&r.Mode>=0?Word(r.Mode):ushort.MaxValue);
            if(CubeChannelCallback!=null)for(int index=0;index<9;index++)
            { JsonValue c=channels?CubeR1Adapter.Channel(r.Channels,index):JsonValue.Null();
                CubeChannelCallback((ushort)(index+1),Flag(c.Kind!=JsonKind.Null),Flag(CubeR1Adapter.Bit(c.Get("isRecording"))),
                    Safe(c.Get("name").AsString("")),Safe(c.Get("stream_id").AsString("")),Safe(c.Get("ip").AsString("")),Safe(c.Get("recordingDuration").AsString(""))); }
            // Ten rows per page with at least one page. For example, 23 sources make 3 pages.
            int count=ready?r.Sources.ArrayValue.Count:0,pages=Math.Max(1,(count+9)/10);
            _cubePage=(ushort)Math.Min(_cubePage,pages);
            if(CubeSourcePageCallback!=null)CubeSourcePageCallback(_cubePage,Word(pages),Word(count));
            for(int index=0;index<10;index++)
            { int sourceIndex=((_cubePage-1)*10)+index; JsonValue row=sourceIndex<count?r.Sources.ArrayValue[sourceIndex]:null;_cubeRows[index]=row;
                if(CubeSourceRowCallback!=null)CubeSourceRowCallback((ushort)(index+1),Flag(row!=null),row==null?"":Safe(row.Get("name").AsString("")),row==null?"":Safe(row.Get("ip").AsString("")),row==null?"":Safe(row.Get("disc_name").AsString(""))); }
            // Publishes the disk count, the chosen storage and the full storage JSON (capped
            // through SafeLong), but only when storage is valid.
            if(CubeStorageCallback!=null)CubeStorageCallback(Flag(ready&&r.StorageValid),ready&&r.StorageValid?Word(r.Storage.Get("disk").ArrayValue.Count):(ushort)0,ready&&r.StorageValid?Safe(r.Storage.Get("choose").AsString("")):"",ready&&r.StorageValid?SafeLong(r.Storage.ToString()):"{}");
        }

        /// <summary>
        /// Null becomes an empty string, and text longer than 255 characters keeps only its first
        /// 255.
        /// </summary>
        static string Safe(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= 255 ? value : value.Substring(0, 255);
        }

        /// <summary>
        /// Text over 8192 characters is replaced by a fixed JSON object, not cut, so the result
        /// still parses as JSON when the input did.
        /// </summary>
        static string SafeLong(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= 8192 ? value :
                "{\"truncated\":true,\"message\":\"Use paged source signals or the validation console for full data.\"}";
        }
        /// <summary>
        /// true gives 1 and false gives 0.
        /// </summary>
        static ushort Flag(bool value) { return value ? (ushort)1 : (ushort)0; }
        /// <summary>
        /// Clamps and truncates: -3 gives 0, 12.9 gives 12, and 70000 gives 65535.
        /// </summary>
        static ushort Word(double value) { return value <= 0 ? (ushort)0 : value >= ushort.MaxValue ? ushort.MaxValue : (ushort)value; }
        void Unsubscribe()
        {
            // Removing the handler before clearing the field stops an old session from calling
            // OnStateChanged after a re-attach.
            if (_subscribedSession != null) _subscribedSession.StateChanged -= OnStateChanged;
            _subscribedSession = null;
        }

        public void Dispose()
        {
            // The handler is removed first, then the bridge is disposed.
            Unsubscribe();
            _bridge.Dispose();
        }
    }
}
