/*
 * Runs one device connection on a single background worker. Public calls such as Connect, Execute,
 * the refreshes and the polling timer only add entries to the queue. Pump takes the entries one at
 * a time, by priority and then by order, and awaits each one's work. That work calls Run, which
 * builds a request, sends it through the transport and stores read replies through Publish. Every
 * publish copies the current state, so readers always see a whole snapshot. A generation counter,
 * raised by Disconnect, makes replies and publishes from work started before the disconnect drop
 * silently.
 */
namespace Torsaren.Crestron.Core {
/// <summary>
/// One device connection: a queue that sends one request at a time, highest priority first, the
/// login and detection of the device family, polling, and the published state.
/// </summary>
public sealed class DeviceSession : IDisposable {
 /// <summary>
 /// While queued, entries that share a Token replace one another. Order is a running number that
 /// keeps entries of equal priority first in, first out. Done receives the result whether the work
 /// ran, threw, was replaced or was dropped by a disconnect.
 /// </summary>
 sealed class Entry { public DeviceOperation Op; public QueuePriority Priority; public string Token; public long Order; public Func<Task<AdapterResult>> Work; public Action<DeviceOperation,AdapterResult> Done; }
 static readonly DeviceOperation[] CoreReads={DeviceOperation.Info,DeviceOperation.GetHostname,DeviceOperation.GetWorkMode};
 /// <summary>One read per section of the read table, less Discover (it starts a scan) and the core reads.</summary>
 static readonly DeviceOperation[] SectionReads=QsysOperations.Sections.GroupBy(x=>x.Value).Select(g=>g.First().Key).Where(op=>op!=DeviceOperation.Discover&&Array.IndexOf(CoreReads,op)<0).ToArray();
 readonly ITransport _transport; readonly IClock _clock; readonly object _sync=new object(); readonly List<Entry> _queue=new List<Entry>();
 readonly AuthContext _auth=new AuthContext(); SessionConfiguration _config; CanonicalState _state=new CanonicalState();
 /// <summary>
 /// _wanted means the caller wants the link up, so polling reconnects while it is set. _generation
 /// counts disconnects. _connectGeneration is the generation that a connect attempt is running for,
 /// or -1 when none is running. _lastRealtime is the time at which a ReadQsys reply last carried
 /// codecRuntime.
 /// </summary>
 bool _running,_wanted,_realtime,_disposed; int _generation,_connectGeneration=-1; long _order; DateTime? _lastRealtime; Timer _timer;
 public event Action<CanonicalState> StateChanged;
 public DeviceSession(ITransport transport,IClock clock){_transport=transport;_clock=clock;}
 public CanonicalState State=>_state;
 /// <summary>True when the device answered the login with an empty token: it has authentication off.</summary>
 public bool AuthenticationDisabled { get; private set; }
 /// <summary>
 /// For example, with realtime on and the last live reply 8 seconds old, the feed is fresh; once
 /// that reply is 11 seconds old, the status reads Stale.
 /// </summary>
 public bool RealtimeFresh { get { var last=_lastRealtime; return _realtime&&last.HasValue&&(_clock.UtcNow-last.Value).TotalSeconds<=10; } }
 public string RealtimeStatus=>!_realtime?"Off":!_lastRealtime.HasValue?"Waiting":RealtimeFresh?"Live":"Stale";
 /// <summary>
 /// Turning realtime off forgets the last live time, so a later enable starts out as Waiting.
 /// </summary>
 public void SetRealtimeEnabled(ushort enabled){ _realtime=enabled!=0; if(!_realtime) _lastRealtime=null; }

