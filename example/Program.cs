using System;
using System.Linq;
using RalvaRex;

namespace Example
{
    /// <summary>
    /// Does the installer's part: Example.exe &lt;class&gt; &lt;method&gt; [arguments…] creates that public
    /// class of the library with its parameterless constructor, calls the method with the arguments
    /// converted to its parameter types and prints what it returns.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            var type = typeof(MaserCore).Assembly.GetExportedTypes().Single(exported => exported.Name == args[0]);
            var method = type.GetMethods().Single(candidate => candidate.Name == args[1] && candidate.GetParameters().Length == args.Length - 2);
            var values = method.GetParameters().Select((parameter, index) => Convert.ChangeType(args[index + 2], parameter.ParameterType)).ToArray();
            Console.WriteLine(method.Invoke(Activator.CreateInstance(type), values));
        }
    }
}
