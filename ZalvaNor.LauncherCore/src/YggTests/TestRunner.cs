/*
 * Console entry point that runs the launcher core suite between a start message and a done
 * message. A failing check throws before "All tests done" is printed.
 */
using System;
using LauncherCore.Testing;

namespace YggTests
{
    class TestRunner
    {
        static void Main(string[] args)
        {
            System.Console.WriteLine("Starting tests");
            TestSuiteLauncherCore.RunAllTests();
            System.Console.WriteLine("All tests done");
        }
    }
}
