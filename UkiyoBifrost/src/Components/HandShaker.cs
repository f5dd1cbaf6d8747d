/*
 * Runs the connection handshake between the master client and the client at
 * UkiyoBifrostWorld.ClientToGame over Bifrost RPCs. Each public send method is guarded by
 * IsMasterClient, so request methods send only from a non-master client and answer methods only
 * from the master. The client either asks for a version check and gets back a license, settings
 * and offset to validate, or announces itself and later gets settings alone. Each outcome goes
 * back to the master as a byte through _rpcHandShakeResult and is also raised as
 * HandShakeResultAction on the client. RegisterRPCs must run before any send, because the RPC
 * fields stay null until then.
 */
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.License;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using System.Collections.Generic;

namespace UkiyoBifrost.Components
{
    public class HandShaker : IFixedUkiyoBifrostWorld
    {
        /// <summary>
        /// Backed by byte so it travels through the byte result RPC; the values are Unknown 0,
        /// Success 1, GameVersionError 2, LicenseError 3 and GameSettingsError 4.
        /// </summary>
        public enum HandShakeResult : byte
        {
            Unknown = 0,
            Success,
            GameVersionError,
            LicenseError,
            GameSettingsError
        }

        public UkiyoBifrostWorld UkiyoBifrostWorld { get; }
        /// <summary>
        /// Raised on the master with the sending client by both entry paths, the version-check
        /// request and the plain handshake.
        /// </summary>
        public RegistrableAction<BifrostClient> NewClientToUkiyoAction { get; } = new RegistrableAction<BifrostClient>();

        public RegistrableAction<SerializableVersion> RequestGameVersionCheckAction { get; } = new RegistrableAction<SerializableVersion>();
        public RegistrableAction<LauncherLicense> AcceptGameVersionAction { get; } = new RegistrableAction<LauncherLicense>();
        public RegistrableAction RejectGameVersionAction { get; } = new RegistrableAction();
        public RegistrableAction<List<string>, Vector3> GameSettingsAndOffsetAction { get; } = new RegistrableAction<List<string>, Vector3>();
        public RegistrableAction ClientGameHandShakeAction { get; } = new RegistrableAction();
        /// <summary>
        /// Raised on the client when it decides the outcome, and on the master when the result RPC
        /// arrives.
        /// </summary>
        public RegistrableAction<HandShakeResult> HandShakeResultAction { get; } = new RegistrableAction<HandShakeResult>();

        public HandShaker(UkiyoBifrostWorld ukiyoBifrostWorld)
        {
            UkiyoBifrostWorld = ukiyoBifrostWorld;
        }

        public void RequestGameVersionCheck()
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcRequestGameVersionCheck.SendToMasterClient(UkiyoBifrostWorld.GameVersion);
        }