 public CanonicalError Configure(SessionConfiguration configuration){
  if(configuration==null||string.IsNullOrWhiteSpace(configuration.Endpoint)) return CanonicalError.InvalidParameter;
  // A transport that throws on the endpoint is reported as InvalidParameter, and the earlier
  // configuration stays in place.
  try { _transport.Configure(configuration.Endpoint,configuration.UseHttps,configuration.AllowSelfSignedCertificate); } catch(Exception) { return CanonicalError.InvalidParameter; }
  // Publishing the override at once shows the chosen family before any connection exists.
  // ConnectAsync later replaces it with the overridden or detected family.
  _config=configuration; Publish(_generation,s=>s.Adapter=configuration.AdapterOverride); return CanonicalError.None;
 }
 public void Connect(){
  if(_config==null) throw new InvalidOperationException("The session is not configured.");
  int generation;
  // If a connect is already queued or running for this generation, this call does nothing. After a
  // Disconnect the generation moves on, so a fresh connect is allowed.
  lock(_sync){ _wanted=true; if(_connectGeneration==_generation) return; generation=_connectGeneration=_generation; }
  Publish(generation,s=>{s.Connection=ConnectionPhase.Connecting;s.Error=CanonicalError.None;s.ErrorMessage="";});
  // High priority puts the connect ahead of normal work. The fixed token lets a newer connect
  // replace one that is still waiting.
  Enqueue(new Entry{Op=DeviceOperation.Login,Priority=QueuePriority.High,Token="__connect",Work=()=>ConnectAsync(generation)});
 }
 async Task<AdapterResult> ConnectAsync(int generation){
  try {
   // The token is cleared so that no old token is sent with the login.
   _auth.Token=null;
   var login=await Run(DeviceOperation.Login,JsonValue.Object().Set("username",JsonValue.From(_config.Username??"")).Set("password",JsonValue.From(_config.Password??"")));
   // Refused credentials clear _wanted, so polling stops retrying, and the phase becomes
   // AuthFailed. Any other failure shows Offline, and the next poll tries again.
   if(!login.Success){ bool refused=login.Error==CanonicalError.AuthenticationFailed||login.Error==CanonicalError.DeviceRejected; if(refused) _wanted=false; return Fail(generation,refused?ConnectionPhase.AuthFailed:ConnectionPhase.Offline,login); }
   // An absent token reads as empty, and an empty token counts as authentication being off.
   _auth.Token=login.Data.Get("token").AsString(""); AuthenticationDisabled=_auth.Token.Length==0;
   Publish(generation,s=>s.Authenticated=true);
   var info=await Run(DeviceOperation.Info,null);
   if(!info.Success) return Fail(generation,ConnectionPhase.Offline,info);
   // An override other than Auto skips detection from the reported model.
   var family=_config.AdapterOverride!=AdapterFamily.Auto?_config.AdapterOverride:Capabilities.Detect(info.Data.Get("model").AsString(""));
   // An unknown model ends the attempt for good: _wanted is cleared, so polling does not retry.
   if(family==AdapterFamily.Auto){ _wanted=false; return Fail(generation,ConnectionPhase.Offline,AdapterResult.Fail(CanonicalError.Unsupported,"Unsupported device model: "+info.Data.Get("model").AsString(""))); }
   Publish(generation,s=>{s.Adapter=family;s.Capabilities=Capabilities.For(family);});
   // These reads go straight through Run inside the connect's own work item. They finish before
   // the phase becomes Online; Refresh would drop them at this point because the phase is still
   // Connecting.
   await RefreshCoreAsync(); await RefreshQsysAsync();
   Publish(generation,s=>s.Connection=ConnectionPhase.Online);
   return login;
  } finally { lock(_sync) if(_connectGeneration==generation) _connectGeneration=-1; }
 }
 /// <summary>
 /// The AuthFailed phase also clears Authenticated; other phases leave Authenticated as it was.
 /// </summary>
 AdapterResult Fail(int generation,ConnectionPhase phase,AdapterResult result){ Publish(generation,s=>{s.Connection=phase;s.Error=result.Error;s.ErrorMessage=result.Message;if(phase==ConnectionPhase.AuthFailed)s.Authenticated=false;}); return result; }

