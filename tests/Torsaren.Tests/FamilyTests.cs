/*
 * Drives one bridge per device model (U4, D350, CubeR1, N60) against a DeviceStandIn through Rig.
 * Each callback is captured as one comma-joined string, so a single Assert.Equal checks every
 * field at once. Callbacks are registered before Online so the state published during connect is
 * recorded. Bridge methods run through Rig.Op, which returns the operation result as
 * operation,success,error. State the device pushes afterwards arrives on its own, so follow-up
 * checks poll with Rig.Wait instead of asserting at once.
 */
using Xunit;

namespace Torsaren.Tests;

public class FamilyTests
{
    [Fact]
    public void PresetsPageRecallAndWrapOnTheDock()
    {
        using var rig = new Rig("U4");
        var b = rig.Bridge;
        string page = "", pending = "";
        // Slot arrays are indexed directly by the callback's slot number, so index 0 stays unused
        // and the size leaves room for the highest slot.
        var quick = new string[11];
        var pins = new string[101];
        // The page string is p,pages,count,id,valid,name, so "1,10,12,2,1,Lecture" below is page 1
        // with preset 2 current and valid.
        b.PresetPageCallback = (p, pages, count, id, valid, name) => page = $"{p},{pages},{count},{id},{valid},{name}";
        b.QuickPresetCallback = (slot, id, name, loaded, current) => quick[slot] = $"{id},{name},{loaded},{current}";
        b.PresetPinCallback = (slot, id, name, loaded, current) => pins[slot] = $"{id},{name},{loaded}";
        // pending appends every call as id:active; rather than keeping only the last, so the order
        // of notifications can be checked.
        b.PresetPendingCallback = (id, active) => pending += $"{id}:{active};";
        rig.Online();
        // Connection reads phase,authenticated,adapter,error; the U4 connects through the U4
        // adapter with no error.
        Assert.Equal("2,1,U4,0", rig.Connection);
        Assert.Equal("1,10,12,2,1,Lecture", page);
        Assert.Equal("4,,0,0", quick[4]);
        Assert.Equal("15,Night,1", pins[15]);
        Assert.Equal((ushort)12, b.PresetCount());
        Assert.Equal("5", b.PresetIdAt(4));
        Assert.Equal("Split", b.PresetNameAt(4));
        // Quick slot 4 is empty (blank id, loaded 0 above), so recalling it fails as operation 19
        // with success 0 and error 1.
        Assert.Equal("19,0,1", rig.Op(() => b.RecallQuickPreset(4)));
        // Cleared so the next assertion sees only the notifications caused by recalling slot 3.
        pending = "";
        Assert.Equal("19,1,0", rig.Op(() => b.RecallQuickPreset(3)));
        // Recalling slot 3 first marks preset 3 pending, then sends a 0:0 entry that clears it, in
        // that order.
        Assert.Equal("3:1;0:0;", pending);
        // The page callback comes after the operation result, so it is polled until preset 3 shows
        // as current.
        Rig.Wait(() => page.StartsWith("1,10,12,3,1,"));
        Assert.Equal("19,1,0", rig.Op(() => b.RecallPresetPin(15)));
        Rig.Wait(() => page.StartsWith("1,10,12,15,1,"));
        // From preset 15, NextPreset wraps round to preset 1, and PreviousPreset from 1 wraps back
        // to 15.
        Assert.Equal("19,1,0", rig.Op(b.NextPreset));
        Rig.Wait(() => page.StartsWith("1,10,12,1,1,"));
        Assert.Equal("19,1,0", rig.Op(b.PreviousPreset));
        Rig.Wait(() => page.StartsWith("1,10,12,15,1,"));
        // The quick-slot callback fires inside NextPresetPage, so no wait is needed; slot 5 on the
        // new page holds preset 15, loaded and current.
        b.NextPresetPage();
        Assert.Equal("15,Night,1,1", quick[5]);
    }

