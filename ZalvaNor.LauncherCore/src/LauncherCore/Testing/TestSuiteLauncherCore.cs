/*
 * Runs the launcher core test suites; the connector loopback tests are its only suite.
 */
namespace LauncherCore.Testing
{
    public static class TestSuiteLauncherCore
    {
        public static void RunAllTests()
        {
            TestLauncherConnector.RunAllTests();
        }
    }
}