 public void Disconnect(){
  List<Entry> dropped;
  // Raising the generation under the lock makes every later reply and publish of earlier work
  // drop. The entries still queued are taken out here and failed outside the lock.
  lock(_sync){ _wanted=false; _generation++; dropped=new List<Entry>(_queue); _queue.Clear(); }
  // Any entry that Pump is running is no longer in the queue. Its pending send is aborted, and the
  // generation check in Send throws away its reply.
  _transport.Abort(); _auth.Token=null;
  foreach(var e in dropped) Complete(e,AdapterResult.Fail(CanonicalError.Offline,"The session was disconnected."));
  Publish(_generation,s=>{s.Connection=ConnectionPhase.Offline;s.Authenticated=false;s.Error=CanonicalError.None;s.ErrorMessage="";});
 }
 public void RefreshCore(){ Refresh("__core",QueuePriority.Normal,RefreshCoreAsync); }
 public void RefreshQsys(){ Refresh("__qsys",QueuePriority.Normal,RefreshQsysAsync); }
 /// <summary>
 /// Work is queued only while the phase is Online; during Connecting or Offline the request is
 /// dropped silently. ReadQsys only labels the entry, and the work itself runs the reads.
 /// </summary>
 void Refresh(string token,QueuePriority priority,Func<Task> work){ if(_state.Connection==ConnectionPhase.Online) Enqueue(new Entry{Op=DeviceOperation.ReadQsys,Priority=priority,Token=token,Work=async()=>{await work();return AdapterResult.Ok(null);}}); }
 /// <summary>Low-priority reads under internal tokens, so they never pile up.</summary>
 void RefreshInBackground(){ Refresh("__core",QueuePriority.Low,RefreshCoreAsync); Refresh("__qsys",QueuePriority.Low,RefreshQsysAsync); }
 async Task RefreshCoreAsync(){ foreach(var op in CoreReads) await Run(op,null); }
 /// <summary>
 /// N5N6 reads each section of the read table that its work mode allows (not Discover, which
 /// starts a scan), then every family reads all sections at once.
 /// </summary>
 async Task RefreshQsysAsync(){
  if(_state.Adapter==AdapterFamily.N5N6)
   foreach(var read in SectionReads) await Run(read,null);
  await Run(DeviceOperation.ReadQsys,null);
 }
 public void SetPollingInterval(int seconds){
  // Each call disposes the previous timer. Zero or negative seconds, or a disposed session, leave
  // polling off.
  lock(_sync){ _timer?.Dispose(); _timer=seconds>0&&!_disposed?new Timer(_=>Poll(),null,seconds*1000,seconds*1000):null; }
 }
 void Poll(){
  if(!_wanted) return;
  // Repeated polls during an outage do not pile up connects, because Connect is guarded by
  // generation and by its token. AuthFailed is not Offline, and refusal has already cleared
  // _wanted, so the session does not retry bad credentials.
  if(_state.Connection==ConnectionPhase.Offline) Connect();
  else RefreshInBackground();
 }

