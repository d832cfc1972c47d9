/*
 * Defines the contract between the core and its HTTP layer: a transport is configured once with an
 * endpoint and TLS options, then given requests whose single response comes back through a
 * callback. It also defines the request, response, token, clock and session-settings shapes, and
 * the result type that operations report.
 */
namespace Torsaren.Crestron.Core {
/// <summary>One HTTP exchange with a device; Send answers through the callback exactly once.</summary>
public interface ITransport { void Configure(string endpoint,bool useHttps,bool allowSelfSigned); void Send(ApiRequest request,TransportCallback callback); void Abort(); }
public delegate void TransportCallback(TransportResponse response);
public sealed class ApiRequest { public string Method; public string Path; public string Body; public string ContentType; public readonly Dictionary<string,string> Headers=new Dictionary<string,string>(); }
public sealed class TransportResponse { public int StatusCode; public string Body; public bool TimedOut; public bool TlsFailure; public string ErrorMessage; }
public sealed class AuthContext { public string Token; }
public interface IClock { DateTime UtcNow { get; } }
public sealed class SystemClock : IClock { public DateTime UtcNow=>DateTime.UtcNow; }
public sealed class SessionConfiguration { public string Endpoint; public string Username; public string Password; public bool UseHttps; public bool AllowSelfSignedCertificate; public AdapterFamily AdapterOverride; public string Language; }
public sealed class AdapterResult {
 public bool Success; public CanonicalError Error; public string Message; public JsonValue Data;
 /// <summary>
 /// Ok and Fail never leave Data null (they use JsonValue.Null()) and never leave Message null, so
 /// callers can read both without checks.
 /// </summary>
 public static AdapterResult Ok(JsonValue data)=>new AdapterResult{Success=true,Data=data??JsonValue.Null(),Message=""};
 public static AdapterResult Fail(CanonicalError error,string message)=>new AdapterResult{Error=error,Message=message??"",Data=JsonValue.Null()};
}
}
