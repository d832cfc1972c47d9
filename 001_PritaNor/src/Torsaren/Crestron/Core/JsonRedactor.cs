namespace Torsaren.Crestron.Core {
/// <summary>Copies a JSON tree with every value under a secret-naming key replaced by "[redacted]".</summary>
public static class JsonRedactor {
 static readonly string[] Secrets={"password","passwd","token","secret","cookie"};
 public static JsonValue Redact(JsonValue value){
  if(value==null) return JsonValue.Null();
  if(value.Kind==JsonKind.Array){ var a=JsonValue.Array(); foreach(var x in value.ArrayValue) a.Add(Redact(x)); return a; }
  if(value.Kind!=JsonKind.Object) return value;
  var o=JsonValue.Object();
  foreach(var f in value.ObjectValue) o.Set(f.Key,Secrets.Any(s=>f.Key.IndexOf(s,StringComparison.OrdinalIgnoreCase)>=0)?JsonValue.From("[redacted]"):Redact(f.Value));
  return o;
 }
}
}