 public void Execute(DeviceOperation op,JsonValue args,QueuePriority priority,string serialToken,Action<DeviceOperation,AdapterResult> callback){
  var phase=_state.Connection;
  // The Connecting phase is accepted so callers can queue work during the login. That work runs on
  // the same queue as the connect and does not overtake it once the connect has started.
  if(phase!=ConnectionPhase.Online&&phase!=ConnectionPhase.Connecting){ callback?.Invoke(op,AdapterResult.Fail(CanonicalError.Offline,"The device is not connected.")); return; }
  var a=args??JsonValue.Object();
  Enqueue(new Entry{Op=op,Priority=priority,Token=serialToken,Done=callback,Work=async()=>{
   var result=await Run(op,a);
   // A successful write schedules low-priority rereads, so the state catches up with the change.
   if(result.Success&&!QsysOperations.IsRead(op)) RefreshInBackground();
   return result; }});
 }
 void Enqueue(Entry entry){
  Entry replaced=null; bool start;
  lock(_sync){
   if(_disposed){ start=false; replaced=entry; }
   else {
    // An entry without a token never replaces anything.
    int index=entry.Token==null?-1:_queue.FindIndex(x=>x.Token==entry.Token);
    if(index>=0){ replaced=_queue[index]; _queue.RemoveAt(index); }
    entry.Order=_order++; _queue.Add(entry); start=!_running; _running=true; }
  }
  // The replaced entry is completed outside the lock, so its callback cannot hold up other callers
  // or deadlock by queuing again.
  if(replaced!=null) Complete(replaced,AdapterResult.Fail(_disposed?CanonicalError.Offline:CanonicalError.Superseded,"Replaced by a newer request."));
  // Only the caller that changes _running from false to true starts a pump, so at most one pump
  // runs at a time.
  if(start) Task.Run(Pump);
 }
 async Task Pump(){
  while(true){
   Entry entry;
   // For example, entries queued as Low#1, Normal#2, High#3 and Normal#4 run in the order High#3,
   // Normal#2, Normal#4, Low#1. _running is cleared under the same lock as the empty check, so an
   // Enqueue cannot slip in while a pump is about to stop.
   lock(_sync){ if(_queue.Count==0){ _running=false; return; } entry=_queue.OrderByDescending(x=>x.Priority).ThenBy(x=>x.Order).First(); _queue.Remove(entry); }
   AdapterResult result;
   // A work item that throws becomes a Transport failure instead of ending the pump.
   try { result=await entry.Work(); } catch(Exception e) { result=AdapterResult.Fail(CanonicalError.Transport,e.Message); }
   Complete(entry,result);
  }
 }
 /// <summary>
 /// Exceptions thrown by callbacks are swallowed, so one bad callback cannot stop the pump or a
 /// disconnect.
 /// </summary>
 static void Complete(Entry entry,AdapterResult result){ try { entry.Done?.Invoke(entry.Op,result); } catch(Exception) { } }

