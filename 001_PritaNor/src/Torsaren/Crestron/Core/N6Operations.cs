/*
 * Turns a device operation and its argument object into an HTTP request for an N6 unit and then
 * checks the device's reply. Build checks the arguments against the cached CanonicalState and the
 * current work mode, picks the endpoint, method and JSON body, and adds the token cookie. Build
 * also writes helper keys starting with "__" into the argument object, and Verify reads them
 * later, so both calls must get the same object. Preflight names the read that refreshes the
 * cached state a write is checked against. Verification names the read whose reply Verify compares
 * with the arguments.
 */
using System;
namespace Torsaren.Crestron.Core {
public static class N6Operations {
 static JsonValue O()=>JsonValue.Object(); static JsonValue V(string s)=>JsonValue.From(s); static JsonValue N(int n)=>JsonValue.From(n);
 static string S(JsonValue a,string k)=>a.Get(k).AsString(""); static JsonValue Section(CanonicalState s,string k)=>QsysOperations.Section(s,k);
 static void Require(bool ok,string message){ if(!ok) throw new ArgumentException(message); }
 /// <summary>
 /// Builds a new object holding only the listed keys whose value is not Null. The result's key
 /// count tells a caller whether any settable field was given at all.
 /// </summary>
 static JsonValue Copy(JsonValue a,params string[] keys){var o=O(); foreach(var k in keys) if(a.Get(k).Kind!=JsonKind.Null) o.Set(k,a.Get(k)); return o;}
 /// <summary>
 /// A key that is absent is accepted. A key that is present must be a whole number within lo..hi
 /// inclusive, so volume 2.5 or "5" as a string fails.
 /// </summary>
 static void Range(JsonValue a,string k,int lo,int hi){ if(a.Get(k).Kind!=JsonKind.Null) Require(a.Get(k).Kind==JsonKind.Number&&a.Get(k).NumberValue==Math.Floor(a.Get(k).NumberValue)&&a.Get(k).NumberValue>=lo&&a.Get(k).NumberValue<=hi,"Invalid range: "+k);}
 /// <summary>
 /// The match is exact and case-sensitive, so "hdmi" is rejected where "HDMI" is allowed.
 /// </summary>
 static void Choice(string v,params string[] allowed){ Require(Array.IndexOf(allowed,v)>=0,"Unsupported value."); }
 /// <summary>
 /// Looks at every stream in every source group and returns the first one whose id matches. A
 /// matching stream whose type is not "ndi" or "blank" still throws, and an id not found at all
 /// asks the user to refresh.
 /// </summary>
 static JsonValue Source(CanonicalState s,string id){ foreach(var g in Section(s,"sources").ArrayValue) foreach(var x in g.Get("streams").ArrayValue) if(S(x,"id")==id){Choice(S(x,"type"),"ndi","blank");return x;} throw new ArgumentException("Refresh sources and select a device-reported stream ID.");}
 /// <summary>
 /// Finds the preview position whose numeric id matches. Callers pass -1 when the id is missing, so
 /// a missing id never matches.
 /// </summary>
 static JsonValue Preview(CanonicalState s,int id){ foreach(var p in Section(s,"presets").Get("position").ArrayValue) if(p.Get("id").AsInt(-1)==id) return p; throw new ArgumentException("Refresh previews and select a device-reported position ID.");}
 public static ApiRequest Build(DeviceOperation op,JsonValue a,AuthContext auth,CanonicalState state){
  // body starts as the arguments themselves, so a case that does not replace it posts whatever the
  // caller supplied.
  a=a??O(); string path=null,method="GET"; JsonValue body=a;
  // The mode gate runs only when a state is present and its mode is known. Encoder-only operations
  // then need Encode mode and decoder-only operations need Decode mode, and operations in neither
  // list pass in any mode.
  if(state!=null&&state.Mode!=WorkMode.Unknown){ bool encoderOnly=op==DeviceOperation.GetEncoderSources||op==DeviceOperation.GetEncodingMode||op==DeviceOperation.SetHbType||op==DeviceOperation.GetHbStatus||op==DeviceOperation.GetNdiHbConfig||op==DeviceOperation.SetHbConfig||op==DeviceOperation.GetNdiHxConfig||op==DeviceOperation.SetHxConfig||op==DeviceOperation.GetHbState||op==DeviceOperation.GetHxState||op==DeviceOperation.GetInputAudio||op==DeviceOperation.SetAudioInputs||op==DeviceOperation.SetVideoInput||op==DeviceOperation.GetVideoInputs||op==DeviceOperation.GetAudioInputs; bool decoderOnly=op==DeviceOperation.GetDecoderMode||op==DeviceOperation.GetSources||op==DeviceOperation.SetOutput||op==DeviceOperation.Discover||op==DeviceOperation.GetPresets||op==DeviceOperation.AddPreview||op==DeviceOperation.ChangeSource||op==DeviceOperation.RemovePreview||op==DeviceOperation.GetOutputs||op==DeviceOperation.SetOutputInterface||op==DeviceOperation.GetOutputResolutions||op==DeviceOperation.SetOutputResolution||op==DeviceOperation.GetOutputAudio||op==DeviceOperation.SetAudioOut||op==DeviceOperation.GetOutputSummary||op==DeviceOperation.N6GetOutput||op==DeviceOperation.RemoveOutputSource; if((encoderOnly&&state.Mode!=WorkMode.Encode)||(decoderOnly&&state.Mode!=WorkMode.Decode)) throw new NotSupportedException("Operation requires the matching work mode."); }
  switch(op){
  case DeviceOperation.Login: path="/api/users/login";method="POST";body=O().Set("user",a.Get("username")).Set("password",a.Get("password"));break;
  case DeviceOperation.Info:path="/api/sys/system_info";break;
  case DeviceOperation.GetHostname:path="/api/device/get_hostname";method="POST";body=O();break;
  case DeviceOperation.GetWorkMode:path="/api/mode/get";break;
  case DeviceOperation.GetStatus:path="/api/mode/status";break;
  case DeviceOperation.SetWorkMode:{
    // Accepts the aliases "encode" and "decode" and turns them into the device's terms "encoder"
    // and "decoder".
    string mode=S(a,"mode"); if(mode=="encode")mode="encoder"; if(mode=="decode")mode="decoder"; Choice(mode,"encoder","decoder"); path="/api/mode/switch";method="POST";body=O().Set("mode",V(mode));break;}
  // All four operations use one status endpoint. Only GetHxState asks for ndihx, and the other
  // three ask for ndihb.
  case DeviceOperation.GetEncoderSources: case DeviceOperation.GetHbStatus: case DeviceOperation.GetHbState: case DeviceOperation.GetHxState: path="/api/encoder/ndi/status?types="+(op==DeviceOperation.GetHxState?"ndihx":"ndihb");break;
  case DeviceOperation.GetDecoderMode:path="/api/decoderMode/current/get";break;
  case DeviceOperation.GetSources:path="/api/source/groups/list";break;
  // SetOutput looks up a stream by stream_id among the cached sources. ChangeSource looks up a
  // cached preview position by id and reuses that position's stream fields. For example,
  // ChangeSource with id 3, where position 3 holds stream "s7", sends from.pos_id 3 and
  // to.stream_id "s7". Output, position and layout are always 1, and the expected stream id is
  // saved in the arguments for Verify.
  case DeviceOperation.SetOutput: case DeviceOperation.ChangeSource:{ JsonValue source=op==DeviceOperation.ChangeSource?Preview(state,a.Get("id").AsInt(-1)):Source(state,S(a,"stream_id")); string expected=op==DeviceOperation.ChangeSource?S(source,"stream_id"):S(source,"id"); Require(expected.Length>0,"Missing source identity."); a.Set("__expected_stream_id",V(expected)); body=O().Set("from",O().Set("type",V(op==DeviceOperation.ChangeSource?"preview":"source")).Set("output_id",N(1)).Set("pos_id",op==DeviceOperation.ChangeSource?a.Get("id"):V(""))).Set("to",O().Set("type",V("output")).Set("stream_id",V(expected)).Set("stream_name",V(op==DeviceOperation.ChangeSource?S(source,"stream_name"):S(source,"name"))).Set("stream_url",V(op==DeviceOperation.ChangeSource?S(source,"stream_url"):S(source,"url"))).Set("pos_id",N(1)).Set("output_id",N(1)).Set("layout_id",N(1)));path="/api/output/source/set";method="POST";break;}
  case DeviceOperation.Discover:path="/api/ndi/discovery/sources";method="POST";body=O().Set("dis_method",N(1));break;
  case DeviceOperation.ReadDiscoveryServer:path="/api/device/get_discovery_server";break;
  case DeviceOperation.GetPresets:path="/api/preview/get";break;
  // The stream must exist, and id must be 0..65535, with 0 as the default. A nonzero id must
  // already be a known position. The ids seen before the request are saved so Verify can tell a
  // newly created position from an old one.
  case DeviceOperation.AddPreview: Source(state,S(a,"stream_id")); int targetId=a.Get("id").AsInt(0); Range(a,"id",0,65535); if(targetId>0) Preview(state,targetId); JsonValue before=JsonValue.Array(); foreach(var p in Section(state,"presets").Get("position").ArrayValue) before.Add(p.Get("id")); a.Set("__before_ids",before); path="/api/preview/source/modify";method="POST";body=O().Set("from",O().Set("type",V("source")).Set("pos_id",V(""))).Set("to",O().Set("type",V("preview")).Set("stream_id",a.Get("stream_id")).Set("pos_id",N(targetId)));break;
  case DeviceOperation.RemovePreview: Preview(state,a.Get("id").AsInt(-1)); path="/api/preview/source/remove";method="POST";body=O().Set("pos_id",a.Get("id"));break;
  case DeviceOperation.GetOutputs: case DeviceOperation.GetOutputAudio: path="/api/output/interfaces/get";method="POST";body=O().Set("output_id",N(1)).Set("type",V(op==DeviceOperation.GetOutputs?"video":"audio"));break;
  // The label defaults to "HDMI". Audio also allows "LineOut", but video allows only HDMI. The
  // last cached port with that label whose support and visible flags are true, or missing, is the
  // target. For audio, the body starts from the port's current settings, and the supplied fields
  // then overwrite them, so all five settings are always sent. A stored samplerate under 1000 is
  // read as kHz and scaled, so 48 becomes 48000 before the 8000..192000 check.
  case DeviceOperation.SetOutputInterface: case DeviceOperation.SetAudioOut:{string label=S(a,"interface"); if(label.Length==0)label="HDMI"; Choice(label,"HDMI","LineOut"); if(op==DeviceOperation.SetOutputInterface)Choice(label,"HDMI"); JsonValue current=JsonValue.Null(); foreach(var item in Section(state,op==DeviceOperation.SetOutputInterface?"outputs":"outputAudio").ArrayValue) if(S(item,"label")==label&&item.Get("support").AsBoolean(true)&&item.Get("visible").AsBoolean(true)) current=item; Require(current.Kind==JsonKind.Object,"Refresh interfaces; selected port is unavailable."); JsonValue raw=Copy(a,op==DeviceOperation.SetOutputInterface?new[]{"enable"}:new[]{"enable","channels","volume","mute","samplerate"}); Require(raw.ObjectValue.Count>0,"No interface fields supplied."); body=op==DeviceOperation.SetAudioOut?Copy(current,"enable","channels","volume","mute","samplerate"):O(); if(op==DeviceOperation.SetAudioOut&&body.Get("samplerate").AsInt(0)>0&&body.Get("samplerate").AsInt(0)<1000)body.Set("samplerate",N(body.Get("samplerate").AsInt(0)*1000)); foreach(var x in raw.ObjectValue)body.Set(x.Key,x.Value); if(op==DeviceOperation.SetAudioOut) foreach(string k in new[]{"enable","channels","volume","mute","samplerate"}) Require(body.Get(k).Kind!=JsonKind.Null,"Refresh complete audio settings first."); Range(body,"volume",-40,20); Range(body,"channels",1,8); Range(body,"samplerate",8000,192000); foreach(string k in new[]{"enable","mute"}) if(body.Get(k).Kind!=JsonKind.Null) Require(body.Get(k).Kind==JsonKind.Boolean,"Boolean required."); a.Set("__intf_id",current.Get("id")); body.Set("output_id",N(1)).Set("intf_id",current.Get("id")).Set("type",V(op==DeviceOperation.SetOutputInterface?"video":"audio")); path="/api/output/interfaces/set";method="POST";break;}
  case DeviceOperation.GetPtz:path="/api/ptz/get";break;
  // Only the listed Action words are accepted, speed must be 0..100, and only Action, speed and id
  // are forwarded.
  case DeviceOperation.SetPtz:path="/api/ptz/ptzControl";method="POST";Choice(S(a,"Action"),"up","down","left","right","left-up","right-up","left-down","right-down","stop-all","zoom-in","zoom-out","focus-near","focus-far","home","focus-auto","load-preset","save-preset");Range(a,"speed",0,100);body=Copy(a,"Action","speed","id");break;
  case DeviceOperation.Network:path="/api/network/get";break;case DeviceOperation.ReadNetwork:path="/api/network/getStatic";break;
  // pgm and pvw are each optional, but at least one must be given, and each must be the integer 0
  // or 1.
  case DeviceOperation.GetTally:path="/api/tally/get";break;case DeviceOperation.SetTally:path="/api/tally/set";method="POST";body=Copy(a,"pgm","pvw");Require(body.ObjectValue.Count>0,"Specify tally state.");foreach(string k in body.ObjectValue.Keys)Range(body,k,0,1);break;
  case DeviceOperation.ReadDeviceInfo: case DeviceOperation.GetServerInfo:path="/api/sys/server_info";break;
  case DeviceOperation.ReadSystemMaintenance:path="/api/systemctrl/system_maintenance/get";break;
  // A reboot is built only when the arguments carry confirmed: true. Otherwise it throws before
  // any request exists.
  case DeviceOperation.Reboot: Require(a.Get("confirmed").AsBoolean(false),"Explicit maintenance confirmation required.");path="/api/sys/reboot";method="POST";body=O();break;
  case DeviceOperation.GetUpgrade:path="/api/firmware/get";break;
  case DeviceOperation.GetHbType: case DeviceOperation.GetEncodingMode:path="/api/encoder/type/get";break;
  // Range lets a missing select through, so the next check makes select required as well as
  // limited to 0..2.
  case DeviceOperation.SetHbType: Range(a,"select",0,2); Require(a.Get("select").Kind==JsonKind.Number,"Select 0=HB, 1=HX, 2=HB+HX."); path="/api/encoder/type/set";method="POST";body=Copy(a,"select");break;
  case DeviceOperation.GetNdiHbConfig: case DeviceOperation.GetNdiHxConfig:path="/api/encoder/ndi/get?types="+(op==DeviceOperation.GetNdiHbConfig?"ndihb":"ndihx");break;
  // Only known NDI fields are copied. Quality must be 50..200 for HB and 2000..20000 for HX, and
  // ttl must be 1..255. codec and hx_version are rejected for HB. Any resolution except "none"
  // must match a value in the cached resolution_list of the same stream type. The types field is
  // added last, so it cannot come from the caller.
  case DeviceOperation.SetHbConfig: case DeviceOperation.SetHxConfig:body=Copy(a,"device_group","channel_name","machine_name","ndi_connection","netprefix","netmask","ttl","quality","resolution","codec","hx_version");Require(body.ObjectValue.Count>0,"No NDI fields supplied.");Range(body,"quality",op==DeviceOperation.SetHbConfig?50:2000,op==DeviceOperation.SetHbConfig?200:20000);Range(body,"ttl",1,255);if(body.Get("ndi_connection").Kind!=JsonKind.Null)Choice(S(body,"ndi_connection"),"auto","tcp","multicast","single_tcp","rudp","unicast");if(body.Get("codec").Kind!=JsonKind.Null){Require(op==DeviceOperation.SetHxConfig,"Codec applies to HX only.");Choice(S(body,"codec"),"H264","H265");}if(body.Get("hx_version").Kind!=JsonKind.Null){Require(op==DeviceOperation.SetHxConfig,"HX version applies to HX only.");Range(body,"hx_version",2,3);}if(body.Get("resolution").Kind!=JsonKind.Null&&S(body,"resolution")!="none"){ bool ok=false; foreach(var item in Section(state,op==DeviceOperation.SetHbConfig?"hb":"hx").Get("resolution_list").ArrayValue) if(S(item,"value")==S(body,"resolution"))ok=true; Require(ok,"Use a device-reported encoding resolution.");} path="/api/encoder/ndi/modify";method="POST";body.Set("types",V(op==DeviceOperation.SetHbConfig?"ndihb":"ndihx"));break;
  // Any types value other than exactly "ndihx" falls back to ndihb.
  case DeviceOperation.GetInputAudio:path="/api/encoder/audio/get?types="+(S(a,"types")=="ndihx"?"ndihx":"ndihb");break;
  // A signal, when given, must equal one of the cached audio input strings.
  case DeviceOperation.SetAudioInputs:path="/api/encoder/audio/modify";method="POST";body=Copy(a,"signal","volume");Require(body.ObjectValue.Count>0,"Specify audio fields.");Range(body,"volume",-40,20);if(body.Get("signal").Kind!=JsonKind.Null){bool ok=false;foreach(var item in Section(state,"audioInputs").ArrayValue)if(item.AsString("")==S(body,"signal"))ok=true;Require(ok,"Select a device-reported audio input.");}break;
  // The source must be HDMI or USB and must also appear in the cached video input list.
  case DeviceOperation.SetVideoInput:path="/api/encoder/select_video_source";method="POST";Choice(S(a,"video_source"),"HDMI","USB");bool found=false;foreach(var item in Section(state,"videoInputs").ArrayValue)if(item.AsString("")==S(a,"video_source"))found=true;Require(found,"Video input is not available on this device.");body=Copy(a,"video_source");break;
  case DeviceOperation.SetHostname:path="/api/device/set_hostname";method="POST";Require(S(a,"hostname").Length>0&&S(a,"hostname").Length<=255,"Hostname is required (max 255 characters).");body=Copy(a,"hostname");break;
  case DeviceOperation.GetOutputResolutions:path="/api/output/resolution/list";break;
  // res_id is compared as a string with each cached resolution id, and the request always targets
  // output 1.
  case DeviceOperation.SetOutputResolution:bool allowed=false;foreach(var item in Section(state,"outputResolutions").ArrayValue)if(S(item,"id")==S(a,"res_id"))allowed=true;Require(allowed,"Select a device-reported resolution ID.");path="/api/output/resolution/set";method="POST";body=O().Set("output_id",N(1)).Set("res_id",a.Get("res_id"));break;
  case DeviceOperation.GetVideoInputs:path="/api/encoder/get_video_source";break;
  case DeviceOperation.GetAudioInputs:path="/api/encoder/audio/list";break;
  case DeviceOperation.GetOutputSummary:path="/api/output/list";break;
  case DeviceOperation.N6GetOutput:path="/api/output/get?output_id=1";break;
  case DeviceOperation.RemoveOutputSource:path="/api/output/source/remove";method="POST";body=O().Set("output_id",N(1)).Set("pos_id",N(1));break;
  case DeviceOperation.GetDecoderEdid:path="/api/edid/get";break;
  default:throw new NotSupportedException(op.ToString());}
  // Only POST requests carry a body. For GET cases the arguments are not sent, apart from any
  // query already placed in the path.
  var req=new ApiRequest{Method=method,Path=path,Body=method=="POST"?body.ToString():null};
  // Login is never sent with a cookie. Every other request gets the token cookie when a non-empty
  // token is known.
  if(op!=DeviceOperation.Login&&auth!=null&&!string.IsNullOrEmpty(auth.Token)) req.Headers["Cookie"]="token="+auth.Token; return req;
 }
 /// <summary>
 /// Returns null for operations that need no refresh before Build.
 /// </summary>
 public static DeviceOperation? Preflight(DeviceOperation op){switch(op){case DeviceOperation.SetOutput:return DeviceOperation.GetSources;case DeviceOperation.AddPreview:case DeviceOperation.ChangeSource:case DeviceOperation.RemovePreview:return DeviceOperation.GetPresets;case DeviceOperation.SetAudioInputs:return DeviceOperation.GetAudioInputs;case DeviceOperation.SetVideoInput:return DeviceOperation.GetVideoInputs;case DeviceOperation.SetOutputInterface:return DeviceOperation.GetOutputs;case DeviceOperation.SetHbConfig:return DeviceOperation.GetNdiHbConfig;case DeviceOperation.SetHxConfig:return DeviceOperation.GetNdiHxConfig;case DeviceOperation.SetOutputResolution:return DeviceOperation.GetOutputSummary;case DeviceOperation.SetAudioOut:return DeviceOperation.GetOutputAudio;}return null;}
 /// <summary>
 /// Returns null for operations that have no read-back check. Verify then is not tied to any reply.
 /// </summary>
 public static DeviceOperation? Verification(DeviceOperation op){switch(op){case DeviceOperation.SetWorkMode:return DeviceOperation.GetWorkMode;case DeviceOperation.SetOutput:case DeviceOperation.ChangeSource:case DeviceOperation.RemoveOutputSource:return DeviceOperation.N6GetOutput;case DeviceOperation.AddPreview:case DeviceOperation.RemovePreview:return DeviceOperation.GetPresets;case DeviceOperation.SetOutputInterface:return DeviceOperation.GetOutputs;case DeviceOperation.SetTally:return DeviceOperation.GetTally;case DeviceOperation.SetHbType:return DeviceOperation.GetEncodingMode;case DeviceOperation.SetHbConfig:return DeviceOperation.GetNdiHbConfig;case DeviceOperation.SetHxConfig:return DeviceOperation.GetNdiHxConfig;case DeviceOperation.SetAudioInputs:return DeviceOperation.GetInputAudio;case DeviceOperation.SetVideoInput:return DeviceOperation.GetEncoderCapture;case DeviceOperation.SetHostname:return DeviceOperation.GetHostname;case DeviceOperation.SetOutputResolution:return DeviceOperation.GetOutputSummary;case DeviceOperation.SetAudioOut:return DeviceOperation.GetOutputAudio;}return null;}
 public static bool Verify(DeviceOperation op,JsonValue a,JsonValue data,CanonicalState state){
  // Only the prefix is compared. Arguments starting with "enc" expect a reported mode starting
  // with "enc", and anything else expects "dec". For example, "encode" matches "encoder".
  if(op==DeviceOperation.SetWorkMode)return S(data,"mode").StartsWith(S(a,"mode").StartsWith("enc")?"enc":"dec",StringComparison.Ordinal);
  // Succeeds only when position 1 of output 1 now holds the stream id that Build saved. Without
  // that saved id, the result is false.
  if(op==DeviceOperation.SetOutput||op==DeviceOperation.ChangeSource) { string expected=S(a,"__expected_stream_id"); if(expected.Length==0)return false; foreach(var p in data.Get("position").ArrayValue) if(p.Get("id").AsInt(-1)==1&&S(p,"stream_id")==expected) return true; return false; }
  // Position 1 must have no stream id, and the reply must really contain a position array, so a
  // malformed reply does not count as removed.
  if(op==DeviceOperation.RemoveOutputSource) { foreach(var p in data.Get("position").ArrayValue) if(p.Get("id").AsInt(-1)==1&&S(p,"stream_id").Length>0) return false; return data.Get("position").Kind==JsonKind.Array; }
  // Only positions showing the requested stream count. With a target id, the first such position
  // decides the result by whether its id matches. Without one, any such position whose id was not
  // in the saved before-list proves the add worked.
  if(op==DeviceOperation.AddPreview) { foreach(var p in data.Get("position").ArrayValue) { if(S(p,"stream_id")!=S(a,"stream_id"))continue; if(a.Get("id").AsInt(0)>0)return p.Get("id").AsInt(-1)==a.Get("id").AsInt(0); bool existing=false;foreach(var b in a.Get("__before_ids").ArrayValue)if(b.AsString("")==S(p,"id"))existing=true;if(!existing)return true; } return false; }
  // The defaults differ, -2 for the argument and -1 for each position, so a missing id can never
  // match a position that also lacks one.
  if(op==DeviceOperation.RemovePreview) { if(data.Get("position").Kind!=JsonKind.Array)return false; foreach(var p in data.Get("position").ArrayValue) if(p.Get("id").AsInt(-1)==a.Get("id").AsInt(-2))return false; return true; }
  // The port is found by the id Build saved. If the device reports samplerate in kHz, under 1000,
  // the expected value is divided to match, so 48000 is compared as 48. The check fails when the
  // port is missing.
  if(op==DeviceOperation.SetOutputInterface||op==DeviceOperation.SetAudioOut) { var expected=Copy(a,"enable","channels","volume","mute","samplerate"); foreach(var item in data.ArrayValue) if(S(item,"id")==S(a,"__intf_id")) { if(expected.Get("samplerate").Kind!=JsonKind.Null&&item.Get("samplerate").AsInt(0)<1000) expected.Set("samplerate",JsonValue.From(expected.Get("samplerate").NumberValue/1000.0)); return QsysOperations.Contains(item,expected); } return false; }
  // The reply must list output "1" with the requested res_id.
  if(op==DeviceOperation.SetOutputResolution) { foreach(var item in data.ArrayValue) if(S(item,"id")=="1"&&S(item,"res_id")==S(a,"res_id"))return true; return false; }
  // Any other operation passes when the reply contains every caller field. The helper "__" keys
  // and the types field are left out because the device never echoes them.
  JsonValue raw=O(); foreach(var x in a.ObjectValue) if(!x.Key.StartsWith("__",StringComparison.Ordinal)&&x.Key!="types") raw.Set(x.Key,x.Value); return QsysOperations.Contains(data,raw);
 }
}
}
