/*
 * Models JSON values for request bodies and device replies. Parse reads text into a tree of
 * JsonValue nodes. Readers walk the tree with Get, ArrayValue and ObjectValue, and convert leaves
 * with AsInt, AsString and AsBoolean, which return the given default instead of throwing. Writers
 * build trees with Object, Array, Set and Add, and turn them back into text with ToString. Only
 * the backing field that matches Kind is set, and an accessor for any other kind returns an empty
 * or Null value.
 */
using System.Globalization;
using System.Text;
namespace Torsaren.Crestron.Core {
public enum JsonKind { Null, Boolean, Number, String, Array, Object }
/// <summary>
/// The core's own JSON tree. Get never returns null: an absent key, or a value that is not an
/// object, reads as Null.
/// </summary>
public sealed class JsonValue {
 public JsonKind Kind { get; private set; }
 public double NumberValue { get; private set; }
 bool _boolean; string _text; List<JsonValue> _items; Dictionary<string,JsonValue> _fields;
 JsonValue(JsonKind kind){Kind=kind;}
 public static JsonValue Null()=>new JsonValue(JsonKind.Null);
 /// <summary>
 /// Each call creates a new empty container, never a shared one.
 /// </summary>
 public static JsonValue Object()=>new JsonValue(JsonKind.Object){_fields=new Dictionary<string,JsonValue>()};
 public static JsonValue Array()=>new JsonValue(JsonKind.Array){_items=new List<JsonValue>()};
 /// <summary>
 /// A null string becomes JSON null, not an empty string.
 /// </summary>
 public static JsonValue From(string s)=>s==null?Null():new JsonValue(JsonKind.String){_text=s};
 /// <summary>
 /// Integers are stored as doubles; AsString of From(5) still gives "5".
 /// </summary>
 public static JsonValue From(int n)=>From((double)n);
 public static JsonValue From(double n)=>new JsonValue(JsonKind.Number){NumberValue=n};
 public static JsonValue From(bool b)=>new JsonValue(JsonKind.Boolean){_boolean=b};
 /// <summary>The items of an array; an empty list for any other kind.</summary>
 public List<JsonValue> ArrayValue=>_items??new List<JsonValue>();
 /// <summary>The fields of an object, in insertion order (keys are only ever added or replaced);
 /// empty for any other kind.</summary>
 public Dictionary<string,JsonValue> ObjectValue=>_fields??new Dictionary<string,JsonValue>();
 /// <summary>
 /// A miss returns a new Null node, so nothing done with it affects the parent object; calling Set
 /// on that node throws.
 /// </summary>
 public JsonValue Get(string key){ JsonValue v; return _fields!=null&&key!=null&&_fields.TryGetValue(key,out v)?v:Null(); }
 /// <summary>
 /// An existing key is replaced, a null value is stored as a Null node, and the method returns this
 /// so calls can be chained.
 /// </summary>
 public JsonValue Set(string key,JsonValue value){ if(_fields==null) throw new InvalidOperationException("Not a JSON object."); _fields[key]=value??Null(); return this; }
 public JsonValue Add(JsonValue value){ if(_items==null) throw new InvalidOperationException("Not a JSON array."); _items.Add(value??Null()); return this; }
 /// <summary>
 /// The value is truncated toward zero: 2.9 gives 2, and the text "-3.7" gives -3. Other kinds, and
 /// text that does not parse, give def.
 /// </summary>
 public int AsInt(int def){ if(Kind==JsonKind.Number) return (int)NumberValue; double d; return Kind==JsonKind.String&&double.TryParse(_text,NumberStyles.Float,CultureInfo.InvariantCulture,out d)?(int)d:def; }
 /// <summary>
 /// Numbers use the round-trip "R" format with the invariant culture, so 0.1 gives "0.1" and 5
 /// gives "5" whatever the machine's locale.
 /// </summary>
 public string AsString(string def){ switch(Kind){ case JsonKind.String: return _text; case JsonKind.Number: return NumberValue.ToString("R",CultureInfo.InvariantCulture); case JsonKind.Boolean: return _boolean?"true":"false"; default: return def; } }
 /// <summary>
 /// Only the exact number 1 or 0 and the texts "true", "1", "false" and "0" count as booleans;
 /// values such as 2 or "yes" give def.
 /// </summary>
 public bool AsBoolean(bool def){ switch(Kind){ case JsonKind.Boolean: return _boolean; case JsonKind.Number: return NumberValue==1?true:NumberValue==0?false:def; case JsonKind.String: return _text=="true"||_text=="1"?true:_text=="false"||_text=="0"?false:def; default: return def; } }
 public override string ToString(){ var sb=new StringBuilder(); Write(sb); return sb.ToString(); }
 void Write(StringBuilder sb){
  switch(Kind){
  case JsonKind.Null: sb.Append("null"); break;
  case JsonKind.Boolean: case JsonKind.Number: sb.Append(AsString("")); break;
  case JsonKind.String: Quote(sb,_text); break;
  case JsonKind.Array: sb.Append('['); for(int i=0;i<_items.Count;i++){ if(i>0) sb.Append(','); _items[i].Write(sb);} sb.Append(']'); break;
  // Object keys are written in the dictionary's enumeration order.
  default: sb.Append('{'); bool first=true; foreach(var f in _fields){ if(!first) sb.Append(','); first=false; Quote(sb,f.Key); sb.Append(':'); f.Value.Write(sb);} sb.Append('}'); break; }
 }
 static void Quote(StringBuilder sb,string s){ sb.Append('"'); foreach(char c in s){ switch(c){ case '"': sb.Append("\\\""); break; case '\\': sb.Append("\\\\"); break; case '\n': sb.Append("\\n"); break; case '\r': sb.Append("\\r"); break; case '\t': sb.Append("\\t"); break; default: if(c<0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break; } } sb.Append('"'); }
 /// <summary>Parses one JSON document; anything malformed or trailing throws FormatException.</summary>
 public static JsonValue Parse(string text){ if(text==null) throw new FormatException("No JSON text."); int i=0; var v=ParseValue(text,ref i); Skip(text,ref i); if(i!=text.Length) throw new FormatException("Trailing characters in JSON."); return v; }
 static void Skip(string t,ref int i){ while(i<t.Length&&char.IsWhiteSpace(t[i])) i++; }
 static JsonValue ParseValue(string t,ref int i){
  Skip(t,ref i); if(i>=t.Length) throw new FormatException("Unexpected end of JSON.");
  char c=t[i];
  // Duplicate keys are accepted, and because Set replaces, the last one wins.
  if(c=='{'){ var o=Object(); i++; Skip(t,ref i); if(i<t.Length&&t[i]=='}'){i++;return o;} while(true){ Skip(t,ref i); if(i>=t.Length||t[i]!='"') throw new FormatException("Expected a key."); string k=ParseString(t,ref i); Skip(t,ref i); Expect(t,ref i,':'); o.Set(k,ParseValue(t,ref i)); Skip(t,ref i); if(i<t.Length&&t[i]==','){i++;continue;} Expect(t,ref i,'}'); return o; } }
  if(c=='['){ var a=Array(); i++; Skip(t,ref i); if(i<t.Length&&t[i]==']'){i++;return a;} while(true){ a.Add(ParseValue(t,ref i)); Skip(t,ref i); if(i<t.Length&&t[i]==','){i++;continue;} Expect(t,ref i,']'); return a; } }
  if(c=='"') return From(ParseString(t,ref i));
  // The literals are matched exactly and are case-sensitive, so "True" fails as a number below.
  if(Word(t,ref i,"true")) return From(true); if(Word(t,ref i,"false")) return From(false); if(Word(t,ref i,"null")) return Null();
  // Number characters are gathered loosely and double.TryParse decides whether they form a number.
  // For example, "1e3" gives 1000, while "1-2" fails and throws.
  int start=i; while(i<t.Length&&"+-0123456789.eE".IndexOf(t[i])>=0) i++;
  double d; if(i==start||!double.TryParse(t.Substring(start,i-start),NumberStyles.Float,CultureInfo.InvariantCulture,out d)) throw new FormatException("Invalid JSON value at "+start+".");
  return From(d);
 }
 static bool Word(string t,ref int i,string w){ if(string.CompareOrdinal(t,i,w,0,w.Length)!=0) return false; i+=w.Length; return true; }
 static void Expect(string t,ref int i,char c){ if(i>=t.Length||t[i]!=c) throw new FormatException("Expected '"+c+"' in JSON."); i++; }
 static string ParseString(string t,ref int i){
  var sb=new StringBuilder(); i++;
  // Raw control characters inside a string are kept as they are.
  while(true){ if(i>=t.Length) throw new FormatException("Unterminated JSON string."); char c=t[i++]; if(c=='"') return sb.ToString(); if(c!='\\'){ sb.Append(c); continue; }
   if(i>=t.Length) throw new FormatException("Bad escape."); char e=t[i++];
   switch(e){ case 'n': sb.Append('\n'); break; case 'r': sb.Append('\r'); break; case 't': sb.Append('\t'); break; case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break;
    // Four hex digits become one UTF-16 unit, and a surrogate pair arrives as two escapes that end
    // up side by side. Hex that does not parse makes int.Parse throw FormatException, the same
    // type as the other errors.
    case 'u': if(i+4>t.Length) throw new FormatException("Bad escape."); sb.Append((char)int.Parse(t.Substring(i,4),NumberStyles.HexNumber,CultureInfo.InvariantCulture)); i+=4; break;
    case '"': case '\\': case '/': sb.Append(e); break; default: throw new FormatException("Bad escape."); } }
 }
}
}