 /// <summary>
 /// Builds and sends one operation. N5N6 and the connection's own calls go through N6Operations,
 /// with its preflight read first and its verification read after a write; an operation it does
 /// not know falls back to QsysOperations, as does every operation of the other families.
 /// </summary>
 async Task<AdapterResult> Run(DeviceOperation op,JsonValue a){
  // The generation is taken before any await, so a disconnect during the send is detected
  // afterwards.
  int generation=_generation; a=a??JsonValue.Object(); ApiRequest request=null; bool n6=false;
  try {
   // Login and the core reads go to N6Operations for every family, because the family is not yet
   // known when they first run.
   if(_state.Adapter==AdapterFamily.N5N6||op==DeviceOperation.Login||Array.IndexOf(CoreReads,op)>=0){
    var preflight=N6Operations.Preflight(op);
    // Preflight and verification reads call Run directly, inside the same queue entry, and store
    // their data like any other read. A failed preflight returns its failure, and the operation
    // itself is never sent.
    if(preflight.HasValue){ var read=await Run(preflight.Value,null); if(!read.Success) return read; }
    // Only a NotSupportedException whose message is the operation's name means the operation is
    // unknown here, so the request falls back to the generic route. Any other such exception
    // reaches the outer catch and is reported as Unsupported.
    try { request=N6Operations.Build(op,a,_auth,_state); n6=true; } catch(NotSupportedException e) when(e.Message==op.ToString()) { }
   }
   request=request??QsysOperations.Build(op,a,_auth,_state,_realtime);
  } catch(ArgumentException e) { return AdapterResult.Fail(CanonicalError.InvalidParameter,e.Message); }
  catch(NotSupportedException e) { return AdapterResult.Fail(CanonicalError.Unsupported,e.Message); }
  var result=await Send(request,generation);
  if(!result.Success) return result;
  // Reads are stored and never verified.
  if(QsysOperations.IsRead(op)){ Store(generation,op,result.Data); return result; }
  var verification=n6?N6Operations.Verification(op):null;
  if(verification.HasValue){
   var check=await Run(verification.Value,null); if(!check.Success) return check;
   // Verify compares the intended change with the data from the fresh read.
   if(!N6Operations.Verify(op,a,check.Data,_state)) return AdapterResult.Fail(CanonicalError.VerificationFailed,"The device did not confirm the change.");
  }
  return result;
 }
 void Store(int generation,DeviceOperation op,JsonValue data){
  bool live=op==DeviceOperation.ReadQsys&&data.Get("codecRuntime").Kind!=JsonKind.Null;
  Publish(generation,s=>{ var q=JsonValue.Object(); foreach(var x in s.Qsys.ObjectValue) q.Set(x.Key,x.Value);
   if(op==DeviceOperation.ReadQsys) foreach(var x in data.ObjectValue) q.Set(x.Key,x.Value); else q.Set(QsysOperations.Sections[op],data);
   s.Qsys=q; });
  if(live) _lastRealtime=_clock.UtcNow;
 }
 async Task<AdapterResult> Send(ApiRequest request,int generation){
  // The configured language goes out as Accept-Language on every request.
  if(!string.IsNullOrEmpty(_config?.Language)) request.Headers["Accept-Language"]=_config.Language;
  // RunContinuationsAsynchronously keeps the rest of this method off the thread of the transport
  // callback. An exception from Send completes the same task with an empty status, which then maps
  // to Transport.
  var done=new TaskCompletionSource<TransportResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
  try { _transport.Send(request,r=>done.TrySetResult(r)); } catch(Exception e) { done.TrySetResult(new TransportResponse{ErrorMessage=e.Message}); }
  var response=await done.Task;
  // If a disconnect happened while the request was out, the reply is discarded whatever it holds.
  if(generation!=_generation) return AdapterResult.Fail(CanonicalError.Offline,"The session was disconnected.");
  // The checks run in this order: a timeout wins over a TLS failure, and a TLS failure wins over a
  // missing status code (0).
  var error=response.TimedOut?CanonicalError.Timeout:response.TlsFailure?CanonicalError.TlsFailure:response.StatusCode==0?CanonicalError.Transport:CanonicalError.None;
  if(error!=CanonicalError.None){
   var failure=AdapterResult.Fail(error,string.IsNullOrEmpty(response.ErrorMessage)?"The device did not answer.":response.ErrorMessage);
   // A transport failure while Online drops the session to Offline. _wanted is left set, so the
   // next poll reconnects.
   if(_state.Connection==ConnectionPhase.Online) Fail(generation,ConnectionPhase.Offline,failure);
   return failure; }
  if(response.StatusCode==401) return AdapterResult.Fail(CanonicalError.AuthenticationFailed,"The device refused the credentials.");
  if(response.StatusCode==404) return AdapterResult.Fail(CanonicalError.Unsupported,"The device does not offer this operation.");
  JsonValue reply;
  // An empty body counts as malformed, because Parse throws on it; the result is DeviceRejected.
  try { reply=JsonValue.Parse(response.Body??""); } catch(FormatException) { return AdapterResult.Fail(CanonicalError.DeviceRejected,"The device answered HTTP "+response.StatusCode+" without a JSON reply."); }
  // Any status other than 401 or 404 is judged by the body alone. Its code must be 0, and an
  // absent code reads as -1.
  if(reply.Get("code").AsInt(-1)!=0) return AdapterResult.Fail(CanonicalError.DeviceRejected,reply.Get("msg").AsString("The device rejected the request."));
  return AdapterResult.Ok(reply.Get("data"));
 }
 /// <summary>Applies a change to a copy of the state, projects it and publishes it with Revision + 1.</summary>
 void Publish(int generation,Action<CanonicalState> change){
  CanonicalState next;
  // The change runs on a fresh copy under the lock. Projection runs after the change, so the typed
  // parts always match the Qsys sections. The event is raised outside the lock, so handlers may
  // call back into the session.
  lock(_sync){ if(generation!=_generation) return; next=_state.Copy(); change(next); QsysProjection.Project(next); next.Revision=_state.Revision+1; _state=next; }
  StateChanged?.Invoke(next);
 }
 public void Dispose(){
  lock(_sync){ if(_disposed) return; _timer?.Dispose(); _timer=null; }
  // _disposed is set only after Disconnect, so the Offline publish still happens. After that,
  // Enqueue completes new entries at once with Offline, and SetPollingInterval creates no timer.
  Disconnect(); lock(_sync) _disposed=true;
  (_transport as IDisposable)?.Dispose();
 }
}
}
