// STAND-IN for the backend server ("Ygg"), the sign-in and licence service the master launcher talks to,
// which cannot be had here. It is built on the project's own classes: a BifrostWorld server (ZalvaNor.Bifrost) with the
// launcher's handshaker list (one BifrostBaseHandshaker) and application version YggConnector.YggBifrostVersion,
// and ZalvaNor.YggBifrost's YggConnector, which holds the server-side receivers and senders.
//   ZalvaNor.YggBackend <port> <accountsFile> <dataFolder> <expectedLauncherVersion, e.g. 1.1.1>
// - accountsFile: one account a line, "<mail> <password>". Mail/password logins are answered from it, with the
//   expected launcher version; token logins are always invalid (it issues no tokens, since it makes no licences).
// - The handshake is completed when the launcher sends HandshakeSuccess (39) after its login.
// - Session chunks are joined and stored as <dataFolder>/Sessions/<time>_<requestId>.session, log chunks as
//   <dataFolder>/Logs/<name>.zip; each is answered with success. Log uploads are granted to known mails only.
// - Download links: <dataFolder>/Downloads/<GameType>/ holds Version.txt ("1.2.3"), <GameType>.zip and
//   HashTable.dat; the answer is that version and http://127.0.0.1:<httpPort>/Downloads/<GameType>/... URLs,
//   served from <dataFolder>/Downloads by an HttpListener on loopback (a free port, printed at start).
// - Game data: the bytes of <dataFolder>/GameData.dat (none: no versions); location: <dataFolder>/LocationName.txt.
// - Deactivate is answered with true; launcher closed is logged.
// - Every licence request is refused with LicenseGenerationError.LicenseeNotFound: it never makes a licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Bifrost;
using ZalvaNor.Bifrost.Handshake;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;

namespace ZalvaNor.YggBackend
{
    public class YggBackend
    {
        private readonly Dictionary<string, string> _passwordByMail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string _dataFolder;
        private readonly SerializableVersion _expectedLauncherVersion;
        private readonly BifrostBaseHandshaker _handshaker = new BifrostBaseHandshaker();
        private readonly YggConnector _connector = new YggConnector();
        private readonly Dictionary<(string, ulong), byte[][]> _sessionChunks = new Dictionary<(string, ulong), byte[][]>();
        private readonly Dictionary<(string, ulong), byte[][]> _logChunks = new Dictionary<(string, ulong), byte[][]>();
        private readonly HttpListener _http = new HttpListener();
        private readonly BifrostWorld _world;

        public ushort HttpPort { get; }

        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: ZalvaNor.YggBackend <port> <accountsFile> <dataFolder> <expectedLauncherVersion, e.g. 1.1.1>");
                return 1;
            }

            var version = args[3].Split('.').Select(ushort.Parse).ToArray();
            var backend = Start(ushort.Parse(args[0]), args[1], args[2], new SerializableVersion(version[0], version[1], version[2]));
            Console.WriteLine($"[YggBackend] Listening on port {args[0]}, serving downloads on http://127.0.0.1:{backend.HttpPort}/ (Ctrl+C ends it)");

