// Stand-in for the host CAD program that loads the subassemblies: it does not draw a corridor,
// it only loads each named class from Subassembly.dll and makes the host's four calls on it.
using System;
using System.Reflection;

namespace SubassemblyHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Assembly subassemblies = Assembly.Load("Subassembly");
            foreach (string name in args)
            {
                Type type = subassemblies.GetType("Subassembly." + name, true);
                object subassembly = Activator.CreateInstance(type, true);
                foreach (string method in new[] { "GetInputParameters", "GetOutputParameters", "GetLogicalNames", "Draw" })
                {
                    type.GetMethod(method).Invoke(subassembly, null);
                }
            }
        }
    }
}
