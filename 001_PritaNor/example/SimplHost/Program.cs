// Plays the SIMPL+ program's part: one TorsarenN6Bridge, every callback printed as Name(arg, arg, ...),
// and each input line "Method arg ..." calls the bridge's public method of that name.
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using PritaNor;

var bridge = new TorsarenN6Bridge();
var print = typeof(Printer).GetMethod(nameof(Printer.Print))!;
foreach (var property in typeof(TorsarenN6Bridge).GetProperties().Where(p => typeof(Delegate).IsAssignableFrom(p.PropertyType)))
{
    var parameters = property.PropertyType.GetMethod("Invoke")!.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
    var values = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
    property.SetValue(bridge, Expression.Lambda(property.PropertyType, Expression.Call(print, Expression.Constant(property.Name), values), parameters).Compile());
}
string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = Printer.Split(line);
    if (words.Count == 0) continue;
    var method = typeof(TorsarenN6Bridge).GetMethods(BindingFlags.Public | BindingFlags.Instance)
        .FirstOrDefault(m => m.Name == words[0] && m.GetParameters().Length == words.Count - 1);
    if (method == null) { Printer.Print("Error", [$"no method {words[0]} with {words.Count - 1} arguments"]); continue; }
    try
    {
        var arguments = method.GetParameters().Select((p, i) => p.ParameterType == typeof(ushort) ? (object)ushort.Parse(words[i + 1]) : words[i + 1]).ToArray();
        var result = method.Invoke(bridge, arguments);
        if (method.ReturnType != typeof(void)) Printer.Print(words[0], [result]);
    }
    catch (Exception e) { Printer.Print("Error", [(e.InnerException ?? e).Message]); }
}
bridge.Dispose();

static class Printer
{
    static readonly object Sync = new();

    public static void Print(string name, object?[] args)
    {
        lock (Sync) Console.WriteLine($"{name}({string.Join(", ", args)})");
    }

    // Words split at spaces; a double quote opens an argument that ends at a quote followed by a space
    // or the end of the line, so JSON with spaces can be given as "{"pgm": 1}".
    public static List<string> Split(string line)
    {
        var words = new List<string>();
        for (int i = 0; i < line.Length;)
        {
            if (line[i] == ' ') { i++; continue; }
            var word = new StringBuilder();
            if (line[i] == '"')
            {
                for (i++; i < line.Length && !(line[i] == '"' && (i + 1 == line.Length || line[i + 1] == ' ')); i++) word.Append(line[i]);
                i++;
            }
            else for (; i < line.Length && line[i] != ' '; i++) word.Append(line[i]);
            words.Add(word.ToString());
        }
        return words;
    }
}
