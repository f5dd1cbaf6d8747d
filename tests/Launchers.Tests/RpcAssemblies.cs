using System.Runtime.CompilerServices;

namespace Launchers.Tests
{
    /// <summary>
    /// ZalvaNor.Bifrost's RPC numbers the [RPC] methods of the assemblies loaded when it first runs and reads every
    /// type of each assembly whose name holds a listed prefix such as "Launcher". The window types of
    /// the WPF apps (ClientLauncher, MasterLauncher) can't be read here, so the RPC table is built
    /// once when this test assembly loads: with the RPC assemblies loaded, before an app assembly is.
    /// </summary>
    internal static class RpcAssemblies
    {
        [ModuleInitializer]
        internal static void BuildRpcTableBeforeAppAssemblies()
        {
            _ = typeof(ZalvaNor.LauncherCore.Networking.LauncherConnector).Assembly;
            _ = typeof(UkiyoBifrost.UkiyoBifrostWorld).Assembly;
            _ = typeof(ZalvaNor.YggBifrost.Networking.PathFinder).Assembly;
            _ = typeof(ZalvaNor.Belvora.Session.BelvoraSession).Assembly;
            RuntimeHelpers.RunClassConstructor(typeof(ZalvaNor.Bifrost.RPC).TypeHandle);
        }
    }
}
