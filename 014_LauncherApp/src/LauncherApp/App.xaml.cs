using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using LauncherApp.Bifrost;
using System.Windows.Controls;

using ZalvaNor.Bifrost;
using ZalvaNor.Serialization;

using ZalvaNor.YggBifrost.Networking;

using ZalvaNor.Bifrost.Handshake;
using ZalvaNor.Util;

using MasterLauncher.Network;
using LauncherApp.Bifrost.Handshake;
using LauncherApp.Logic;
using LauncherApp.Web;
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

        /// <summary>
        /// Static configuration and shared services for the whole launcher; most services are built
        /// lazily on first use.
        /// </summary>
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
        /// Lazily built network world for client launcher connections; incoming connections use
        /// keepalives.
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

                    _launcherWorld.Network.UseKeepaliveForIncommingConnections = true;

                    // The same Belvora serializers are hooked into each world, so both can exchange
                    // session data.
                    BelvoraSerializer.HookupSerializers(_launcherWorld.SerializerManager);
                }

                return _launcherWorld;
            }
        }

        private static BifrostWorld _backendWorld = null;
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
        /// Setting this notifies the window; setting it to false also drops the backend connection
        /// manager.
        /// </summary>
        public static bool IsConnectedToBackend
        {
            get => __isConnectedToBacked;
            set
            {
                __isConnectedToBacked = value;
                if (__isConnectedToBacked)
                {
                    LauncherWindow?.AppChanges.Invoke(MasterLauncher.AppUpdates.ConnectedToBackend);
                }
                else
                {
                    LauncherWindow?.AppChanges.Invoke(MasterLauncher.AppUpdates.LostBackendConnection);
                    // Only the static reference is cleared; services that already hold the old
                    // manager keep it until RegisterBackendConnection passes a new one.
                    BackendConnectionManager = null;
                }
            }
        }

        public static bool ReachedMainView = false;

        public static ushort GmClientId = 1;




        /// <summary>
        /// These lazy getters have no locking, so first access from two threads at the same time
        /// can create two instances.
        /// </summary>
        private static BelvoraGameAnalyzer? _belvoraGameAnalyzer = null;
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

        public static ComputerManager ComputerManager = new ComputerManager();

        /// <summary>
        /// Uses the same port value as PortForDownloadServer.
        /// </summary>
        public static PathFinder PathFinder = new PathFinder(33533, "");


        /// <summary>
        /// This is used ONLY AFTER login and will trigger connections
        /// </summary>
        public static ClientLauncherConnectionManager LauncherBifrost = new ClientLauncherConnectionManager(ComputerManager);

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

        private static bool __isConnectedToBacked = false;

        private static SerializerManager? _serializerManager = null;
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

        public static BackendConnectionManager? BackendConnectionManager = null;

        public static MasterLauncher? LauncherWindow = null;
        public static Views.MainView? MainView = null;


        private static UploadManager? _uploadManager = null;
        public static UploadManager UploadManager
        {
            get
            {
                // The upload manager captures the current backend manager and validator, which may
                // still be null before login; RegisterBackendConnection passes a new connection to
                // an existing instance.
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
                    _sessionSaver = new SessionSaver(PathFinder, UploadManager, new MasterLauncherAppWrapper(), _symmetricSessionKey);
                }

                return _sessionSaver;
            }
        }

        public static BelvoraTracker BelvoraTracker => BelvoraTracker.Instance;

        public static void RegisterBackendConnection(BackendConnectionManager backendConnectionManager)
        {
            // A null or not initialised manager leaves the current registration unchanged.
            if (backendConnectionManager is null || !backendConnectionManager.IsInitialized)
            {
                Log.LogError("[MasterLauncherApp] RegisterBackendConnection: Cannot be called with an empty or not initialized backendConnectionManager!");
                return;
            }

            BackendConnectionManager = backendConnectionManager;
            _validator = new ZalvaNor.YggBifrost.Networking.LoginValidator(backendConnectionManager);

            // Only services that already exist are updated; ones created later read the new values
            // themselves.
            _downloadManager?.RegisterNewBackendConnection(backendConnectionManager);
            _uploadManager?.HandleNewBackendConnection(backendConnectionManager, Validator);

            // Set last, so listeners notified of the connection see the new manager and validator.
            IsConnectedToBackend = true;
        }


        public static BifrostBaseHandshaker YggHandshaker = new BifrostBaseHandshaker();

        public static BifrostBaseHandshaker LauncherBifrostHandshaker = new BifrostBaseHandshaker();

        private static byte[] _symmetricSessionKey = new byte[]
        {
            /* SYMMETRIC_SESSION_KEY_PLACEHOLDER */
        };

        private static byte[] _yggPublicKey = new byte[] { /* BACKEND_PUBLIC_KEY_PLACEHOLDER */ };

        public static BifrostCryptoHandshake YggCryptoHandshaker = new BifrostCryptoHandshake(ZalvaNor.Crypto.CryptoUtil.GetCryptoChannelWithExistingKey(ZalvaNor.Crypto.EncryptionAlgorithmType.AesBcPkcs7, _yggPublicKey));

        #region Playareas etc.

        public static RegistrableAction PlayAreasChangedEvent = new RegistrableAction();

        private static List<PlayArea> _savedPlayAreas = new List<PlayArea>();
        public static List<PlayArea> SavedPlayAreas
        {
            get => _savedPlayAreas;
            set
            {
                _savedPlayAreas = value;
                // Listeners are notified on a pool thread, so they must not touch WPF controls
                // without dispatching.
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
                    _clientLauncherUploader = new ClientLauncherUploader(LauncherBifrost);
                }

                return _clientLauncherUploader;
            }
        }

        private static string _yggIP = YggSettings.YggIP;
        public static string YggIP
        {
            get => _yggIP;
            set
            {
                // Any override marks the backend as re-routed away from the YggSettings defaults.
                _yggIP = value;
                _yggReRouted = true;
            }
        }

        private static bool _yggReRouted = false;
        public static bool IsYggReRouted => _yggReRouted;

        // We need to have fallback settings, so the client launcher knows where to look.
        private static ushort _yggPort = YggSettings.YggPort;
        public static ushort YggPort
        {
            get => _yggPort;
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
