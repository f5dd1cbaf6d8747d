/*
 * Marks methods as remote procedure calls and, once per process, maps each marked method to a
 * BifrostMessage number and each number to its ChannelType. The static constructor first loads
 * referenced assemblies carrying an accepted public key token. It then scans loaded assemblies
 * whose full names contain a listed prefix and collects declared instance methods bearing the
 * attribute. Those are sorted by prefix position, type name, method name and parameter types, so
 * the same set of methods yields the same numbers in every process. An explicit message in the
 * attribute is used as given; otherwise the method takes the next free number in its prefix's
 * range. GetBifrostMessage and GetChannelType read the resulting maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZalvaNor.Bifrost
{
    /// <summary>
    /// This attribute can be used with a BifrostRPC
    /// to determine the way to send the RPC and its corresponding BifrostMessage.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RPC : Attribute
    {
        /// <summary>
        /// Delivery channel for this method; Reliable unless a constructor is given another.
        /// </summary>
        public ChannelType Reliability { get; }
        /// <summary>
        /// Zero means no fixed number, and InitializeRPCs then assigns one from the assembly
        /// prefix's range.
        /// </summary>
        public BifrostMessage Message { get; }

        public RPC() : this(ChannelType.Reliable)
        {
            
        }

        /// <summary>
        /// Passes 0 as the message, which selects automatic numbering.
        /// </summary>
        public RPC(ChannelType reliability) : this(reliability, 0)
        {
            
        }

        public RPC(BifrostMessage message) : this(ChannelType.Reliable, message)
        {
            
        }

        public RPC(ChannelType reliability, BifrostMessage message)
        {
            Reliability = reliability;
            Message = message;
        }


        /// <summary>
        /// Returns the <see cref="BifrostMessage"/> that will be send when invoking this method.
        /// </summary>
        /// <param name="info">The method that was marked with the <see cref="RPC"/> attribute.</param>
        /// <returns>That the <see cref="BifrostMessage"/> for the <paramref name="info"/> parameter.</returns>
        public static BifrostMessage GetBifrostMessage(MethodInfo info)
        {
            // Builds the maps on demand if they are still null.
            if (_messageByMethodInfo == null)
            {
                InitializeRPCs();
            }

            // A method without the attribute, or one the scan skips such as a static method, has
            // no entry and raises ArgumentException.
            if (_messageByMethodInfo == null || !_messageByMethodInfo.TryGetValue(info, out var message))
            {
                throw new ArgumentException("Method \"" + info.DeclaringType?.FullName + ":" + info.Name + "\""
                                            + " is not declared as RPC!");
            }

            return message;
        }

        /// <summary>
        /// Returns the <see cref="ChannelType"/> for the <see cref="RPC"/> attribute with the given <see cref="BifrostMessage"/>.
        /// </summary>
        /// <param name="message">The declared <see cref="BifrostMessage"/> in the attribute.</param>
        /// <returns>The type from the <see cref="RPC"/> attribute.</returns>
        public static ChannelType GetChannelType(BifrostMessage message)
        {
            if (_channelTypeByMessage == null)
            {
                InitializeRPCs();
            }

            // A number no scanned method was given has no entry and raises ArgumentException.
            if (_channelTypeByMessage == null || !_channelTypeByMessage.TryGetValue(message, out var type))
            {
                throw new ArgumentException($"BifrostMessage \"{message}\" " + "is not declared as RPC!");
            }

            return type;
        }


        /// <summary>
        /// Lowest number for automatic ids; it equals the start of the first prefix range.
        /// </summary>
        public const ushort MINIMUM_CUSTOM_RPC_MESSAGE_NUMBER = 100;
        public const ushort MAX_RPCS_PER_ASSEMBLY = 255;

        /// <summary>
        /// InitializeRPCs returns early once both maps are non-null.
        /// </summary>
        private static Dictionary<MethodInfo, BifrostMessage> _messageByMethodInfo = null;
        private static Dictionary<BifrostMessage, ChannelType> _channelTypeByMessage = null;

        /// <summary>
        /// Position in this list is the first sort key and selects the id range; names are matched
        /// by substring, and GetPositionInAssemblyOrder takes the first listed prefix the full name
        /// contains.
        /// </summary>
        private static readonly List<string> _assemblyOrder = new List<string> {
                                                                    // start with this for ordering RPCs
                                                                    // RPCs declared inside Bifrost are always first!
                                                                    "Bifrost",

                                                                    // followed by all other assemblies that contain RPC methods
                                                                    "Phantom",
                                                                    "Hux",
                                                                    "ZalvaNor",
                                                                    "Assembly-CSharp",
                                                                    "Vedrfolnir",
                                                                    "Yggdrasil",
                                                                    "Launcher",
                                                                    "BifrostSamsara",
                                                                    "UkiyoBifrost"
                                                                };

        /// <summary>
        /// Public key tokens, in BitConverter's dash-separated hex form, whose assemblies the
        /// reference walk loads.
        /// </summary>
        private static readonly HashSet<string> _ourPublicKeyTokens = new HashSet<string> {"33-F0-97-83-D2-E5-18-24"};

        /// <summary>
        /// Inclusive id range per prefix, 255 values each, laid back to back in the order of
        /// _assemblyOrder so no two ranges overlap.
        /// </summary>
        private static readonly Dictionary<string, Tuple<ushort, ushort>> _idRangeByAssemblyPrefix = new Dictionary<string, Tuple<ushort, ushort>> {
                                                                        {"Bifrost",         new Tuple<ushort, ushort>(100,  354)},
                                                                        {"Phantom",         new Tuple<ushort, ushort>(355,  609)},
                                                                        {"Hux",             new Tuple<ushort, ushort>(610,  864)},
                                                                        {"ZalvaNor",          new Tuple<ushort, ushort>(865,  1119)},
                                                                        {"Assembly-CSharp", new Tuple<ushort, ushort>(1120, 1374)},
                                                                        {"Vedrfolnir",      new Tuple<ushort, ushort>(1375, 1629)},
                                                                        {"Yggdrasil",       new Tuple<ushort, ushort>(1630, 1884)},
                                                                        {"Launcher",        new Tuple<ushort, ushort>(1885, 2139)},
                                                                        {"BifrostSamsara",  new Tuple<ushort, ushort>(2140, 2394)},
                                                                        {"UkiyoBifrost",    new Tuple<ushort, ushort>(2395, 2649)},
                                                                   };

        /// <summary>
        /// Next unused id per prefix; a prefix is absent until its first automatic assignment,
        /// which starts at the range minimum.
        /// </summary>
        private static Dictionary<string, ushort> _nextFreeIdByAssemblyPrefix = new Dictionary<string, ushort>();


        /// <summary>
        /// Runs the scan once, when the type is first used.
        /// </summary>
        static RPC()
        {
            InitializeRPCs();
        }

        private static void InitializeRPCs()
        {
            if (_messageByMethodInfo != null && _channelTypeByMessage != null)
            {
                return;
            }

            var methodInfos = GetRPCInfos();

            // Stops if the method count plus the minimum would reach the 16-bit limit.
            if (MINIMUM_CUSTOM_RPC_MESSAGE_NUMBER + methodInfos.Count >= UInt16.MaxValue)
            {
                throw new Exception(
                    $"Too many RPC commands! Currently {methodInfos.Count} custom RPCs of a maximum of {byte.MaxValue - MINIMUM_CUSTOM_RPC_MESSAGE_NUMBER} custom RPCs.");
            }

            _messageByMethodInfo = new Dictionary<MethodInfo, BifrostMessage>();
            _channelTypeByMessage = new Dictionary<BifrostMessage, ChannelType>();
            // Seeds the loop with the first prefix; since methods arrive sorted by prefix
            // position, the current prefix often stays valid across consecutive methods.
            var currentAssemblyPrefix = _assemblyOrder.First();

            foreach (var info in methodInfos)
            {
                if (info.DeclaringType == null)
                {
                    throw new Exception("RPC " + info.Name + " has no declaring type!");
                }

                // check if assembly is a new assembly
                var assemblyName = info.DeclaringType.Assembly.FullName;
                var matchedAssemblyPrefix = currentAssemblyPrefix;
                // A name still containing the current prefix keeps it without a search; otherwise
                // the first listed prefix it contains is taken, and a name matching none stops
                // initialization.
                if (!assemblyName.Contains(currentAssemblyPrefix))
                {
                    bool found = false;
                    foreach (var assemblyPrefix in _assemblyOrder)
                    {
                        if (assemblyName.Contains(assemblyPrefix))
                        {
                            found = true;
                            // did go to a next assembly
                            matchedAssemblyPrefix = assemblyPrefix;
                            break;
                        }
                    }

                    if (!found)
                    {
                        throw new Exception(assemblyName + " did not match any registered assembly prefix!");
                    }
                }

                // either currentAssmeblyPrefix is same as matchedAssemblyPrefix => same assembly, do nothing
                // or the currentAssemblyPrefix did change => assembly prefix updated
                currentAssemblyPrefix = matchedAssemblyPrefix;


                // extract attribute
                var attribute = info.GetCustomAttribute<RPC>();
                if (attribute == null)
                {
                    throw new ArgumentException();
                }

                // was it defined by the user
                var bifrostMessage = attribute.Message;
                // An explicit number may lie in any range; a second method claiming it throws with
                // both method names.
                if (bifrostMessage != 0)
                {
                    if (_channelTypeByMessage.ContainsKey(bifrostMessage))
                    {
                        var methodInfo = _messageByMethodInfo.FirstOrDefault(pair => pair.Value == bifrostMessage).Key;
                        throw new Exception(
                            $"[RPC] {bifrostMessage} was already defined at \"{methodInfo?.DeclaringType?.FullName}:{methodInfo?.Name}\", duplicate found at \"{info.DeclaringType?.FullName}:{info.Name}\"!");
                    }
                    _messageByMethodInfo.Add(info, bifrostMessage);
                    _channelTypeByMessage.Add(bifrostMessage, attribute.Reliability);
                }
                else
                {
                    // Example: the first automatic method of the first prefix gets 100, the next
                    // 101, and so on.
                    var (minValue, maxValue) = _idRangeByAssemblyPrefix[currentAssemblyPrefix];

                    var nextFreeBifrostMessage = minValue; // always start with minimum
                    if (_nextFreeIdByAssemblyPrefix.ContainsKey(currentAssemblyPrefix))
                    {
                        nextFreeBifrostMessage = _nextFreeIdByAssemblyPrefix[currentAssemblyPrefix];
                    }

                    // Dictionary.Add throws if an earlier explicit message already took this
                    // number.
                    _messageByMethodInfo.Add(info, (BifrostMessage) nextFreeBifrostMessage);
                    _channelTypeByMessage.Add((BifrostMessage) nextFreeBifrostMessage, attribute.Reliability);
                    nextFreeBifrostMessage++;
                    // The check runs after the increment, so assigning a range's last id (354 in
                    // 100 to 354) already throws.
                    if (nextFreeBifrostMessage > maxValue)
                    {
                        throw new IndexOutOfRangeException(
                            $"There are too many RPCs for assembly {assemblyName}! Found more than {MAX_RPCS_PER_ASSEMBLY} RPCs.");
                    }

                    // Stores the advanced counter so the next method of this prefix continues from
                    // it.
                    if (!_nextFreeIdByAssemblyPrefix.ContainsKey(currentAssemblyPrefix))
                    {
                        _nextFreeIdByAssemblyPrefix.Add(currentAssemblyPrefix, nextFreeBifrostMessage);
                    }
                    else
                    {
                        _nextFreeIdByAssemblyPrefix[currentAssemblyPrefix] = nextFreeBifrostMessage;
                    }
                }
            }
        }

        /// <summary>
        /// Logs one line per registered method, in the map's enumeration order.
        /// </summary>
        public static void PrintRPCList()
        {
            if (_messageByMethodInfo == null)
            {
                InitializeRPCs();
            }
            if (_messageByMethodInfo == null)
            {
                throw new Exception("RPCs were not initialized!");
            }

            foreach (var info in _messageByMethodInfo.Keys)
            {
                PrintMethodInfo(info);
            }
        }

        private static void PrintMethodInfo(MethodInfo info)
        {
            // Builds "type : method (parameter types)" and appends the message number and channel
            // type when they are registered.
            var output = info.DeclaringType.FullName + " : " + info.Name + " (";

            var parameters = info.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
            {
                output += parameters[i].ParameterType.FullName;
                if (i < parameters.Length - 1)
                {
                    output += ", ";
                }
            }
            output += ")";

            if (_messageByMethodInfo.TryGetValue(info, out var message))
            {
                output += $" [Msg#:{message}]";

                if (_channelTypeByMessage.TryGetValue(message, out var channelType))
                {
                    output +=  $" [Type:{channelType}]";
                    
                }
            }
            ZalvaNor.Util.Log.LogInfo(output);
        }

        /// <summary>
        /// References are walked breadth-first from the entry assembly, loading only those whose
        /// public key token is listed or is this assembly's own. This forces them into the AppDomain before it is scanned. A
        /// null entry assembly skips the walk and scans only what is already loaded.
        /// </summary>
        private static List<MethodInfo> GetRPCInfos()
        {
            // find all dependend assemblies of the first assembly
            var entry = Assembly.GetEntryAssembly();
            if (entry != null)
            {
                var assembliesToSearch = new List<Assembly> {entry};
                while (assembliesToSearch.Count > 0)
                {
                    var assembly = assembliesToSearch[0];
                    assembliesToSearch.Remove(assembly);
                    var refAssemblies = assembly.GetReferencedAssemblies();
                    foreach (var refAssembly in refAssemblies)
                    {
                        // ignore everything besides us! (our assemblies carry our key, or none where this build is unsigned)
                        var publicKeyToken = BitConverter.ToString(refAssembly.GetPublicKeyToken());
                        if (!_ourPublicKeyTokens.Contains(publicKeyToken) && publicKeyToken != BitConverter.ToString(typeof(RPC).Assembly.GetName().GetPublicKeyToken()))
                        {
                            continue;
                        }
                        var loadedAssembly = Assembly.Load(refAssembly);
                        // Each loaded assembly is queued, so its own references are walked in
                        // turn.
                        assembliesToSearch.Add(loadedAssembly);
                    }
                }
            }

            // Only assemblies whose full name contains a listed prefix are searched, whether the
            // walk loaded them or they were already present; from them only declared instance
            // methods, public or not, are collected, so static methods are never registered.
            var result = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => {
                           foreach (string assemblyPrefix in _assemblyOrder)
                           {
                               if (a.FullName.Contains(assemblyPrefix))
                               {
                                   return true;
                               }
                           }
                           return false;
                       })
                .SelectMany(assembly => assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
                .Where(m => m.GetCustomAttributes(typeof(RPC), false).Length > 0).ToList();

            // Logs each assembly with a matching prefix once, whether or not it holds RPCs.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (string assemblyPrefix in _assemblyOrder)
                {
                    if (assembly.FullName.Contains(assemblyPrefix))
                    {
                        ZalvaNor.Util.Log.LogInfo("[RPC] Loaded RPC assembly: " + assembly.FullName);
                        break;
                    }
                }
            }

            // Sorting makes numbering independent of the order in which assemblies, types and
            // methods were enumerated.
            result.Sort(Comparison);
            return result;
        }

        /// <summary>
        /// Orders by prefix position, then type full name, method name, parameter count and each
        /// parameter type name, all ordinal, so overloads are told apart by their signatures.
        /// </summary>
        private static int Comparison(MethodInfo info1, MethodInfo info2)
        {
            // A method lacking a declaring type compares equal to everything.
            if (info1 == null || info1.DeclaringType == null)
            {
                return 0;
            }

            if (info2 == null || info2.DeclaringType == null)
            {
                return 0;
            }

            var returnValue = GetPositionInAssemblyOrder(info1.DeclaringType.Assembly.FullName).CompareTo(GetPositionInAssemblyOrder(info2.DeclaringType.Assembly.FullName));
            if (returnValue != 0)
            {
                return returnValue;
            }

            returnValue = string.Compare(info1.DeclaringType.FullName, info2.DeclaringType.FullName, StringComparison.Ordinal);
            if (returnValue != 0)
            {
                return returnValue;
            }

            returnValue = string.Compare(info1.Name, info2.Name, StringComparison.Ordinal);
            if (returnValue != 0)
            {
                return returnValue;
            }

            var info1Parameters = info1.GetParameters();
            var info2Parameters = info2.GetParameters();

            // Fewer parameters sort first; Sign keeps the result at -1, 0 or 1.
            returnValue = System.Math.Sign(info1Parameters.Length - info2Parameters.Length);
            if (returnValue != 0)
            {
                return returnValue;
            }

            for (int i = 0; i < info1Parameters.Length; i++)
            {
                returnValue = string.Compare(info1Parameters[i].ParameterType.FullName, info2Parameters[i].ParameterType.FullName, StringComparison.Ordinal);
                if (returnValue != 0)
                {
                    return returnValue;
                }
            }

            return 0;
        }

        /// <summary>
        /// Index of the first listed prefix the name contains, or -1, so an unmatched assembly
        /// sorts before all matched ones.
        /// </summary>
        private static int GetPositionInAssemblyOrder(string fullAssemblyName)
        {
            for (int i = 0; i < _assemblyOrder.Count; i++)
            {
                if (fullAssemblyName.Contains(_assemblyOrder[i]))
                {
                    return i;
                }
            }
            return -1;
        }
    }

}