    [Fact]
    public void DockOutputsResolutionsGainAndFourK()
    {
        using var rig = new Rig("U4");
        var b = rig.Bridge;
        var outputs = new string[4];
        var resolutions = new string[9];
        string status = "", presetStatus = "";
        // Actual resolution, rate and channels are left out of the string, so the expected values
        // do not depend on them.
        b.DockOutputCallback = (slot, id, present, connected, audio, configured, actual, color, codec, port, rate, channels) => outputs[slot] = $"{id},{present},{connected},{audio},{configured},{color},{codec},{port}";
        b.DockStatusCallback = (fourK, gain, uptime, temperature, anonymous) => status = $"{fourK},{gain},{uptime},{temperature},{anonymous}";
        b.DockResolutionCallback = (slot, resolution, allowed) => resolutions[slot] = $"{resolution},{allowed}";
        // Only slot 9 is kept; ToString turns whatever type text has into a plain string.
        b.DockPresetStatusCallback = (slot, text) => { if (slot == 9) presetStatus = text.ToString(); };
        rig.Online();
        Assert.Equal("USB,1,1,1,,,MJPEG,2", outputs[1]);
        Assert.Equal("HDMI,-10,5400,51,1", status);
        Assert.Equal("missing source", presetStatus);
        // SelectDockOutput fills the resolution slots at once. 2160p30 is allowed on output 2
        // while HDMI owns 4K. Once SetDockFourK("dp") runs, it becomes disallowed there and
        // allowed on output 3.
        b.SelectDockOutput(2);
        Assert.Equal("2160p30,1", resolutions[4]);
        // Applies to the selected output 2: resolution 1080p50, audio 1 and colour YUV444,
        // reported as operation 10.
        Assert.Equal("10,1,0", rig.Op(() => b.ApplyDockOutput("1080p50", 1, "YUV444")));
        Rig.Wait(() => outputs[2] == "HDMI,1,1,1,1080p50,YUV444,,0");
        // Slot 3 of output 2's resolution list is 720p60; the output then reports that resolution
        // with audio 0.
        Assert.Equal("10,1,0", rig.Op(() => b.ApplyDockResolutionSlot(3, 0, "")));
        Rig.Wait(() => outputs[2] == "HDMI,1,1,0,720p60,YUV444,,0");
        // A gain of 21 is refused with error 1 while -12 is accepted; status later shows -12, so
        // the refused value was never applied.
        Assert.Equal("50,0,1", rig.Op(() => b.SetDockGain("21")));
        Assert.Equal("50,1,0", rig.Op(() => b.SetDockGain("-12")));
        // The owner is passed in lower case and later reported as DP.
        Assert.Equal("52,1,0", rig.Op(() => b.SetDockFourK("dp")));
        Assert.Equal("82,1,0", rig.Op(() => b.SetU4Audio("USB", 0)));
        // Status and output callbacks arrive separately, so both are awaited in one condition.
        Rig.Wait(() => status == "DP,-12,5400,51,1" && outputs[1] == "USB,1,1,0,,,MJPEG,2");
        Assert.Equal("DP", b.FourKOwner());
        Assert.Equal("2160p30,0", resolutions[4]);
        b.SelectDockOutput(3);
        Assert.Equal("2160p30,1", resolutions[4]);
        // SelectDockOutput raises no operation callback of its own, so the first one taken is the
        // apply's. On output 1 that apply fails as operation 10 with error 3.
        Assert.Equal("10,0,3", rig.Op(() => { b.SelectDockOutput(1); b.ApplyDockResolutionSlot(1, 0, ""); }));
    }

