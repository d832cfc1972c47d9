/*
 * Runs the N6 model through Rig. The first test runs labelled operations, checks which results
 * were confirmed by reading back, then switches to encode mode for the encoding operations. The
 * second checks how one connect fans state out to the typed callbacks and to the string readers,
 * then turns on realtime updates. Results are taken through Rig.Op, and values the device
 * republishes later are polled with Rig.Wait.
 */
using Torsaren.Crestron.Core;
using Xunit;

namespace Torsaren.Tests;

public class N6Tests
{
    [Fact]
    public void LabelledOperationsSucceedAndAreVerifiedByReadBack()
    {
        using var rig = new Rig("N6").Online();
        var b = rig.Bridge;
        // N6SourceField takes an index from 1 up to N6SourceCount; index 3 is the last of three.
        Assert.Equal(3, b.N6SourceCount());
        Assert.Equal("st-201", b.N6SourceField(3, "id"));
        Assert.Equal("10,1,0", rig.Op(() => b.N6Source("st-201")));
        // st-103 is refused just like an unknown id, so only ids the source list accepts succeed.
        Assert.Equal("10,0,1", rig.Op(() => b.N6Source("st-999")));
        Assert.Equal("10,0,1", rig.Op(() => b.N6Source("st-103")));
        Assert.Equal("18,1,0", rig.Op(() => b.N6SavePreview(0, "st-102")));
        Assert.Equal("20,1,0", rig.Op(() => b.N6DeletePreview(1)));
        Assert.Equal("72,1,0", rig.Op(() => b.N6Resolution("30")));
        // Both enable calls report operation 22.
        Assert.Equal("22,1,0", rig.Op(() => b.N6VideoEnable(0)));
        Assert.Equal("22,1,0", rig.Op(() => b.SetN6VideoEnabled(1)));
        Assert.Equal("74,1,0", rig.Op(() => b.N6Audio("LineOut", 30, 1, 1)));
        Assert.Equal("82,1,0", rig.Op(() => b.SetN6AudioField("samplerate", "44100")));
        Assert.Equal("39,1,0", rig.Op(() => b.N6Tally(1, 0)));
        Assert.Equal("31,1,0", rig.Op(() => b.N6Ptz("up", 50, 1)));
        Assert.Equal("47,1,0", rig.Op(() => b.N6Reboot(1)));
        Assert.Equal("76,1,0", rig.Op(() => b.SetNdiQuality(0, "150")));
        // N6Verified gives 1 when an operation's result was confirmed by reading back: yes for
        // SetOutput, no for SetPtz.
        Assert.Equal(1, b.N6Verified((ushort)DeviceOperation.SetOutput));
        Assert.Equal(0, b.N6Verified((ushort)DeviceOperation.SetPtz));

        // The mode change is awaited through the last DeviceInfo field before the encoding
        // operations run.
        Assert.Equal("6,1,0", rig.Op(() => b.SetMode("encode")));
        Rig.Wait(() => rig.DeviceInfo.EndsWith("," + (int)WorkMode.Encode));
        Assert.Equal("51,1,0", rig.Op(() => b.N6Encoding(2)));
        Assert.Equal("70,1,0", rig.Op(() => b.N6Name("n6-stage")));
        Assert.Equal("69,1,0", rig.Op(() => b.N6Video("USB")));
        Assert.Equal("66,1,0", rig.Op(() => b.N6InputAudio("LineIn", 34)));
        // The earlier SetNdiQuality value 150 surfaces as hbTargetBitrate, and both fields are
        // polled in one condition.
        Rig.Wait(() => b.GetFeedback("hbTargetBitrate") == "150" && b.GetFeedback("InputAudioSource") == "LineIn");
        Assert.Equal("USB", b.GetFeedback("InputSource"));
        // Splitting with a limit of 2 drops the model, so the remainder starts with the host, now
        // the new name.
        Assert.StartsWith("n6-stage,", rig.DeviceInfo.Split(',', 2)[1]);
    }

    [Fact]
    public void StateFansOutThroughCallbacksAndReaders()
    {
        using var rig = new Rig("N6");
        var b = rig.Bridge;
        string output = "", encoder = "", decoder = "", tally = "", system = "";
        // Only output index 1 is kept.
        b.OutputCallback = (index, id, type, connected, configured, actual) => { if (index == 1) output = $"{id},{type},{connected},{configured},{actual}"; };
        b.EncoderCallback = (signal, source, resolution, rate, codec, bitrate, hb, hx, connections, status) => encoder = $"{signal},{source},{resolution},{rate},{codec},{bitrate},{hb},{hx},{connections},{status}";
        b.DecoderCallback = (id, name, url, online, type, resolution, rate, codec, bitrate, sampling, channels, status, warning) => decoder = $"{id},{name},{online},{type},{resolution},{codec},{bitrate},{status}";
        b.TallyCallback = (program, preview) => tally = $"{program},{preview}";
        b.SystemCallback = (cpu, memory, disk, temperature, maintenance) => system = $"{cpu},{memory},{disk},{temperature},{maintenance}";
        rig.Online();
        Assert.Equal("1,HDMI,1,1080p60,1920x1080@60", output);
        Assert.Equal("1,HDMI,1920x1080,59.94,SpeedHQ,65535,1,0,2,running", encoder);
        Assert.Equal("st-101,CAM 1,1,ndi,1920x1080,SpeedHQ,65535,2", decoder);
        Assert.Equal("0,0", tally);
        Assert.Equal("23,41,12,48,0", system);
        // Supports answers 1 or 0 per feature name; the N6 reports N6Modern but not Preset.
        Assert.Equal(1, b.Supports("N6Modern"));
        Assert.Equal(0, b.Supports("Preset"));
        Assert.Equal(1, b.OutputCount());
        Assert.Equal("1920", b.GetMetric("capture", "src_xRes"));
        Assert.Contains("\"pvw\":0", b.GetSection("tally"));
        Assert.Equal("1920x1080", b.GetFeedback("InputResolution"));
        Assert.Equal("N6 Lobby", b.GetFeedback("hbChannel"));
        Assert.Equal("CAM 1", b.GetFeedback("decodeName"));
        Assert.Equal("41", b.GetFeedback("MemoryPercent"));
        Assert.Equal("-6", b.GetFeedback("OutputGain"));
        Assert.Equal("Off", b.GetFeedback("RealtimeStatus"));
        // Realtime reads Waiting until a refresh delivers data. After that it reads Live, and
        // input resolution and bitrate switch to the realtime values.
        b.SetRealtimeEnabled(1);
        Assert.Equal("Waiting", b.GetFeedback("RealtimeStatus"));
        b.Refresh();
        Rig.Wait(() => b.GetFeedback("RealtimeFresh") == "1");
        Assert.Equal("Live", b.GetFeedback("RealtimeStatus"));
        Assert.Equal("3840x2160", b.GetFeedback("InputResolution"));
        Assert.Equal("90000000", b.GetFeedback("hbBitrateBps"));
    }
}