            var exit = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; exit.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => exit.Set();
            exit.WaitOne();
            backend.Close();
            return 0;
        }

        /// <summary>
        /// Starts the backend on the port and returns it; Close ends it.
        /// </summary>
        public static YggBackend Start(ushort port, string accountsFile, string dataFolder, SerializableVersion expectedLauncherVersion)
        {
            // ZalvaNor.Bifrost's RPC numbers the bare [RPC] methods (nine of them in YggConnector) by the assemblies
            // loaded when it first runs. UkiyoBifrost shares their number range and is loaded in the
            // master launcher, so it is loaded here too, before the world is made.
            _ = typeof(UkiyoBifrost.UkiyoBifrostWorld).Assembly;
            return new YggBackend(port, accountsFile, dataFolder, expectedLauncherVersion);
        }

        private YggBackend(ushort port, string accountsFile, string dataFolder, SerializableVersion expectedLauncherVersion)
        {
            foreach (string line in File.ReadAllLines(accountsFile))
            {
                string[] parts = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                    _passwordByMail[parts[0]] = parts[1].Trim();
            }

            _dataFolder = Path.GetFullPath(dataFolder);
            _expectedLauncherVersion = expectedLauncherVersion;

            _world = new BifrostWorld("YggBackend", YggConnector.YggBifrostVersion, new List<IShakeHands> { _handshaker });
            _connector.RegisterRPCs(_world.Network);
            _connector.OnNetworkValidateEmailPasswordLoginAction.Listener.RegisterMasterListener(OnMailPasswordLogin);
            _connector.OnNetworkTokenLoginAction.Listener.RegisterMasterListener((sender, requestId, token) =>
                _connector.SendLoginAnswer(sender, requestId, false, _expectedLauncherVersion));
            _connector.OnHandshakeSuccessAction.Listener.RegisterMasterListener(sender => _handshaker.CompleteHandshake(sender, true));
            _connector.OnNetworkUploadSessionDataAction.Listener.RegisterMasterListener(OnSessionChunk);
            _connector.OnSessionUploadFinishedAction.Listener.RegisterMasterListener((sender, token, mail, successful) =>
                _connector.SendSessionUploadFinishedResponse(sender, true));
            _connector.LogsReadyForUploadReceivedAction.Listener.RegisterMasterListener((sender, token, mail) =>
                _connector.SendLogUploadResponse(sender, mail != null && _passwordByMail.ContainsKey(mail)));
            _connector.LogChunkReceivedAction.Listener.RegisterMasterListener(OnLogChunk);
            _connector.OnDownloadLinkRequestAction.Listener.RegisterMasterListener(OnDownloadLinkRequest);
            _connector.OnNetworkGameDataRequestReceivedAction.Listener.RegisterMasterListener((sender, token) =>
                _connector.SendGameData(sender, ReadBytes("GameData.dat")));
            _connector.OnNetworkRequestLocationNameAction.Listener.RegisterMasterListener((sender, token) =>
                _connector.SendLocationName(sender, File.Exists(DataPath("LocationName.txt")) ? File.ReadAllText(DataPath("LocationName.txt")).Trim() : ""));
            _connector.OnNetworkDeactivateLauncherAction.Listener.RegisterMasterListener((sender, token) =>
                _connector.SendDeactivateLauncherResponse(sender, true));
            _connector.OnLauncherClosedAction.Listener.RegisterMasterListener((sender, token, mail) =>
                Log.LogInfo($"[YggBackend] Launcher of {mail} closed"));
            _connector.OnNetworkRequestNewLicenseAction.Listener.RegisterMasterListener((sender, hardwareId, launcherId, lastToken, mail, pcName) =>
                _connector.SendLicenseData(sender, new byte[0], (byte)LicenseGenerationError.LicenseeNotFound));
            _world.StartServer(port, false);

            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            HttpPort = (ushort)((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            _http.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
            _http.Start();
            new Thread(ServeFiles) { IsBackground = true }.Start();
        }

        public void Close()
        {
            _http.Close();
            _world.CloseWorld();
        }

        private void OnMailPasswordLogin(BifrostClient sender, ulong requestId, string mail, string password)
        {
            bool valid = mail != null && _passwordByMail.TryGetValue(mail, out var known) && known == password;
            Log.LogInfo($"[YggBackend] Login of {mail}: {(valid ? "valid" : "invalid")}");
            _connector.SendLoginAnswer(sender, requestId, valid, _expectedLauncherVersion);
        }

        private void OnSessionChunk(BifrostClient sender, ulong requestId, byte[] token, string mail, byte[] chunk, uint number, uint total)
        {
            byte[] session = AddChunk(_sessionChunks, mail, requestId, chunk, number, total);
            if (session == null) return;
            Directory.CreateDirectory(DataPath("Sessions"));
            File.WriteAllBytes(DataPath($"Sessions/{DateTime.UtcNow:yyyy-MM-dd_HH.mm.ss}_{requestId}.session"), session);
            _connector.SendSessionUploadResponse(sender, requestId, true);
        }

        private void OnLogChunk(BifrostClient sender, ulong requestId, string name, byte[] token, string mail, byte[] chunk, uint number, uint total)
        {
            byte[] log = AddChunk(_logChunks, mail, requestId, chunk, number, total);
            if (log == null) return;
            Directory.CreateDirectory(DataPath("Logs"));
            File.WriteAllBytes(DataPath($"Logs/{Path.GetFileName(name)}.zip"), log);
            _connector.SendLogUploadSuccessMessage(sender, requestId, true);
        }

        /// <summary>
        /// Receivers run on pool threads, so chunks may come in any order; returns the joined bytes once
        /// all are in, else null. Uploads are told apart by mail and request id: a BifrostClient's hash changes
        /// when its ports are registered at the end of the handshake, so it can't be a key.
        /// </summary>
        private static byte[] AddChunk(Dictionary<(string, ulong), byte[][]> chunksByRequest, string mail, ulong requestId, byte[] chunk, uint number, uint total)
        {
            lock (chunksByRequest)
            {
                if (!chunksByRequest.TryGetValue((mail, requestId), out var chunks))
                    chunksByRequest[(mail, requestId)] = chunks = new byte[total][];
                chunks[number - 1] = chunk;
                if (chunks.Any(c => c == null)) return null;
                chunksByRequest.Remove((mail, requestId));
                return chunks.SelectMany(c => c).ToArray();
            }
        }

        private void OnDownloadLinkRequest(BifrostClient sender, ulong requestId, byte[] token, string mail, GameType game, byte dlcType)
        {
            string versionFile = DataPath($"Downloads/{game}/Version.txt");
            var version = SerializableVersion.INVALID_VERSION;
            if (File.Exists(versionFile))
            {
                var parts = File.ReadAllText(versionFile).Trim().Split('.').Select(ushort.Parse).ToArray();
                version = new SerializableVersion(parts[0], parts[1], parts[2]);
            }
            string url = $"http://127.0.0.1:{HttpPort}/Downloads/{game}/";
            _connector.SendDownloadLink(sender, requestId, version, url + $"{game}.zip", url + "HashTable.dat");
        }

        private void ServeFiles()
        {
            while (_http.IsListening)
            {
                HttpListenerContext context;
                try { context = _http.GetContext(); }
                catch (Exception) { return; }

                // Each request on its own: the master launcher leaves one response unread while it asks for ranges.
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                string path = Path.GetFullPath(DataPath(Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'))));
                bool served = path.StartsWith(DataPath("Downloads") + Path.DirectorySeparatorChar) && File.Exists(path);
                context.Response.StatusCode = served ? 200 : 404;
                if (served)
                {
                    using (var file = File.OpenRead(path))
                    {
                        // The master launcher fetches games in ranges ("bytes=<first>-<last>"), one per hash table line.
                        string range = context.Request.Headers["Range"];
                        if (range != null && range.StartsWith("bytes="))
                        {
                            string[] bounds = range.Substring(6).Split('-');
                            long first = long.Parse(bounds[0]);
                            long last = bounds[1].Length > 0 ? System.Math.Min(file.Length - 1, long.Parse(bounds[1])) : file.Length - 1;
                            byte[] content = new byte[System.Math.Max(0, last - first + 1)];
                            file.Position = first;
                            file.ReadExactly(content);
                            context.Response.StatusCode = 206;
                            context.Response.Headers["Content-Range"] = $"bytes {first}-{last}/{file.Length}";
                            context.Response.ContentLength64 = content.Length;
                            context.Response.OutputStream.Write(content);
                        }
                        else
                        {
                            context.Response.ContentLength64 = file.Length;
                            file.CopyTo(context.Response.OutputStream);
                        }
                    }
                }
                context.Response.Close();
            }
            catch (Exception e)
            {
                Log.LogWarning($"[YggBackend] Serving {context.Request.Url} failed: {e.Message}");
            }
        }

        private string DataPath(string relativePath) => Path.Combine(_dataFolder, relativePath);

        private byte[] ReadBytes(string relativePath) => File.Exists(DataPath(relativePath)) ? File.ReadAllBytes(DataPath(relativePath)) : new byte[0];
    }
}
