/*
 * Checks that every resource key the master launcher's C# and XAML sources look up is declared in
 * App.xaml, and that every packed image path they name is among the app assembly's compiled
 * resources. SourceRoot finds the sources from the test's output directory, the test loads the
 * declared keys and packed entry names into two sets, then scans each source file with regexes and
 * gathers every unmatched reference into one list, so a single run reports all of them.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace Launchers.Tests
{
    /// <summary>
    /// The master launcher looks up its images and styles by key (FindResource in the code,
    /// StaticResource/DynamicResource in the XAML) and loads PNGs from pack://application:,,,/images/;
    /// a missing key throws when the window or view opens. Read from the repository's files, since
    /// WPF can't run here.
    /// </summary>
    public class MasterLauncherResourcesTests
    {
        /// <summary>
        /// Climbs parent directories until one holds Launcher.sln; if none does, dir ends as null
        /// past the filesystem root and Assert.NotNull fails the test before Path.Combine is
        /// reached.
        /// </summary>
        private static string SourceRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Launcher.sln")))
            {
                dir = dir.Parent;
            }
            Assert.NotNull(dir);
            return Path.Combine(dir.FullName, "MasterLauncher", "src");
        }

        [Fact]
        public void EveryLookedUpResourceIsDefined()
        {
            string src = SourceRoot();
            string appDir = Path.Combine(src, "LauncherApp");
            // Only keys declared in App.xaml count, so a key that is looked up but defined in any
            // other file is reported missing.
            HashSet<string> defined = Regex.Matches(File.ReadAllText(Path.Combine(appDir, "App.xaml")), "x:Key=\"([^\"]+)\"")
                .Select(m => m.Groups[1].Value).ToHashSet();
            // pack://application:,,,/ resolves from the app assembly's "<name>.g.resources".
            HashSet<string> packed = new HashSet<string>();
            using (Stream stream = typeof(LauncherApp.Logic.SimpleHttpServer).Assembly.GetManifestResourceStream("MasterLauncher.g.resources"))
            using (ResourceReader reader = new ResourceReader(stream))
            {
                foreach (DictionaryEntry entry in reader)
                {
                    packed.Add((string)entry.Key);
                }
            }

            List<string> missing = new List<string>();
            IEnumerable<string> files = Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains("/obj/") && !f.Contains("/bin/"));
            foreach (string file in files)
            {
                string text = File.ReadAllText(file);
                // Group 1 takes a literal key in FindResource("key"); group 2 takes the key of
                // {StaticResource key} or {DynamicResource key}, limited to letters, digits,
                // underscores and dots. Keys built at runtime are not seen.
                foreach (Match m in Regex.Matches(text, "FindResource\\(\\s*\"([^\"]+)\"\\s*\\)|\\{(?:Static|Dynamic)Resource\\s+([A-Za-z0-9_.]+)\\s*\\}"))
                {
                    // Exactly one group succeeds per match: {DynamicResource Accent.Brush} leaves
                    // group 1 unmatched and yields "Accent.Brush".
                    string key = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                    if (!defined.Contains(key))
                    {
                        missing.Add($"{Path.GetFileName(file)}: {key}");
                    }
                }
                foreach (Match m in Regex.Matches(text, "pack://application:,,,/(images/[^\"]+)"))
                {
                    // The path is lowercased before lookup, so "images/Logo.png" is checked as
                    // "images/logo.png".
                    if (!packed.Contains(m.Groups[1].Value.ToLowerInvariant()))
                    {
                        missing.Add($"{Path.GetFileName(file)}: {m.Groups[1].Value}");
                    }
                }
            }

            // Failure shows every collected "file: key" entry at once.
            Assert.Empty(missing);
        }
    }
}
