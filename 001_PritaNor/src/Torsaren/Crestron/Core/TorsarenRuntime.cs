using Torsaren.DeviceProbe;
namespace Torsaren.Crestron.Core {
/// <summary>
/// The process-wide parts the SIMPL# modules share: one session per session key, the clock and the
/// transport each new session gets.
/// </summary>
public static class TorsarenRuntime {
 internal sealed class Slot { public DeviceSession Session; public int Modules; public TorsarenBridge Owner; public SessionConfiguration Configuration; }
 static readonly object Sync=new object(); static Dictionary<string,Slot> _sessions; static IClock _clock; static Func<ITransport> _transportFactory;
 public static void Initialize(){ lock(Sync){ if(_sessions!=null) return; _sessions=new Dictionary<string,Slot>(StringComparer.Ordinal); _clock=new SystemClock(); _transportFactory=()=>new HttpClientTransport(); } }
 internal static Slot Acquire(string key){ Initialize(); lock(Sync){ Slot slot; if(!_sessions.TryGetValue(key,out slot)) _sessions[key]=slot=new Slot{Session=new DeviceSession(_transportFactory(),_clock)}; slot.Modules++; return slot; } }
 /// <summary>Checks and records a module's configuration of a key; another module's other endpoint or user is a conflict.</summary>
 internal static void Claim(Slot slot,TorsarenBridge module,SessionConfiguration configuration){ lock(Sync){
  if(slot.Owner!=null&&slot.Owner!=module&&(!string.Equals(slot.Configuration.Endpoint,configuration.Endpoint,StringComparison.OrdinalIgnoreCase)||slot.Configuration.Username!=configuration.Username)) throw new Exception("SessionConflict");
  slot.Owner=module; slot.Configuration=configuration; } }
 /// <summary>Drops a module from its key; the last one disconnects and disposes the session.</summary>
 internal static void Release(string key,Slot slot,TorsarenBridge module){ bool last; lock(Sync){ if(slot.Owner==module) slot.Owner=null; last=--slot.Modules==0; if(last) _sessions.Remove(key); } if(last) slot.Session.Dispose(); }
}
/// <summary>One SIMPL# module instance's hold on the shared session of its key.</summary>
public sealed class TorsarenBridge : IDisposable {
 string _key; TorsarenRuntime.Slot _slot;
 public DeviceSession Session=>_slot?.Session;
 public void Attach(string sessionKey){ if(string.IsNullOrEmpty(sessionKey)) throw new ArgumentException("A session key is required."); Detach(); _slot=TorsarenRuntime.Acquire(sessionKey); _key=sessionKey; }
 public void Configure(string endpoint,string username,string password,string language,ushort useHttps,ushort allowSelfSigned,string adapterOverride){
  if(_slot==null) throw new InvalidOperationException("Attach a session first.");
  AdapterFamily family=AdapterFamily.Auto;
  if(!string.IsNullOrEmpty(adapterOverride)&&!(Enum.TryParse(adapterOverride,out family)&&Enum.IsDefined(typeof(AdapterFamily),family)&&!char.IsDigit(adapterOverride[0]))) throw new ArgumentException("Unknown adapter: "+adapterOverride);
  var configuration=new SessionConfiguration{Endpoint=endpoint,Username=username,Password=password,Language=language,UseHttps=useHttps!=0,AllowSelfSignedCertificate=allowSelfSigned!=0,AdapterOverride=family};
  TorsarenRuntime.Claim(_slot,this,configuration);
  if(Session.Configure(configuration)!=CanonicalError.None) throw new ArgumentException("Invalid device connection settings.");
 }
 /// <summary>Throws when not attached, or (from the session) when the key has not been configured.</summary>
 public void Connect(){ if(_slot==null) throw new InvalidOperationException("Attach a session first."); Session.Connect(); }
 public void Disconnect(){ Session?.Disconnect(); }
 public void Refresh(){ Session?.RefreshCore(); Session?.RefreshQsys(); }
 public void SetPollingInterval(ushort seconds){ Session?.SetPollingInterval(seconds); }
 void Detach(){ if(_slot!=null) TorsarenRuntime.Release(_key,_slot,this); _slot=null; }
 public void Dispose(){ Detach(); }
}
}
