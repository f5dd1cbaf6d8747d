/*
 * Holds the launcher's process-wide state as static members of the WPF application class: version
 * constants, a launcher Bifrost world and a backend Bifrost world, and a set of services that are
 * mostly built lazily on first property access. Each getter pulls in its own dependencies, so
 * touching RunningGamesManager, for example, also creates UploadManager, GameHandler,
 * LicenseHandler and SerializerManager. Backend state enters through RegisterBackendConnection. It
 * stores the connection, builds a LoginValidator and updates any upload or download manager
 * already created. Only then does it flip IsConnectedToBackend, whose setter notifies the launcher
 * window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using ZalvaNor.Bifrost;
using ZalvaNor.Serialization;

using ZalvaNor.YggBifrost.Networking;

using ZalvaNor.Bifrost.Handshake;
using ZalvaNor.Util;

using MasterLauncher.Network;
using LauncherApp.Logic;
using ZalvaNor.Belvora.Serialization;

using ZalvaNor.Belvora;
using MasterLauncher.Logic;
using ZalvaNor.LauncherCore.Util;
using MasterLauncher.Views.PlayAreaViews;
using System.Runtime.CompilerServices;
using MasterLauncher.Logic.YggBifrost;

namespace LauncherApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class MasterLauncherApp : Application
    {
        #region Config vars

        public static bool DisableBackendReconnect = false;

        /// <summary>
        /// This is the version of the MasterLauncher. Increment this when new features are added or problems are fixed.
        /// </summary>
        public readonly static SerializableVersion MasterLauncherVersion = new SerializableVersion(1, 1, 1);

        /// <summary>
        /// Expected version of ClientLauncher by this version of MasterLauncher
        /// </summary>
        public readonly static SerializableVersion ExpectedClientLauncherVersion = new SerializableVersion(1, 1, 0);

        #endregion

        public static ContentControl LauncherContentControl = null;

        private static BifrostWorld _launcherWorld = null;
        /// <summary>
        /// Created on first read with the launcher Bifrost version and LauncherBifrostHandshaker as
        /// its only handshaker; later reads return the same instance.
        /// </summary>
        public static BifrostWorld LauncherWorld
        {
            get
            {
                if (_launcherWorld is null)
                {
                    _launcherWorld = new BifrostWorld(
                        "LauncherWorld",
                        ZalvaNor.LauncherCore.Networking.LauncherConnector.LAUNCHER_BIFROST_VERSION,
                        new List<IShakeHands>
                        {
                            LauncherBifrostHandshaker
                        });

                    // Only this world turns on keepalive for incoming connections; BackendWorld
                    // leaves that setting alone.
                    _launcherWorld.Network.UseKeepaliveForIncommingConnections = true;

                    // The same Belvora serializers are hooked into each world, so both can exchange
                    // session data.
                    BelvoraSerializer.HookupSerializers(_launcherWorld.SerializerManager);
                }

                return _launcherWorld;
            }
        }

        private static BifrostWorld _backendWorld = null;
        /// <summary>
        /// Built on first read like LauncherWorld, but with the Ygg Bifrost version and
        /// YggHandshaker as its only handshaker.
        /// </summary>
        public static BifrostWorld BackendWorld
        {
            get
            {
                if (_backendWorld is null)
                {
                    _backendWorld = new BifrostWorld(
                        "BackendWorld",
                        YggConnector.YggBifrostVersion,
                        new List<IShakeHands>
                        {
                            YggHandshaker
                        }
                    );
                    BelvoraSerializer.HookupSerializers(_backendWorld.SerializerManager);
                }

                return _backendWorld;
            }
        }


        /// <summary>
        /// The setter acts on every assignment, even when the value does not change, so assigning
        /// false twice sends LostBackendConnection twice; with no LauncherWindow set, the flag
        /// still changes but nobody is notified.
        /// </summary>
        public static bool IsConnectedToBackend
        {
            get => _isConnectedToBackend;
            set
            {
                _isConnectedToBackend = value;
                if (_isConnectedToBackend)
                {
                    LauncherWindow?.AppChanges.Invoke(MasterLauncher.AppUpdates.ConnectedToBackend);
                }
                else
                {
                    LauncherWindow?.AppChanges.Invoke(MasterLauncher.AppUpdates.LostBackendConnection);
                    // Losing the connection also drops the stored manager, so
                    // BackendConnectionManager reads null until RegisterBackendConnection stores a
                    // new one.
                    BackendConnectionManager = null;
                }
            }
        }

        public static bool ReachedMainView = false;

        public static ushort GmClientId = 1;




        private static BelvoraGameAnalyzer? _belvoraGameAnalyzer = null;
        /// <summary>
        /// Built on first read from the shared SerializerManager, which is created at that moment
        /// if needed.
        /// </summary>
        public static BelvoraGameAnalyzer BelvoraGameAnalyzer
        {
            get
            {
                if (_belvoraGameAnalyzer is null)
                {
                    _belvoraGameAnalyzer = new BelvoraGameAnalyzer(SerializerManager);
                }

                return _belvoraGameAnalyzer;
            }
        }

        private static GameInstaller? _gameInstaller = null;
        /// <summary>
        /// GameInstaller needs GameHandler, so first access here also creates GameHandler and,
        /// through it, LicenseHandler and SerializerManager.
        /// </summary>
        public static GameInstaller GameInstaller
        {
            get
            {
                if (_gameInstaller is null)
                {
                    _gameInstaller = new GameInstaller(PathFinder, GameHandler);
                }

                return _gameInstaller;
            }
        }

        /// <summary>
        /// Static initializers run in text order, so ComputerManager must stay declared above
        /// LauncherBifrost, which is built from it further down.
        /// </summary>
        public static ComputerManager ComputerManager = new ComputerManager();

        public static PathFinder PathFinder = new PathFinder(33533, "");


        /// <summary>
        /// This is used ONLY AFTER login and will trigger connections
        /// </summary>
        public static ClientLauncherConnectionManager LauncherBifrost = new ClientLauncherConnectionManager(ComputerManager);

        /// <summary>
        /// Null until RegisterBackendConnection succeeds; UploadManager is handed whatever value
        /// this holds at the moment UploadManager is first read.
        /// </summary>
        private static ZalvaNor.YggBifrost.Networking.LoginValidator? _validator = null;


        private static LicenseHandler? _licenseHandler = null;
        public static LicenseHandler LicenseHandler
        {
            get
            {
                if (_licenseHandler is null)
                {
                    _licenseHandler = new LicenseHandler(PathFinder, SerializerManager);
                }

                return _licenseHandler;
            }
        }

        private static GameHandler? _gameHandler = null;
        public static GameHandler GameHandler
        {
            get
            {
                if (_gameHandler is null)
                {
                    _gameHandler = new GameHandler(PathFinder, LicenseHandler, SerializerManager);
                }

                return _gameHandler;
            }
        }


        public static int PortForDownloadServer = 33533;

        private static bool _isConnectedToBackend = false;

        private static SerializerManager? _serializerManager = null;
        /// <summary>
        /// One instance is shared by BelvoraGameAnalyzer, LicenseHandler, GameHandler,
        /// DownloadManager and UploadManager, with the Belvora serializers hooked up once at
        /// creation.
        /// </summary>
        public static SerializerManager SerializerManager
        {
            get
            {
                if (_serializerManager is null)
                {
                    _serializerManager = new SerializerManager();
                    BelvoraSerializer.HookupSerializers(_serializerManager);
                }

                return _serializerManager;
            }
        }

        /// <summary>
        /// Set only by RegisterBackendConnection and cleared when IsConnectedToBackend becomes
        /// false, so it is null whenever no backend connection is registered.
        /// </summary>
        public static BackendConnectionManager? BackendConnectionManager = null;

        public static MasterLauncher? LauncherWindow = null;
        public static Views.MainView? MainView = null;


        private static UploadManager? _uploadManager = null;
        /// <summary>
        /// Captures BackendConnectionManager, _validator and _symmetricSessionKey at first read. If
        /// that happens before RegisterBackendConnection, the first two are null and are passed in
        /// later through HandleNewBackendConnection.
        /// </summary>
        public static UploadManager UploadManager
        {
            get
            {
                if (_uploadManager is null)
                {
                    _uploadManager = new UploadManager(
                        BackendConnectionManager,
                        PathFinder,
                        _validator,
                        LicenseHandler,
                        SerializerManager.GetSerializer<ZalvaNor.Belvora.Session.BelvoraSession>(),
                        _symmetricSessionKey
                    );
                }

                return _uploadManager;
            }
        }


        private static WebDownloadManager? _downloadManager = null;
        public static WebDownloadManager DownloadManager
        {
            get
            {
                if (_downloadManager is null)
                {
                    // Like UploadManager, takes the connection current at first read; later
                    // connections are passed in through RegisterNewBackendConnection.
                    _downloadManager = new WebDownloadManager(BackendConnectionManager, PathFinder, SerializerManager);
                }

                return _downloadManager;
            }
        }

        public static ZalvaNor.YggBifrost.Networking.LoginValidator? Validator => _validator;

        private static SettingsManager? _settingsManager = null;
        public static SettingsManager GameSettingsHandler
        {
            get
            {
                if (_settingsManager is null)
                {
                    _settingsManager = new SettingsManager(PathFinder);
                }

                return _settingsManager;
            }
        }


        private static RunningGamesManager? _runningGamesManager = null;
        public static RunningGamesManager RunningGamesManager
        {
            get
            {
                if (_runningGamesManager is null)
                {
                    // Needs UploadManager among others, so this getter can create UploadManager
                    // before any backend connection exists.
                    _runningGamesManager = new RunningGamesManager(PathFinder, UploadManager, GameHandler, LicenseHandler, GameSettingsHandler, LauncherBifrost, ComputerManager);
                }

                return _runningGamesManager;
            }
        }

        private static SessionSaver? _sessionSaver = null;
        public static SessionSaver SessionSaver
        {
            get
            {
                if (_sessionSaver is null)
                {
                    // MasterLauncherAppWrapper lets SessionSaver query the current
                    // IsConnectedToBackend value through IBackendConnectionHolder.
                    _sessionSaver = new SessionSaver(PathFinder, UploadManager, new MasterLauncherAppWrapper(), _symmetricSessionKey);
                }

                return _sessionSaver;
            }
        }

        public static BelvoraTracker BelvoraTracker => BelvoraTracker.Instance;

        public static void RegisterBackendConnection(BackendConnectionManager backendConnectionManager)
        {
            // A null or uninitialized manager is rejected with an error log, and no state changes.
            if (backendConnectionManager is null || !backendConnectionManager.IsInitialized)
            {
                Log.LogError("[MasterLauncherApp] RegisterBackendConnection: Cannot be called with an empty or not initialized backendConnectionManager!");
                return;
            }

            BackendConnectionManager = backendConnectionManager;
            // A new validator is built for each registered connection. It must exist before the
            // upload manager is updated, because Validator is passed along to it.
            _validator = new ZalvaNor.YggBifrost.Networking.LoginValidator(backendConnectionManager);

            // Managers not created yet are skipped here; they pick up the current connection when
            // first read.
            _downloadManager?.RegisterNewBackendConnection(backendConnectionManager);
            _uploadManager?.HandleNewBackendConnection(backendConnectionManager, Validator);

            // Set last, so listeners notified through ConnectedToBackend already see the new
            // connection, the validator and the updated managers.
            IsConnectedToBackend = true;
        }


        public static BifrostBaseHandshaker YggHandshaker = new BifrostBaseHandshaker();

        public static BifrostBaseHandshaker LauncherBifrostHandshaker = new BifrostBaseHandshaker();

        // AES-256 key in CryptoChannelAES's format (key, IV and block bit sizes, key, IV), made for this project.
        private static byte[] _symmetricSessionKey = new byte[]
        {
            0x00, 0x01, 0x80, 0x00, 0x80, 0x00, 0x5A, 0xC6, 0x9B, 0x00, 0x44, 0xCE, 0xBA, 0x42, 0x3E, 0x02,
            0x26, 0x1C, 0xAC, 0xCC, 0xEE, 0xA0, 0x4F, 0x7D, 0x0E, 0x23, 0x42, 0x79, 0xAA, 0x7C, 0x99, 0x5A,
            0x1C, 0x60, 0xC3, 0x3C, 0x05, 0x45, 0x4B, 0x7D, 0x50, 0xC0, 0xC7, 0xEE, 0x1C, 0x43, 0x91, 0x9E,
            0x61, 0x51, 0x1B, 0x19, 0x4A, 0x2B
        };

        // Public half (RSA CSP blob) of an RSA-2048 key pair made for this project.
        private static byte[] _yggPublicKey = new byte[]
        {
            0x06, 0x02, 0x00, 0x00, 0x00, 0xA4, 0x00, 0x00, 0x52, 0x53, 0x41, 0x31, 0x00, 0x08, 0x00, 0x00,
            0x01, 0x00, 0x01, 0x00, 0xB9, 0x3F, 0x19, 0x25, 0xF8, 0x02, 0x53, 0x03, 0x34, 0x54, 0xBC, 0x4B,
            0xC1, 0x68, 0xD9, 0x73, 0xF5, 0x34, 0x78, 0x59, 0x2C, 0x2F, 0x88, 0x60, 0x3B, 0x8C, 0x30, 0x52,
            0x33, 0x68, 0x26, 0xCB, 0x87, 0xF5, 0xE8, 0x17, 0x90, 0x35, 0x02, 0x65, 0xA6, 0x4F, 0x01, 0xA7,
            0xE3, 0x7D, 0xCB, 0x24, 0x2D, 0x90, 0xF8, 0xD0, 0xAD, 0xC9, 0x4C, 0x3A, 0x41, 0x40, 0x70, 0x98,
            0xB0, 0x7C, 0xB1, 0x4D, 0xFC, 0xA2, 0xA7, 0xEE, 0x36, 0x78, 0x0A, 0x48, 0x3E, 0x59, 0x70, 0x35,
            0xC7, 0x0A, 0x1B, 0x18, 0xDF, 0xF5, 0xDB, 0xA6, 0x15, 0x4C, 0xA3, 0xF3, 0x75, 0xA8, 0xC2, 0x0D,
            0x0D, 0x8C, 0x7E, 0xF8, 0xCD, 0xE0, 0xCD, 0x52, 0x30, 0x90, 0x6F, 0xE5, 0xBF, 0xDA, 0x3B, 0x8A,
            0xF3, 0xB8, 0x0D, 0xB2, 0xD2, 0x7B, 0x72, 0x00, 0x32, 0x66, 0xC8, 0x62, 0xFE, 0x4B, 0x01, 0xA6,
            0x65, 0xAA, 0x82, 0x0B, 0x7F, 0x9D, 0xC1, 0xBE, 0xAC, 0x36, 0x3D, 0x50, 0xBA, 0xBF, 0x5B, 0xFD,
            0x62, 0x26, 0x82, 0x45, 0x23, 0x49, 0x26, 0x05, 0x0B, 0x24, 0x24, 0x3F, 0xD7, 0xB0, 0xF8, 0x76,
            0x7B, 0x68, 0xA9, 0xA0, 0xDD, 0x3F, 0x14, 0xD3, 0x21, 0x8C, 0x8D, 0x56, 0xA1, 0xFD, 0x02, 0xC1,
            0xF7, 0x45, 0xF8, 0x44, 0x4C, 0x4B, 0xC1, 0x4A, 0x67, 0x0B, 0x5B, 0xF6, 0x9D, 0x4A, 0x70, 0x4F,
            0x9C, 0x7D, 0x8D, 0x33, 0x98, 0x39, 0x88, 0x94, 0xC3, 0xD1, 0xE8, 0x6E, 0x2A, 0x48, 0x4C, 0x19,
            0xF3, 0x03, 0x7D, 0x82, 0xA5, 0x47, 0xF7, 0x05, 0x3D, 0x7F, 0xE9, 0xAA, 0x0B, 0x94, 0xB0, 0x6E,
            0x77, 0x32, 0xBA, 0x00, 0x40, 0x2B, 0x57, 0x70, 0x79, 0xEF, 0x35, 0x56, 0xB8, 0x64, 0xEA, 0xE7,
            0xFB, 0x67, 0xEC, 0xD6, 0xE0, 0x1B, 0xE2, 0xE4, 0x67, 0x7C, 0x8A, 0x57, 0x7A, 0x67, 0xF7, 0xAC,
            0x5B, 0x1A, 0xE4, 0xDB
        };

        /// <summary>
        /// Text order matters here too: _yggPublicKey is declared above, so its bytes are already
        /// assigned when this initializer builds the crypto channel from them.
        /// </summary>
        public static BifrostCryptoHandshake YggCryptoHandshaker = new BifrostCryptoHandshake(ZalvaNor.Crypto.CryptoUtil.GetCryptoChannelWithExistingKey(ZalvaNor.Crypto.EncryptionAlgorithmType.RSA2024, _yggPublicKey));

        #region Playareas etc.

        public static RegistrableAction PlayAreasChangedEvent = new RegistrableAction();

        private static List<PlayArea> _savedPlayAreas = new List<PlayArea>();
        public static List<PlayArea> SavedPlayAreas
        {
            get => _savedPlayAreas;
            set
            {
                _savedPlayAreas = value;
                // Replacing the list raises PlayAreasChangedEvent on a thread-pool thread, so
                // handlers run off the caller's thread without the setter waiting for them; adding
                // to or removing from the current list raises nothing.
                ThreadPool.QueueUserWorkItem((object? callback) =>
                {
                    PlayAreasChangedEvent.Invoke();
                });
            }
        }

        public static List<PlayArea> DeletedPlayAreas = new List<PlayArea>();
        #endregion

        private static ClientLauncherUploader? _clientLauncherUploader = null;
        public static ClientLauncherUploader ClientLauncherUploader
        {
            get
            {
                if (_clientLauncherUploader == null)
                {
                    // Built on first read around the shared LauncherBifrost connection manager.
                    _clientLauncherUploader = new ClientLauncherUploader(LauncherBifrost);
                }

                return _clientLauncherUploader;
            }
        }

        private static string _yggIP = YggSettings.YggIP;
        public static string YggIP
        {
            get => _yggIP;
            // Any assignment, even of the same address, marks the Ygg endpoint as re-routed; the
            // initial value from YggSettings does not.
            set
            {
                _yggIP = value;
                _yggReRouted = true;
            }
        }

        private static bool _yggReRouted = false;
        /// <summary>
        /// Stays true once YggIP or YggPort has been assigned, since nothing here resets it.
        /// </summary>
        public static bool IsYggReRouted => _yggReRouted;

        // We need to have fallback settings, so the client launcher knows where to look.
        private static ushort _yggPort = YggSettings.YggPort;
        public static ushort YggPort
        {
            get => _yggPort;
            // Same rule as YggIP: assigning a port sets the re-routed flag.
            set
            {
                _yggPort = value;
                _yggReRouted = true;
            }
        }

        // Version of the MasterLauncher
        public static bool MasterLauncherUpToDate = true;

        // Is the master launcher ready to install the client launcher?
        public static bool MasterLauncherReadyForInstallation = false;
    }
}
