/*
 * Maps operations to HTTP requests on the generic route and keeps the table that links each read
 * operation to the state section it fills. DeviceSession calls Build whenever N6Operations has no
 * builder for an operation, uses IsRead to tell reads from writes, and stores read data under the
 * section name from Sections. Section looks up stored data safely, and Contains tests whether a
 * JSON value includes an expected subset.
 */
namespace Torsaren.Crestron.Core {
/// <summary>
/// The generic device routes: a read of the table below is GET /api/qsys/&lt;section&gt;, ReadQsys
/// reads every section at once, and every other operation is POST /api/qsys/&lt;OperationName&gt;.
/// </summary>
public static class QsysOperations {
 /// <summary>Each read operation and the Qsys section its data replaces.</summary>
 public static readonly Dictionary<DeviceOperation,string> Sections=new Dictionary<DeviceOperation,string>{
  {DeviceOperation.Info,"info"},{DeviceOperation.GetHostname,"hostname"},{DeviceOperation.GetWorkMode,"mode"},{DeviceOperation.GetStatus,"status"},
  {DeviceOperation.GetSources,"sources"},{DeviceOperation.GetPresets,"presets"},{DeviceOperation.GetOutputs,"outputs"},{DeviceOperation.GetOutputAudio,"outputAudio"},
  {DeviceOperation.GetNdiHbConfig,"hb"},{DeviceOperation.GetNdiHxConfig,"hx"},{DeviceOperation.GetHbStatus,"hbStatus"},{DeviceOperation.GetHbState,"hbStatus"},
  {DeviceOperation.GetEncoderSources,"hbStatus"},{DeviceOperation.GetHxState,"hxStatus"},{DeviceOperation.GetInputAudio,"inputAudio"},{DeviceOperation.GetAudioInputs,"audioInputs"},
  {DeviceOperation.GetVideoInputs,"videoInputs"},{DeviceOperation.GetEncodingMode,"encodingMode"},{DeviceOperation.GetHbType,"encodingMode"},
  {DeviceOperation.GetOutputResolutions,"outputResolutions"},{DeviceOperation.GetOutputSummary,"outputSummary"},{DeviceOperation.N6GetOutput,"output"},
  {DeviceOperation.GetEncoderCapture,"capture"},{DeviceOperation.GetTally,"tally"},{DeviceOperation.GetServerInfo,"deviceRuntime"},{DeviceOperation.ReadDeviceInfo,"deviceRuntime"},
  {DeviceOperation.ReadSystemMaintenance,"maintenance"},{DeviceOperation.GetDecoderMode,"decoderMode"},{DeviceOperation.Discover,"discovery"},
  {DeviceOperation.ReadDiscoveryServer,"discoveryServer"},{DeviceOperation.GetPtz,"ptz"},{DeviceOperation.Network,"network"},{DeviceOperation.ReadNetwork,"staticNetwork"},
  {DeviceOperation.GetUpgrade,"upgrade"},{DeviceOperation.GetDecoderEdid,"edid"},{DeviceOperation.RecordStatus,"recordStatus"},{DeviceOperation.GetStorage,"storage"}};
 /// <summary>
 /// The result is Null when the state, its Qsys or the section is missing, so callers can chain Get
 /// without checks.
 /// </summary>
 public static JsonValue Section(CanonicalState state,string key)=>state==null||state.Qsys==null?JsonValue.Null():state.Qsys.Get(key);
 /// <summary>
 /// Any operation that is neither ReadQsys nor in the table counts as a write and goes out as a
 /// POST.
 /// </summary>
 public static bool IsRead(DeviceOperation op)=>op==DeviceOperation.ReadQsys||Sections.ContainsKey(op);
 /// <summary>
 /// Every key of expected stands in actual with an equal value: numbers compare as numbers,
 /// objects recursively, arrays element by element.
 /// </summary>
 public static bool Contains(JsonValue actual,JsonValue expected){
  // Extra keys in actual are ignored, so the expected value {"a":1} matches the actual value
  // {"a":1,"b":2}.
  if(expected.Kind==JsonKind.Object){ if(actual.Kind!=JsonKind.Object) return false; foreach(var x in expected.ObjectValue) if(!actual.ObjectValue.ContainsKey(x.Key)||!Contains(actual.Get(x.Key),x.Value)) return false; return true; }
  // Arrays must have the same length and match element by element in order.
  if(expected.Kind==JsonKind.Array){ if(actual.Kind!=JsonKind.Array||actual.ArrayValue.Count!=expected.ArrayValue.Count) return false; for(int i=0;i<expected.ArrayValue.Count;i++) if(!Contains(actual.ArrayValue[i],expected.ArrayValue[i])) return false; return true; }
  // Numbers compare by value, so 1 and 1.0 match, but the text "1" does not match the number 1.
  if(expected.Kind==JsonKind.Number) return actual.Kind==JsonKind.Number&&actual.NumberValue==expected.NumberValue;
  // Other values must have the same kind and the same text, and Null matches Null.
  return actual.Kind==expected.Kind&&actual.AsString("")==expected.AsString("");
 }
 public static ApiRequest Build(DeviceOperation op,JsonValue a,AuthContext auth,CanonicalState state,bool realtime=false){
  a=a??JsonValue.Object(); string section; ApiRequest req;
  // The realtime flag changes only the combined read.
  if(op==DeviceOperation.ReadQsys) req=new ApiRequest{Method="GET",Path="/api/qsys"+(realtime?"?realtime=1":"")};
  else if(Sections.TryGetValue(op,out section)) req=new ApiRequest{Method="GET",Path="/api/qsys/"+section};
  else { var body=JsonValue.Object(); foreach(var x in a.ObjectValue) if(!x.Key.StartsWith("__",StringComparison.Ordinal)) body.Set(x.Key,x.Value); req=new ApiRequest{Method="POST",Path="/api/qsys/"+op,Body=body.ToString()}; }
  // The token goes out as a cookie only when it is not empty, so a device with authentication off
  // receives no cookie.
  if(auth!=null&&!string.IsNullOrEmpty(auth.Token)) req.Headers["Cookie"]="token="+auth.Token;
  return req;
 }
}
}
