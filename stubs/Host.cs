// Stand-in for the CAD host program: loads the subassembly library named by its argument and calls it.
namespace Host
{
    using System;
    using System.Reflection;

    internal class Program
    {
        private static void Main(string[] args)
        {
            Type type = Assembly.LoadFrom(args[0]).GetType("Subassembly.BridgeParapet", true);
            object subassembly = Activator.CreateInstance(type);
            foreach (string method in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                type.GetMethod(method).Invoke(subassembly, null);
        }
    }
}
