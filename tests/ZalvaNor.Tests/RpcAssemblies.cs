using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// ZalvaNor.Bifrost's RPC numbers the [RPC] methods of the assemblies loaded when it first runs (its walk from
    /// the entry assembly only follows signed assemblies). This loads the project assemblies beside
    /// the tests before any test runs, so every test sees the same numbering.
    /// </summary>
    internal static class RpcAssemblies
    {
        [ModuleInitializer]
        internal static void LoadProjectAssemblies()
        {
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (name.StartsWith("ZalvaNor") || name == "UkiyoBifrost")
                {
                    Assembly.Load(AssemblyName.GetAssemblyName(file));
                }
            }
        }
    }
}
