using System;
using System.Runtime.CompilerServices;
using Xunit;
using Xunit.Abstractions;

namespace Launchers.Tests
{
    public class MasterLauncherProbeTests
    {
        private readonly ITestOutputHelper _out;
        public MasterLauncherProbeTests(ITestOutputHelper o) { _out = o; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object Touch() => LauncherApp.MasterLauncherApp.PathFinder;

        [Fact]
        public void Probe()
        {
            try { var a = new MasterLauncher.Views.PlayAreaViews.PlayArea("x", 2, true); a.TempPlayAreaName = "y"; a.SaveTemporaryChanges(); _out.WriteLine("playarea ok " + a.GetPlayAreaDescription()); }
            catch (Exception e) { _out.WriteLine("playarea " + e.GetType() + e.Message); }
            try { _out.WriteLine("app ok " + Touch()); }
            catch (Exception e) { _out.WriteLine("app " + e.GetType() + e.Message); }
        }
    }
}
