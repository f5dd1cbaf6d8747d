/*
 * Holds one play area's saved name, player limit and movement mode, keeps a separate set of
 * pending edits beside them, and converts lists of areas to and from a byte array. Editing screens
 * write the Temp properties. SaveTemporaryChanges copies them into the saved fields, and only the
 * saved fields feed GetPlayAreaDescription, GetSavedPlayAreaName, GetSavedPlayerLimit and
 * SupportsFreeRoaming. Serialization writes the pending values, while both readers build areas
 * whose saved and pending values start out equal. The two readers differ only in whether each
 * record carries a bool for free roaming.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace MasterLauncher.Views.PlayAreaViews
{
    public class PlayArea
    {
        /// <summary>
        /// Saved state. It changes only through the constructor and SaveTemporaryChanges.
        /// </summary>
        private string _playAreaName = "";
        private byte _playerLimit;
        /// <summary>
        /// Optional row control. When it is set, any rename through TempPlayAreaName shows up in
        /// the row's text block at once.
        /// </summary>
        public PlayAreaControlRow Controls;
        public Label OuterAreaNameLabel;
        public TextBlock InnerAreaNameLabel;
        public Grid PlayAreaGrid;

        /// <summary>
        /// Pending edits, kept apart so that an edit that is never saved leaves the saved values as
        /// they were.
        /// </summary>
        private string _tempPlayAreaName = "";
        private byte _tempPlayAreaLimit;

        public string TempPlayAreaName
        {
            set
            {
                _tempPlayAreaName = value;
                // The null check lets the setter run from the constructor before any row has been
                // attached.
                if(Controls != null) Controls.AreaNameTextBlock.Text = _tempPlayAreaName;
            }

            get { return _tempPlayAreaName; }
        }

        public byte TempPlayerLimit
        {
            set
            {
                _tempPlayAreaLimit = value;
                Log.LogInfo($"Play area {TempPlayAreaName} now has a limit of {_tempPlayAreaLimit} players");
            }
            get { return _tempPlayAreaLimit; }
        }

        private bool _isFreeRoamingArea = true;
        private bool _tempIsFreeRoamingArea = true;

        public bool TempIsFreeRoamingArea
        {
            set
            {
                _tempIsFreeRoamingArea = value;
                Log.LogInfo($"Play area {TempPlayAreaName} is now will now be set to free roaming {_tempIsFreeRoamingArea} on saving");
            }
            get { return _tempIsFreeRoamingArea; }
        }

        /// <summary>
        /// Saved and pending values both start from the arguments. The pending ones go through
        /// their setters, so the limit and free-roaming setters each log once during construction.
        /// </summary>
        public PlayArea(string tempPlayAreaName, byte tempPlayerLimit, bool isFreeRoamingArea)
        {
            _playAreaName = tempPlayAreaName;
            _playerLimit = tempPlayerLimit;
            _isFreeRoamingArea = isFreeRoamingArea;

            TempPlayAreaName = tempPlayAreaName;
            TempPlayerLimit = tempPlayerLimit;
            TempIsFreeRoamingArea = _isFreeRoamingArea;
        }

        public void SaveTemporaryChanges()
        {
            _playAreaName = _tempPlayAreaName;
            _playerLimit = _tempPlayAreaLimit;
            _isFreeRoamingArea = _tempIsFreeRoamingArea;

            // The inner label is refreshed only after the saved fields change, because the
            // description is built from them.
            if(InnerAreaNameLabel != null)
                InnerAreaNameLabel.Text = GetPlayAreaDescription();
        }

        public string GetSavedPlayAreaName()
        {
            return _playAreaName;
        }

        /// <summary>
        /// Upper-cases the saved name and appends the mode. For example, a saved name "Lobby" with
        /// free roaming gives "LOBBY (FREE ROAMING)". Pending edits do not show here until they are
        /// saved.
        /// </summary>
        public string GetPlayAreaDescription()
        {
            string playAreaDescription = _playAreaName.ToUpper();
            
            if (_isFreeRoamingArea)
            {
                playAreaDescription += " (FREE ROAMING)";
            }
            else
            {
                playAreaDescription += " (TELEPORTATION)";
            }

            return playAreaDescription;
        }

        public byte GetSavedPlayerLimit()
        {
            return _playerLimit;
        }

        /// <summary>
        /// Reads records that hold only a name and a limit, with no movement flag, so every area it
        /// returns is free roaming.
        /// </summary>
        public static List<PlayArea> GetOldPlayAreaListFromBytes(byte[] data, Serializer<string> stringSerializer, Serializer<byte> byteSerializer)
        {
            List<PlayArea> playAreasToSave = new List<PlayArea>();

            // The first four bytes hold the record count, and records start at offset 4. Each
            // serializer returns how many bytes it consumed, so the offset moves past each field
            // in turn.
            int serializedListLength = ByteConverter.ReadInt32(data, 0);

            int offset = 4;
            for (int i = 0; i < serializedListLength; i++)
            {
                string areaName = "";
                offset += stringSerializer.DeserializeValue(data, offset, out areaName);

                byte limit = 0;
                offset += byteSerializer.DeserializeValue(data, offset, out limit);

                PlayArea area = new PlayArea(areaName, limit, true);
                playAreasToSave.Add(area);
            }

            return playAreasToSave;
        }

        public static List<PlayArea> GetPlayAreaListFromBytes(byte[] data, Serializer<string> stringSerializer, Serializer<byte> byteSerializer, Serializer<bool> boolSerializer)
        {
            List<PlayArea> playAreasToSave = new List<PlayArea>();

            int serializedListLength = ByteConverter.ReadInt32(data, 0);

            int offset = 4;
            for (int i = 0; i < serializedListLength; i++)
            {
                string areaName = "";
                offset += stringSerializer.DeserializeValue(data, offset, out areaName);

                byte limit = 0;
                offset += byteSerializer.DeserializeValue(data, offset, out limit);

                // Each record is read as name, then limit, then flag, the same order
                // SerializePlayAreaList writes them in.
                bool isFreeRoaming = true;
                offset += boolSerializer.DeserializeValue(data, offset, out isFreeRoaming);

                PlayArea area = new PlayArea(areaName, limit, isFreeRoaming);
                playAreasToSave.Add(area);
            }

            return playAreasToSave;
        }

        /// <summary>
        /// Works in two passes. The first sums the four-byte count header and the size of every
        /// field; the second allocates the array once and writes into it. The pending values are
        /// written, so unsaved edits on each area end up in the output.
        /// </summary>
        public static byte[] SerializePlayAreaList(List<PlayArea> playAreas, Serializer<string> stringSerializer,
            Serializer<byte> byteSerializer, Serializer<bool> boolSerializer)
        {
            int bytesRequired = 4;
            foreach (PlayArea playArea in playAreas)
            {
                bytesRequired += stringSerializer.GetSerializedByteLength(playArea.TempPlayAreaName);
                bytesRequired += byteSerializer.GetSerializedByteLength(playArea.TempPlayerLimit);
                bytesRequired += boolSerializer.GetSerializedByteLength(playArea.TempIsFreeRoamingArea);
            }

            var arr = new byte[bytesRequired];

            Log.LogInfo($"Serializing {playAreas.Count} play areas to file");
            // The count goes at offset 0, matching the ReadInt32 at offset 0 in both readers.
            ByteConverter.WriteBytes(arr, 0, playAreas.Count);

            int offset = 4;
            foreach (PlayArea area in playAreas)
            {
                offset += stringSerializer.SerializeValue(arr, offset, area.TempPlayAreaName);
                offset += byteSerializer.SerializeValue(arr, offset, area.TempPlayerLimit);
                offset += boolSerializer.SerializeValue(arr, offset, area.TempIsFreeRoamingArea);
            }

            return arr;

        }

        public bool SupportsFreeRoaming()
        {
            return _isFreeRoamingArea;
        }
    }
}
