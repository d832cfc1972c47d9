/*
 * Holds the typed picture of one device session and works out what a device family can do.
 * DeviceSession takes a state with Copy and applies one change to the copy. QsysProjection then
 * refills the typed parts from the raw Qsys sections, and the copy is published; the small classes
 * in this file are those typed parts. Capabilities.Detect turns the model text that a device
 * reports into a family, and For turns that family into the feature names that callers test with
 * Supports.
 */
namespace Torsaren.Crestron.Core {
/// <summary>
/// One published snapshot of a session. Each change publishes a new instance; a published state and
/// the JSON it holds are never edited afterwards.
/// </summary>
public sealed class CanonicalState {
 /// <summary>
 /// The defaults make a fresh state read as a disconnected, unidentified device: Connection is
 /// Offline, Adapter is Auto and Error is None, because each of these is the enum's zero value.
 /// </summary>
 public ConnectionPhase Connection; public bool Authenticated; public AdapterFamily Adapter; public CanonicalError Error; public string ErrorMessage="";
 public DeviceInfo Device=new DeviceInfo(); public WorkMode Mode; public long Revision;
 public List<PresetInfo> Presets=new List<PresetInfo>(); public List<OutputInfo> Outputs=new List<OutputInfo>();
 public Capabilities Capabilities=Capabilities.None; public string FourKOutputId="";
 public EncoderState Encoder=new EncoderState(); public DecoderState Decoder=new DecoderState(); public TallyState Tally=new TallyState();
 public RecordState Record=new RecordState(); public SystemState System=new SystemState();
 /// <summary>
 /// Qsys holds the raw JSON sections, keyed by section name. Projection rebuilds most typed fields
 /// from it on every publish, so a value written straight into a typed field is overwritten at the
 /// next publish.
 /// </summary>
 public JsonValue Qsys=JsonValue.Object(); public MultiviewState Multiview=new MultiviewState(); public RecorderState Recorder=new RecorderState();
 /// <summary>
 /// The copy is shallow, so lists, nested objects and Qsys are shared with the previous state. This
 /// holds up because projection assigns fresh objects to the typed parts and Store builds a new
 /// Qsys object instead of editing the old one. A change that edits a shared object in place would
 /// also alter states that were already published.
 /// </summary>
 public CanonicalState Copy()=>(CanonicalState)MemberwiseClone();
}
public sealed class DeviceInfo { public string Model="",Hostname="",Firmware="",HardwareVersion="",SerialNumber=""; }
public sealed class PresetInfo { public int Id; public string Name=""; public bool Current; public string SourceId=""; public string Status=""; }
public sealed class OutputInfo { public string Id="",Type="",ConfiguredResolution="",ActualResolution=""; public bool Connected; }
public sealed class EncoderState { public bool InputSignal,NdiHighBandwidthActive,NdiHxActive; public string InputSource="",SourceResolution="",FrameRate="",Codec="",Status=""; public double Bitrate,Connections; }
public sealed class DecoderState { public string SourceId="",SourceName="",SourceUrl="",SourceType="",Resolution="",FrameRate="",Codec="",Status="",Warning=""; public bool Online; public double Bitrate,AudioSampling,AudioChannels; }
public sealed class TallyState { public bool Program,Preview; }
public sealed class RecordState { public bool Recording,StorageReady; public double StorageFreeMegabytes; public string Status=""; }
public sealed class SystemState { public double CpuPercent,MemoryPercent,DiskPercent,TemperatureCelsius; public bool MaintenanceEnabled; }
public sealed class MultiviewState { public JsonValue Sources=JsonValue.Array(),Preview=JsonValue.Array(),Layouts=JsonValue.Array(),Canvases=JsonValue.Object(); }
public sealed class RecorderState { public bool StatusValid,Saving,ChannelsValid,StorageValid; public int Mode=-1,ChannelCount; public JsonValue Channels=JsonValue.Array(),Sources=JsonValue.Array(),Storage=JsonValue.Object(); }
/// <summary>What a device family offers; Supports of any other name is false.</summary>
public sealed class Capabilities {
 /// <summary>
 /// None has no names, so Supports always returns false and both preset bounds stay 0.
 /// </summary>
 public static readonly Capabilities None=new Capabilities();
 readonly string[] _names; public int PresetMinimum { get; private set; } public int PresetMaximum { get; private set; }
 Capabilities(params string[] names){_names=names;}
 public bool Supports(string name)=>System.Array.IndexOf(_names,name)>=0;
 /// <summary>
 /// Families with no case of their own, which are N50N60 and Auto, get None. Only U4 sets a preset
 /// range, from 1 to 100.
 /// </summary>
 public static Capabilities For(AdapterFamily family){ switch(family){
  case AdapterFamily.N5N6: return new Capabilities("N6Modern");
  case AdapterFamily.U4: return new Capabilities("SingleWindowDock","Preset"){PresetMinimum=1,PresetMaximum=100};
  case AdapterFamily.D350: return new Capabilities("Multiview");
  case AdapterFamily.CubeR1: return new Capabilities("RecorderChannels");
  default: return None; } }
 /// <summary>The family of a reported model, spaces and dashes ignored; Auto when none fits.</summary>
 public static AdapterFamily Detect(string model){
  string m=(model??"").Replace(" ","").Replace("-","").ToUpperInvariant();
  // The order of these tests matters: "N50" contains "N5", so N50 and N60 must be tested before N5
  // and N6. For example, "N-60 Pro" becomes "N60PRO" and gives N50N60, while "N6 Pro" becomes
  // "N6PRO" and gives N5N6.
  if(m.Contains("N50")||m.Contains("N60")) return AdapterFamily.N50N60;
  if(m.Contains("N5")||m.Contains("N6")) return AdapterFamily.N5N6;
  if(m.Contains("U4")) return AdapterFamily.U4; if(m.Contains("D350")) return AdapterFamily.D350; if(m.Contains("CUBER1")) return AdapterFamily.CubeR1;
  return AdapterFamily.Auto; }
}
}
