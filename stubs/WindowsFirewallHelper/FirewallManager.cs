// Stand-in for the WindowsFirewallHelper package (the Windows Firewall API), for Linux: only the members
// the firewall helper calls (FirewallManager.Instance.Rules, IRule.Name/IsEnable/Direction, FirewallDirection).
// The rules are read from the plain file that the netsh stand-in (stubs/netsh/netsh.exe) keeps: one rule a
// line, tab-separated "name dir(in|out) action enable(yes|no) program"; the file is $WINDOWS_FIREWALL_RULES,
// by default windows-firewall-rules.txt in the temp folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace WindowsFirewallHelper
{
    public enum FirewallDirection
    {
        Inbound,
        Outbound
    }

    public interface IRule
    {
        string Name { get; }
        bool IsEnable { get; }
        FirewallDirection Direction { get; }
    }

    public class FirewallManager
    {
        public static FirewallManager Instance { get; } = new FirewallManager();

        /// <summary>
        /// The rules as they are in the file now; a missing file means no rules.
        /// </summary>
        public IList<IRule> Rules
        {
            get
            {
                var rules = new List<IRule>();
                var path = RulesFilePath;
                if (!File.Exists(path))
                {
                    return rules;
                }

                foreach (var line in File.ReadAllLines(path))
                {
                    var fields = line.Split('\t');
                    if (fields.Length < 4 || fields[0].Length == 0)
                    {
                        continue;
                    }
                    rules.Add(new Rule(fields[0],
                        fields[3].Equals("yes", StringComparison.OrdinalIgnoreCase),
                        fields[1].Equals("out", StringComparison.OrdinalIgnoreCase) ? FirewallDirection.Outbound : FirewallDirection.Inbound));
                }
                return rules;
            }
        }

        private static string RulesFilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("WINDOWS_FIREWALL_RULES");
                return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "windows-firewall-rules.txt") : path;
            }
        }

        private class Rule : IRule
        {
            public Rule(string name, bool isEnable, FirewallDirection direction)
            {
                Name = name;
                IsEnable = isEnable;
                Direction = direction;
            }

            public string Name { get; }
            public bool IsEnable { get; }
            public FirewallDirection Direction { get; }
        }
    }
}