    [Fact]
    public void MultiviewListsCanvasAndWindowChanges()
    {
        using var rig = new Rig("D350");
        var b = rig.Bridge;
        var pages = new string[4];
        // Indexed [kind, slot], with slots 1 to 10 for each list kind.
        var rows = new string[4, 11];
        string canvas = "", window = "";
        // The page string is page,count,total; kind 1 below starts on page 1 of 2 with 12 entries.
        b.ListPageCallback = (kind, page, count, total) => pages[kind] = $"{page},{count},{total}";
        b.ListRowCallback = (kind, slot, id, name, detail, loaded, state) => rows[kind, slot] = $"{id},{name},{detail},{loaded}";
        b.CanvasCallback = (output, layout, position, id, name, resolution, present, live) => canvas = $"{output},{layout},{position},{id},{present},{live}";
        b.WindowCallback = (slot, position, id, name, resolution, state) => { if (slot == 1) window = $"{position},{id},{state}"; };
        rig.Online();
        Assert.Equal("1,2,12", pages[1]);
        Assert.Equal("mv-101,Stage,Hall / ndi,1", rows[1, 1]);
        Assert.Equal("4,Quad,4,1", rows[3, 3]);
        // Two steps from page 1 of 2 end on page 2 instead of wrapping; two previous steps below
        // likewise stop at page 1.
        b.NextMultiviewPage(1);
        b.NextMultiviewPage(1);
        Assert.Equal("2,2,12", pages[1]);
        // Page 1 slot 1 is mv-101 and page 2 slot 2 is mv-112, which fits ten rows per page.
        Assert.Equal("mv-112,Lobby,Remote / ndi,1", rows[1, 2]);
        // Page 2 holds only entries 11 and 12, so slot 3 is empty and selecting it fails with
        // error 1.
        Assert.Equal("54,0,1", rig.Op(() => b.SelectMultiviewRow(1, 3)));
        // Selecting a loaded source row takes it to the canvas, reported as operation 54, the same
        // operation TakeSource reports.
        Assert.Equal("54,1,0", rig.Op(() => b.SelectMultiviewRow(1, 2)));
        Rig.Wait(() => canvas == "1,2,1,mv-112,1,1");
        b.PreviousMultiviewPage(1);
        b.PreviousMultiviewPage(1);
        Assert.Equal("1,2,12", pages[1]);
        // The canvas callback for output 2 is published before the operation result, so no wait is
        // needed; it shows mv-103 not live.
        Assert.Equal("53,1,0", rig.Op(() => b.SetCanvasTarget("2", 1)));
        Assert.Equal("2,1,1,mv-103,1,0", canvas);
        Assert.Equal("54,1,0", rig.Op(() => b.TakeSource("mv-105")));
        Rig.Wait(() => canvas == "2,1,1,mv-105,1,1" && window == "1,mv-105,2");
        Assert.Equal("55,1,0", rig.Op(() => b.TakePreview(2)));
        Rig.Wait(() => canvas == "2,1,1,mv-104,1,1");
        Assert.Equal("56,1,0", rig.Op(() => b.ApplyLayout(4)));
        Rig.Wait(() => canvas.StartsWith("2,4,"));
        // Clearing the window empties the id and the present and live flags but keeps layout 4 and
        // position 1.
        Assert.Equal("57,1,0", rig.Op(b.ClearCanvasWindow));
        Rig.Wait(() => canvas == "2,4,1,,0,0");
        // The added source appears as a third preview row.
        Assert.Equal("58,1,0", rig.Op(() => b.AddSourceToPreview("mv-107")));
        Rig.Wait(() => rows[2, 3] == "3,Doc cam,1920x1080,1");
        // Removing entry 1 moves the remaining rows up, so slot 1 then holds the entry that was
        // second.
        Assert.Equal("20,1,0", rig.Op(() => b.RemovePreviewEntry(1)));
        Rig.Wait(() => rows[2, 1].StartsWith("2,Audience"));
        // After the removal, preview row 2 is the mv-107 entry added above, and selecting it takes
        // that source as operation 55.
        Assert.Equal("55,1,0", rig.Op(() => b.SelectMultiviewRow(2, 2)));
        Rig.Wait(() => canvas == "2,4,1,mv-107,1,1");
    }