        /// <summary>
        /// License, settings and offset travel in one message, so the client checks the license and
        /// applies the settings together.
        /// </summary>
        public void AcceptGameVersion(LauncherLicense license, List<string> settings, Vector3 offset)
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcAcceptGameVersion.SendToClient(UkiyoBifrostWorld.ClientToGame, license, settings, offset);
        }

        public void RejectGameVersion()
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcRejectGameVersion.SendToClient(UkiyoBifrostWorld.ClientToGame);
        }

        /// <summary>
        /// Starts the handshake without a version check; the master answers through
        /// ClientGameSettingsAndOffset, and no license is involved.
        /// </summary>
        public void ClientGameHandShake()
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcClientGameHandShake.SendToMasterClient();
        }

        public void ClientGameSettingsAndOffset(List<string> settings, Vector3 offset)
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcClientGameSettingsAndOffset.SendToClient(UkiyoBifrostWorld.ClientToGame, settings, offset);
        }

        /// <summary>
        /// Null until RegisterRPCs runs; a public send method called earlier throws
        /// NullReferenceException.
        /// </summary>
        private BifrostRPC<SerializableVersion> _rpcRequestGameVersionCheck;
        private BifrostRPC<LauncherLicense, List<string>, Vector3> _rpcAcceptGameVersion;
        private BifrostRPC _rpcRejectGameVersion;
        private BifrostRPC _rpcClientGameHandShake;
        private BifrostRPC<List<string>, Vector3> _rpcClientGameSettingsAndOffset;
        private BifrostRPC<byte> _rpcHandShakeResult;
        public void RegisterRPCs()
        {
            _rpcRequestGameVersionCheck = new BifrostRPC<SerializableVersion>(
                UkiyoBifrostWorld.Network,
                OnRequestVersionCheck);
            _rpcAcceptGameVersion = new BifrostRPC<LauncherLicense, List<string>, Vector3>(
                UkiyoBifrostWorld.Network,
                OnAcceptGameVersion);
            _rpcRejectGameVersion = new BifrostRPC(
                UkiyoBifrostWorld.Network,
                OnRejectGameVersion);
            _rpcClientGameHandShake = new BifrostRPC(
                UkiyoBifrostWorld.Network,
                OnClientGameHandShake);
            _rpcClientGameSettingsAndOffset = new BifrostRPC<List<string>, Vector3>(
                UkiyoBifrostWorld.Network,
                OnClientGameSettingsAndOffset);
            // No public method sends this RPC; only the client-side handlers report results
            // through it.
            _rpcHandShakeResult = new BifrostRPC<byte>(
                UkiyoBifrostWorld.Network,
                OnHandShakeResult);
        }
        [RPC]
        private void OnRequestVersionCheck(BifrostClient sender, SerializableVersion gameVersion)
        {
            NewClientToUkiyoAction.Invoke(sender);

            RequestGameVersionCheckAction.BeginInvoke(gameVersion);
        }
        [RPC]
        private void OnAcceptGameVersion(BifrostClient sender, LauncherLicense launcherLicense, List<string> settings, Vector3 offset)
        {
            // The license is checked against this world's GameType and GameVersion; any status
            // other than LicenseValid is a LicenseError and returns before the accept action, so
            // settings are not applied.
            if (LicenseManager.ValidateGameLicense(UkiyoBifrostWorld.SerializerManager, launcherLicense, UkiyoBifrostWorld.GameType, UkiyoBifrostWorld.GameVersion) != LicenseManager.LicenseStatus.LicenseValid)
            {
                _rpcHandShakeResult.SendToMasterClient((byte)HandShakeResult.LicenseError);
                HandShakeResultAction.BeginInvoke(HandShakeResult.LicenseError);
                return;
            }
            // Raised before the settings null check, so a valid license with null settings still
            // fires the accept action and then reports GameSettingsError.
            AcceptGameVersionAction.BeginInvoke(launcherLicense);

            if (settings == null)
            {
                _rpcHandShakeResult.SendToMasterClient((byte)HandShakeResult.GameSettingsError);
                HandShakeResultAction.BeginInvoke(HandShakeResult.GameSettingsError);
                return;
            }
            // Only null is rejected; an empty list is accepted, and the offset is passed on
            // unchecked.
            GameSettingsAndOffsetAction.Invoke(settings, offset);

            _rpcHandShakeResult.SendToMasterClient((byte)HandShakeResult.Success);
            HandShakeResultAction.BeginInvoke(HandShakeResult.Success);
        }
        [RPC]
        private void OnRejectGameVersion(BifrostClient sender)
        {
            // A rejected version is reported as GameVersionError to the master and raised locally.
            RejectGameVersionAction.BeginInvoke();

            _rpcHandShakeResult.SendToMasterClient((byte)HandShakeResult.GameVersionError);
            HandShakeResultAction.BeginInvoke(HandShakeResult.GameVersionError);
        }
        [RPC]
        private void OnClientGameHandShake(BifrostClient sender)
        {
            NewClientToUkiyoAction.Invoke(sender);

            ClientGameHandShakeAction.BeginInvoke();
        }
        [RPC]
        private void OnClientGameSettingsAndOffset(BifrostClient sender, List<string> settings, Vector3 offset)
        {
            if (settings == null)
            {
                _rpcHandShakeResult.SendToMasterClient((byte)HandShakeResult.GameSettingsError);
                HandShakeResultAction.BeginInvoke(HandShakeResult.GameSettingsError);
                return;
            }
            GameSettingsAndOffsetAction.Invoke(settings, offset);

            _rpcHandShakeResult.SendToMasterClient((byte)HandShakeResult.Success);
            HandShakeResultAction.BeginInvoke(HandShakeResult.Success);
        }
        [RPC]
        private void OnHandShakeResult(BifrostClient sender, byte value)
        {
            // The byte is cast without a range check, so a value such as 9 passes on as an unnamed
            // enum value.
            HandShakeResult handShakeResult = (HandShakeResult)value;

            HandShakeResultAction.BeginInvoke(handShakeResult);
        }
    }
}
