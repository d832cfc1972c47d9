// Stand-in for the Crestron SDK type Crestron.SimplSharp.SimplSharpString, which exists only on a
// control processor: it carries the text a SIMPL+ program receives, made from a string and read back.
namespace Crestron.SimplSharp
{
    public sealed class SimplSharpString
    {
        readonly string _value;
        public SimplSharpString(string value) { _value = value ?? string.Empty; }
        public static implicit operator SimplSharpString(string value) { return new SimplSharpString(value); }
        public override string ToString() { return _value; }
    }
}