    [Fact]
    public void RecorderPagesChannelsAndRecording()
    {
        using var rig = new Rig("CubeR1");
        var b = rig.Bridge;
        var channels = new string[10];
        var sources = new string[11];
        string record = "", page = "", storage = "";
        // The record string is valid,recording,saving,channelsValid,count,mode; the start state is
        // nine channels, none recording, mode 4.
        b.CubeRecordCallback = (valid, recording, saving, channelsValid, count, mode) => record = $"{valid},{recording},{saving},{channelsValid},{count},{mode}";
        b.CubeChannelCallback = (channel, present, recording, name, source, address, duration) => channels[channel] = $"{present},{recording},{name},{source},{address}";
        b.CubeSourcePageCallback = (p, pages, count) => page = $"{p},{pages},{count}";
        b.CubeSourceRowCallback = (slot, loaded, name, address, group) => sources[slot] = $"{loaded},{name},{address},{group}";
        b.CubeStorageCallback = (valid, count, disk, json) => storage = $"{valid},{count},{disk}";
        rig.Online();
        Assert.Equal("1,0,0,1,9,4", record);
        Assert.Equal("1,0,CH9,,", channels[9]);
        Assert.Equal("1,2,12", page);
        Assert.Equal("1,2,disk1", storage);
        // Paging is synchronous; row 2 of page 2 is source 12.
        b.CubeStepPage(1);
        Assert.Equal("1,Cam 12,192.0.2.71,Studio", sources[2]);
        // Asking for page 5 of 2 ends on page 2, so the page number is clamped to the page count.
        b.CubeSetPage(5);
        Assert.Equal("2,2,12", page);
        // Row 1 of the current page 2 is Cam 11, and that source is assigned to channel 3.
        Assert.Equal("54,1,0", rig.Op(() => b.CubeSelectSource(3, 1)));
        Rig.Wait(() => channels[3] == "1,0,CH3,Cam 11,192.0.2.70");
        // The checked variant compares the expected name, address and group with the row. Row 1 is
        // Cam 11, not Cam 1, so it fails with error 1. Row 2's matching details succeed.
        Assert.Equal("54,0,1", rig.Op(() => b.CubeSelectSourceChecked(4, 1, "Cam 1", "192.0.2.70", "Studio")));
        Assert.Equal("54,1,0", rig.Op(() => b.CubeSelectSourceChecked(4, 2, "Cam 12", "192.0.2.71", "Studio")));
        Assert.Equal("65,1,0", rig.Op(() => b.CubeRenameChannel(4, "Podium")));
        Rig.Wait(() => channels[4] == "1,0,Podium,Cam 12,192.0.2.71");
        // Clearing keeps the default name CH3 but empties the source and address.
        Assert.Equal("57,1,0", rig.Op(() => b.CubeClearChannel(3)));
        Assert.Equal("63,1,0", rig.Op(() => b.CubeRecordChannel(2, 1)));
        Rig.Wait(() => channels[3] == "1,0,CH3,," && channels[2].StartsWith("1,1,") && record.StartsWith("1,1,"));
        // Only nine channels exist, so channel 10 is refused with error 1.
        Assert.Equal("63,0,1", rig.Op(() => b.CubeRecordChannel(10, 1)));
        Assert.Equal("62,1,0", rig.Op(() => b.CubeRecordAll(0)));
        // Layout 9 appears as the mode field of the record string once the device republishes.
        Assert.Equal("56,1,0", rig.Op(() => b.CubeSetLayout(9)));
        Rig.Wait(() => record == "1,0,0,1,9,9");
        Assert.Equal("59,1,0", rig.Op(b.CubeRefreshRecord));
    }

