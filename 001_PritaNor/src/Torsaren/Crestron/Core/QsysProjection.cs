/*
 * Turns the raw Qsys sections of a state into its typed fields. Publish calls Project on every new
 * copy, so the typed parts are rebuilt from the current sections each time. A missing section
 * reads as Null and yields empty text, zero, false or an empty list. After the common fields, the
 * D350 and CubeR1 families add parts of their own from sections that only they use.
 */
using System.Globalization;
namespace Torsaren.Crestron.Core {
/// <summary>Fills the typed parts of a state from its Qsys sections.</summary>
public static class QsysProjection {
 /// <summary>
 /// Any scalar becomes text; a missing key, an array or an object gives "".
 /// </summary>
 static string T(JsonValue v,string k)=>v.Get(k).AsString("");
 /// <summary>
 /// The text form is parsed, so numbers sent as strings, such as "12.5", count too; anything that
 /// does not parse gives 0.
 /// </summary>
 static double N(JsonValue v,string k){ double d; return double.TryParse(T(v,k),NumberStyles.Float,CultureInfo.InvariantCulture,out d)?d:0; }
 static bool B(JsonValue v,string k)=>v.Get(k).AsBoolean(false);
 /// <summary>The scalar text at a dotted path inside a section, or "".</summary>
 public static string ReadField(CanonicalState state,string section,string field){ var v=QsysOperations.Section(state,section); foreach(var k in (field??"").Split('.')) v=v.Kind==JsonKind.Array&&int.TryParse(k,out int i)?(i>=0&&i<v.ArrayValue.Count?v.ArrayValue[i]:JsonValue.Null()):v.Get(k); return v.AsString(""); }
 public static JsonValue Window(JsonValue decoder)=>decoder==null?JsonValue.Null():decoder.Get("window");
 public static JsonValue DecoderSource(JsonValue decoder)=>decoder==null?JsonValue.Null():decoder.Get("source");
 public static void Project(CanonicalState s){
  // The hostname section wins; info.hostname is used only when that section gives empty text.
  var q=s.Qsys; var info=q.Get("info"); string host=T(q.Get("hostname"),"hostname"),mode=T(q.Get("mode"),"mode");
  s.Device=new DeviceInfo{Model=T(info,"model"),Hostname=host.Length>0?host:T(info,"hostname"),Firmware=T(info,"firmware"),HardwareVersion=T(info,"hardware_version"),SerialNumber=T(info,"serial_number")};
  // The prefix tests are ordinal and case-sensitive: "encoder" gives Encode, but "Encode" gives
  // Unknown.
  s.Mode=mode.StartsWith("enc",StringComparison.Ordinal)?WorkMode.Encode:mode.StartsWith("dec",StringComparison.Ordinal)?WorkMode.Decode:WorkMode.Unknown;
  // An output without a type takes its label as its type.
  s.Outputs=q.Get("outputs").ArrayValue.Select(r=>new OutputInfo{Id=T(r,"id"),Type=T(r,"type").Length>0?T(r,"type"):T(r,"label"),Connected=B(r,"connected"),ConfiguredResolution=T(r,"resolution"),ActualResolution=T(r,"actual_resolution")}).ToList();
  // Presets come from the presetList key of the combined read, not from the presets section.
  s.Presets=q.Get("presetList").ArrayValue.Select(r=>new PresetInfo{Id=r.Get("id").AsInt(0),Name=T(r,"name"),Current=B(r,"current"),SourceId=T(r,"source_id"),Status=T(r,"status")}).ToList();
  s.FourKOutputId=ReadField(s,"fourK","interface");
  // select is -1 when missing, which makes neither stream active. A value of 0 means high
  // bandwidth only, 1 means HX only, and 2 means both.
  var capture=q.Get("capture"); var hb=q.Get("hbStatus"); int select=q.Get("encodingMode").Get("select").AsInt(-1);
  s.Encoder=new EncoderState{InputSignal=B(capture,"video_signal"),InputSource=T(capture,"video_source"),SourceResolution=T(capture,"resolution"),FrameRate=T(capture,"frame_rate"),Codec=T(hb,"codec"),Bitrate=N(hb,"bitrate"),Connections=N(hb,"connections"),Status=T(hb,"status"),NdiHighBandwidthActive=select==0||select==2,NdiHxActive=select==1||select==2};
  // The decoder fields are read from decoder.source.
  var d=DecoderSource(q.Get("decoder"));
  s.Decoder=new DecoderState{SourceId=T(d,"stream_id"),SourceName=T(d,"stream_name"),SourceUrl=T(d,"stream_url"),Online=B(d,"online"),SourceType=T(d,"type"),Resolution=T(d,"resolution"),FrameRate=T(d,"frame_rate"),Codec=T(d,"codec"),Bitrate=N(d,"bitrate"),AudioSampling=N(d,"audio_sampling"),AudioChannels=N(d,"audio_channels"),Status=T(d,"status"),Warning=T(d,"warning")};
  s.Tally=new TallyState{Program=B(q.Get("tally"),"pgm"),Preview=B(q.Get("tally"),"pvw")};
  var rec=q.Get("recordStatus"); s.Record=new RecordState{Recording=B(rec,"recording"),StorageReady=B(rec,"storage_ready"),StorageFreeMegabytes=N(rec,"storage_free_mb"),Status=T(rec,"status")};
  var rt=q.Get("deviceRuntime"); s.System=new SystemState{CpuPercent=N(rt,"cpu_usage"),MemoryPercent=N(rt,"memory_usage"),DiskPercent=N(rt,"disk_usage"),TemperatureCelsius=N(rt,"cpu_temperature"),MaintenanceEnabled=B(q.Get("maintenance"),"enable")};
  // The family parts run after the common fields. Multiview and Recorder are refilled only for
  // their own family; for any other family they keep what the previous state held.
  if(s.Adapter==AdapterFamily.D350) D350Adapter.Project(s);
  if(s.Adapter==AdapterFamily.CubeR1) CubeR1Adapter.Project(s);
 }
}
/// <summary>The multiview decoder: lists and canvases from mvSources, mvPreviews, mvLayouts and canvases.</summary>
public static class D350Adapter {
 /// <summary>
 /// The section values are used as they stand, not copied, and are Null when missing.
 /// </summary>
 public static void Project(CanonicalState s){ var q=s.Qsys; s.Multiview=new MultiviewState{Sources=q.Get("mvSources"),Preview=q.Get("mvPreviews"),Layouts=q.Get("mvLayouts"),Canvases=q.Get("canvases")}; }
 /// <summary>The first row whose key reads as value, else Null.</summary>
 public static JsonValue Find(JsonValue array,string key,string value)=>array.ArrayValue.FirstOrDefault(r=>r.Get(key).AsString(null)==value)??JsonValue.Null();
}
/// <summary>The recorder: status, nine channels, source rows and storage.</summary>
public static class CubeR1Adapter {
 /// <summary>
 /// The Valid flags tell whether each section arrived with the expected shape. Mode is -1 when
 /// absent, and ChannelCount counts the rows that are actually present.
 /// </summary>
 public static void Project(CanonicalState s){ var q=s.Qsys; var status=q.Get("recordStatus"); var channels=q.Get("channels"); var storage=q.Get("storage");
  s.Recorder=new RecorderState{StatusValid=status.Kind==JsonKind.Object,Saving=Bit(status.Get("saving")),Mode=status.Get("mode").AsInt(-1),ChannelsValid=channels.Kind==JsonKind.Array,ChannelCount=channels.ArrayValue.Count,Channels=channels,Sources=q.Get("recSources"),StorageValid=storage.Kind==JsonKind.Object,Storage=storage}; }
 /// <summary>The channel row whose position is index, else Null.</summary>
 public static JsonValue Channel(JsonValue channels,int index)=>channels.ArrayValue.FirstOrDefault(c=>c.Get("position").AsInt(-1)==index)??JsonValue.Null();
 /// <summary>
 /// The values that count as true are boolean true, the number 1, and the texts "true" and "1".
 /// Everything else, null included, is false.
 /// </summary>
 public static bool Bit(JsonValue value)=>value!=null&&(value.AsString("")=="true"||value.AsString("")=="1");
}
}
