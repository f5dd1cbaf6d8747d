/*
 * YggLink starts the backend on a free loopback port with an account file and data folder under a
 * temporary root, connects a BifrostWorld to it through MasterClientConnector, and waits until
 * OnBackendConnected has built the BackendConnectionManager and LoginValidator. LogIn sends mail
 * and password and, when the answer is valid and names LauncherVersion, completes the handshake
 * the handshaker started and reports success to the backend. The tests use the link to check login
 * answers, that a download link serves the stored game file, and that session data sent in chunks
 * is stored whole. Dispose closes connector, world and backend and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Bifrost;
using ZalvaNor.Bifrost.Handshake;
using ZalvaNor.Serialization;
using ZalvaNor.YggBifrost.Networking;
using YggBackendStandIn = ZalvaNor.YggBackend.YggBackend;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// The stand-in backend on a free loopback port, and the master launcher's side joined as MasterLauncher joins it:
    /// BackendWorld with the Ygg handshaker, MasterClientConnector, and on connection
    /// BackendConnectionManager.RegisterRPCs and a LoginValidator.
    /// </summary>
    internal sealed class YggLink : IDisposable
    {
        /// <summary>
        /// Given to the backend at start and compared with each login answer, so a login for the
        /// known account names this version and completes the handshake.
        /// </summary>
        public static readonly SerializableVersion LauncherVersion = new SerializableVersion(1, 1, 1);
        public const string Mail = "master@arcade.test";
        public const string Password = "open sesame";

        /// <summary>
        /// Each link gets its own Guid-named root, so two links never share accounts or data.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ygg-" + Guid.NewGuid().ToString("N"));
        public readonly string DataFolder;
        public readonly YggBackendStandIn Backend;
        public readonly BifrostWorld World;
        public readonly BifrostBaseHandshaker Handshaker = new BifrostBaseHandshaker();
        /// <summary>
        /// The BackendConnectionManager is built with this manager; the world keeps a separate one
        /// of its own.
        /// </summary>
        public readonly SerializerManager SerializerManager = new SerializerManager();
        public BackendConnectionManager Connection { get; private set; }
        public LoginValidator Validator { get; private set; }

        private readonly MasterClientConnector _connector;
        private BifrostClient _handshakeClient;

        /// <param name="ownConnector">registered on the launcher's network before the connection manager, which
        /// then receives every answer; only its senders are used</param>
        public YggLink(YggConnector ownConnector = null)
        {
            DataFolder = Path.Combine(Root, "data");
            Directory.CreateDirectory(DataFolder);
            string accounts = Path.Combine(Root, "accounts.txt");
            // One "mail password" line makes Mail the only known account.
            File.WriteAllText(accounts, $"{Mail} {Password}\n");
            ushort port = BifrostTests.FreePort();
            Backend = YggBackendStandIn.Start(port, accounts, DataFolder, LauncherVersion);

            // The Belvora serializers are hooked up on both managers before the connector starts,
            // so they are in place when OnBackendConnected runs.
            BelvoraSerializer.HookupSerializers(SerializerManager);
            World = new BifrostWorld("BackendWorld", YggConnector.YggBifrostVersion, new List<IShakeHands> { Handshaker });
            BelvoraSerializer.HookupSerializers(World.SerializerManager);
            ownConnector?.RegisterRPCs(World.Network);
            // The client reported at handshake start is kept because LogIn needs it to complete
            // the handshake later.
            Handshaker.StartHandshakeAction.Listener.RegisterMasterListener(client => _handshakeClient = client);
            _connector = new MasterClientConnector("127.0.0.1", port, World, OnBackendConnected, 0f, 10);
            try
            {
                // Validator is assigned last in OnBackendConnected, so once it is non-null
                // Connection is set too; the wait lasts up to 10 s.
                BifrostTests.WaitUntil(() => Validator != null, "connected to the backend", 10000);
            }
            catch
            {
                // On timeout the connector, world and backend already started are closed before
                // the exception goes on to the test.
                Dispose();
                throw;
            }
        }

        private void OnBackendConnected()
        {
            // Runs once the connector has reached the backend; Connection is set before Validator
            // because the constructor waits on Validator alone.
            var connection = new BackendConnectionManager(SerializerManager);
            connection.RegisterRPCs(World.Network, World.Network.MasterClient);
            Connection = connection;
            Validator = new LoginValidator(connection);
        }

        /// <summary>
        /// As the login view: an answer naming this launcher's version completes the handshake and tells the
        /// backend so.
        /// </summary>
        public (bool valid, SerializableVersion expectedVersion) LogIn(string mail, string password)
        {
            var answer = new TaskCompletionSource<(bool, SerializableVersion)>();
            Validator.LoginWithMailAndPwd(mail, password, (valid, version) => answer.TrySetResult((valid, version)));
            var (isValid, expectedVersion) = Await(answer);
            // A valid answer naming another version leaves the handshake open; the caller still
            // gets the expected version back.
            if (isValid && LauncherVersion.Equals(expectedVersion))
            {
                // Waits until the handshaker has reported its client, which CompleteHandshake
                // needs.
                BifrostTests.WaitUntil(() => _handshakeClient != null, "handshake start");
                Handshaker.CompleteHandshake(_handshakeClient, true);
                Connection.SendHandshakeSuccess();
            }
            return (isValid, expectedVersion);
        }

        public static T Await<T>(TaskCompletionSource<T> answer)
        {
            // Fails the test after 10 s instead of blocking forever; once the wait succeeds,
            // reading Result does not block.
            Assert.True(answer.Task.Wait(10000), "no answer within 10 s");
            return answer.Task.Result;
        }

        public void Dispose()
        {
            _connector.Close();
            World.CloseWorld();
            Backend.Close();
            // An IOException while deleting is ignored, so a file still held open does not fail a
            // test that has otherwise passed.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    [Collection("SerializerManager")]
    public class YggBackendTests
    {
        [Fact]
        public void KnownAccountLogsInWithTheExpectedVersionAndTheHandshakeCompletes()
        {
            using var link = new YggLink();

            var (valid, expectedVersion) = link.LogIn(YggLink.Mail, YggLink.Password);
            Assert.True(valid);
            Assert.Equal(YggLink.LauncherVersion, expectedVersion);
            BifrostTests.WaitUntil(() => link.World.Network.MasterClient.ConnectionState == BifrostClient.ConnectionStatus.Connected,
                "launcher side Connected");

            // A wrong password gives valid false, so LogIn skips the handshake step.
            Assert.False(link.LogIn(YggLink.Mail, "wrong password").valid);
            var tokenAnswer = new TaskCompletionSource<bool>();
            // An unknown token is refused as well.
            link.Validator.LoginWithToken(new byte[] { 1, 2, 3 }, (isValid, version) => tokenAnswer.TrySetResult(isValid));
            Assert.False(YggLink.Await(tokenAnswer));
        }

        [Fact]
        public void DownloadLinkNamesAUrlThatServesTheFile()
        {
            using var link = new YggLink();
            link.LogIn(YggLink.Mail, YggLink.Password);
            string gameFolder = Path.Combine(link.DataFolder, "Downloads", "Huxley1");
            Directory.CreateDirectory(gameFolder);
            // The version in Version.txt is the one the backend reports, read back below as 2.3.4.
            File.WriteAllText(Path.Combine(gameFolder, "Version.txt"), "2.3.4");
            byte[] game = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(gameFolder, "Huxley1.zip"), game);

            var answer = new TaskCompletionSource<(string, string, SerializableVersion)>();
            // The hash table URL in the answer is not checked.
            link.Connection.GetDownloadLinksAndVersion(null, YggLink.Mail, GameType.Huxley1, DlcType.FullGame,
                (gameUrl, hashTableUrl, version) => answer.TrySetResult((gameUrl, hashTableUrl, version)));
            var (url, _, gameVersion) = YggLink.Await(answer);

            Assert.Equal(new SerializableVersion(2, 3, 4), gameVersion);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Fetches the returned URL over HTTP and requires the same 3000 bytes as the stored
            // file.
            Assert.Equal(game, http.GetByteArrayAsync(url).Result);
        }

        [Fact]
        public void SessionSentInChunksIsStoredWhole()
        {
            using var link = new YggLink();
            link.LogIn(YggLink.Mail, YggLink.Password);
            // UploadManager reads the session list from the Windows registry (PathFinder.GetSessionsFromRegistry)
            // before it sends, so the session goes out from the connection manager as UploadManager sends it.
            byte[] session = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();

            var uploaded = new TaskCompletionSource<bool>();
            // A fresh id from GetFreeRequestId tags this upload; the callback gets whether the
            // backend accepted it.
            link.Connection.UploadSessionData(link.Connection.GetFreeRequestId(), null, YggLink.Mail, session, ok => uploaded.TrySetResult(ok));
            Assert.True(YggLink.Await(uploaded));
            // Exactly one file must exist in Sessions, holding the 2500 bytes in order, which
            // shows the chunks were joined whole.
            Assert.Equal(session, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.Combine(link.DataFolder, "Sessions")))));

            var finished = new TaskCompletionSource<bool>();
            // The success message is sent only after the data is stored, and its callback must
            // report true as well.
            link.Connection.SendSessionUploadSuccessMessage(null, YggLink.Mail, ok => finished.TrySetResult(ok));
            Assert.True(YggLink.Await(finished));
        }
    }
}