    [Fact]
    public void EncoderAndOutputSettingsOnTheN60()
    {
        // Online returns the rig, so it can be chained in the using declaration.
        using var rig = new Rig("N60").Online();
        var b = rig.Bridge;
        // The N60 connects through the N50N60 adapter.
        Assert.Equal("2,1,N50N60,0", rig.Connection);
        Assert.Equal("67,1,0", rig.Op(() => b.SetEncodingMode("hx_net")));
        Assert.Equal("68,1,0", rig.Op(() => b.SetDeviceName("n60-east")));
        Assert.Equal("71,1,0", rig.Op(() => b.SelectVideoInput("USB")));
        Assert.Equal("73,1,0", rig.Op(() => b.SetAudioInput("LineIn", 46)));
        Assert.Equal("72,1,0", rig.Op(() => b.SetSelectedResolution("HDMI", 2)));
        Assert.Equal("50,1,0", rig.Op(() => b.SetOutputGain(34)));
        Assert.Equal("76,1,0", rig.Op(() => b.SetNdiIdentity(0, "N60 East", "studio", "udp")));
        Assert.Equal("77,1,0", rig.Op(() => b.SetNdiQuality(1, "12000")));
        Assert.Equal("79,1,0", rig.Op(() => b.SetSelectedAudioEncoder(1, 40, "192")));
        Assert.Equal("80,1,0", rig.Op(() => b.SetSelectedStream(2, 1)));
        Assert.Equal("77,1,0", rig.Op(() => b.SetN60VideoField(1, "hx_version", "2")));
        // The same setter reports operation 77 for index 1 but 78 for index 0, and mode_version on
        // index 0 is refused with error 1.
        Assert.Equal("78,0,1", rig.Op(() => b.SetN60VideoField(0, "mode_version", "1")));
        Assert.Equal("81,1,0", rig.Op(() => b.SetNetField("target_bitrate", "9000")));
        Assert.Equal("82,1,0", rig.Op(() => b.SetN60OutputField("hdcp", "0")));
        Assert.Equal("82,1,0", rig.Op(() => b.SetHdmiMapping(2, 1, 3, 4, 5, 6, 7, 8)));
        Assert.Equal("82,1,0", rig.Op(() => b.SetLineMapping(2, 1)));
        // The N6 audio setter is refused on the N60 with error 3.
        Assert.Equal("82,0,3", rig.Op(() => b.SetN6AudioField("mute", "1")));
        // Setters return before the cached metrics update, so the last field written is polled
        // before the others are read.
        Rig.Wait(() => b.GetMetric("outputAudio", "line_out_channels_mapping.0.source_channel") == "2");
        Assert.Equal("hx_net", b.GetFeedback("EncodingMode"));
        // DeviceInfo starts model,host, so the name set above shows up as the host.
        Assert.StartsWith("N60,n60-east,", rig.DeviceInfo);
        Assert.Equal("USB", b.GetFeedback("InputSource"));
        Assert.Equal("6", b.GetFeedback("InputAudioGain"));
        Assert.Equal("2160p30", b.GetMetric("outputs", "0.resolution"));
        Assert.Equal("N60 East", b.GetFeedback("hbChannel"));
        Assert.Equal("12000", b.GetFeedback("hxTargetBitrate"));
        Assert.Equal("H.264", b.GetFeedback("hxCodec"));
        Assert.Equal("192", b.GetListField("audioEncoders", 1, "bitrate"));
        Assert.Equal("true", b.GetListField("streams", 2, "enable"));
        // Two streams are listed and index 2 is read above, so list indices start at 1.
        Assert.Equal((ushort)2, b.GetListCount("streams"));
        Assert.Equal("2", b.GetMetric("hxEncoder", "hx_version"));
        Assert.Equal("9000", b.GetMetric("net", "target_bitrate"));
        Assert.Equal("H.265", b.GetFeedback("netCodec"));
        Assert.Equal("0", b.GetMetric("outputAudio", "hdcp"));
        Assert.Equal("1", b.GetMetric("outputAudio", "hdmi_channels_mapping.1.source_channel"));
        Assert.Equal("1280x720", b.GetFeedback("decodeResolution"));
        Assert.Equal("-6", b.GetFeedback("OutputGain"));
        // The exact setter takes the gain as text, and OutputGain reads back the same -3.
        Assert.Equal("50,1,0", rig.Op(() => b.SetExactOutputGain("-3")));
        Rig.Wait(() => b.GetFeedback("OutputGain") == "-3");
    }
}
