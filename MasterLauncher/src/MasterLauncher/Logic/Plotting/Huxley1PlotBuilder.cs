/*
 * Turns one recorded Belvora session into the data for an HTML plot of the Huxley1 game, seen from
 * one target player. The constructor fixes the personality columns and the riddle order, then runs
 * ParseSessionData. That method numbers players by their order in session.Players, derives minutes
 * per scene from the scene log, collects per-player speech, movement, interaction and personality
 * series plus a computed silence series, and finally calls GenerateHuxley1Plot to build a
 * HuxOnePlotV4. WriteHtmlToPath forwards to that plot object, so it only works after construction
 * has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

using ZalvaNor.Belvora.GameEvents;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using HtmlPlotterNetStandard.PlotCollections;
using System.Text.Json;
using System.Threading;
using ZalvaNor.Util;

namespace MasterLauncher.Logic.Plotting
{
    public class Huxley1PlotBuilder
    {
        private HuxOnePlotV4 _huxOnePlot;

        private BelvoraSession _sessionToPlot;

        private string _silenceName = "Silence";
        /// <summary>
        /// The silence series uses player number 99 in both the speech data and the name map, so
        /// with 100 or more players the clash with player 99 makes Dictionary.Add throw.
        /// </summary>
        private int _silenceNumber = 99;

        /// <summary>
        /// This order fixes the order of the values in each _PersonalityData list.
        /// </summary>
        protected List<PlayerPersonalityType> _UsedPersonalityTypes = new List<PlayerPersonalityType>();

        /// <summary>
        /// A riddle's position in this list is its slot in each player's _InteractionData list;
        /// riddles not listed are not counted.
        /// </summary>
        private List<Huxley1Riddles> _puzzleOrder = new List<Huxley1Riddles>();

        protected Dictionary<ulong, int> _PlayerNumberByUserID = new Dictionary<ulong, int>();

        /// <summary>
        /// Minutes spent in each scene, keyed by the numbers from _SceneNumberByScene; only the
        /// first stay in a scene is recorded.
        /// </summary>
        protected Dictionary<int, double> _TimesByScene = new Dictionary<int, double>();

        protected Dictionary<int, List<double>> _SpeechData = new Dictionary<int, List<double>>();
        protected Dictionary<int, List<double>> _MovementData = new Dictionary<int, List<double>>();
        protected Dictionary<int, List<double>> _InteractionData = new Dictionary<int, List<double>>();
        protected Dictionary<int, List<double>> _PersonalityData = new Dictionary<int, List<double>>();

        protected List<string> _SpeechXData = new List<string>();
        protected List<string> _MovementXData = new List<string>();

        /// <summary>
        /// Stays -1 when the target player is not among the session's players.
        /// </summary>
        protected int _TargetPlayerNumber = -1;

        protected Dictionary<Huxley1Scenes, int> _SceneNumberByScene = new Dictionary<Huxley1Scenes, int>();

        public Huxley1PlotBuilder(PlayerInSession targetPlayer, BelvoraSession session, string pathToPlotDataDirectory = "")
        {
            _sessionToPlot = session;
            // Sets the calling thread's culture to invariant and leaves it that way, so the time
            // labels built with ToString use '.' as the decimal separator, e.g. "1.5".
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            _UsedPersonalityTypes.Add(PlayerPersonalityType.Explorer);
            _UsedPersonalityTypes.Add(PlayerPersonalityType.Genius);
            _UsedPersonalityTypes.Add(PlayerPersonalityType.KnowledgeSharer);

            _puzzleOrder.Add(Huxley1Riddles.Surface);
            _puzzleOrder.Add(Huxley1Riddles.Mirrors);
            _puzzleOrder.Add(Huxley1Riddles.Color_Mixer);
            _puzzleOrder.Add(Huxley1Riddles.Wheel_Riddle);
            _puzzleOrder.Add(Huxley1Riddles.Pipe_Riddle);
            _puzzleOrder.Add(Huxley1Riddles.Maze);
            _puzzleOrder.Add(Huxley1Riddles.Brain);

            // Must come last, because parsing reads _UsedPersonalityTypes and _puzzleOrder; it
            // also calls the virtual GenerateHuxley1Plot, so an override runs before a derived
            // constructor's body.
            ParseSessionData(targetPlayer, _sessionToPlot, pathToPlotDataDirectory);
        }

        private void ParseSessionData(PlayerInSession targetPlayer, BelvoraSession session, string pathToPlotDataDirectory)
        {
            // Find start of session
            DateTime sessionStart = session.SessionTimings.SessionStartTime;

            // Scene Names
            _SceneNumberByScene = new Dictionary<Huxley1Scenes, int>();
            // Only these six scenes get numbers; any other scene in the log takes the unmapped
            // branch below.
            _SceneNumberByScene.Add(Huxley1Scenes.Space_Station, 0);
            _SceneNumberByScene.Add(Huxley1Scenes.Planet_Surface, 1);
            _SceneNumberByScene.Add(Huxley1Scenes.Huxley_Present, 2);
            _SceneNumberByScene.Add(Huxley1Scenes.Huxley_Past, 3);
            _SceneNumberByScene.Add(Huxley1Scenes.Maze, 4);
            _SceneNumberByScene.Add(Huxley1Scenes.Brain, 5);

            _PlayerNumberByUserID = new Dictionary<ulong, int>();
            Dictionary<int, string> playerNameByPlayerNumber = new Dictionary<int, string>();

            // Get player/user information
            List<string> names = new List<string>();
            int i = 0;
            _TargetPlayerNumber = -1;
            foreach (PlayerInSession player in session.Players)
            {
                string userName = player.User.UserName;

                // An empty name becomes Player_ followed by the player number, e.g. Player_2.
                if (userName == "")
                {
                    userName = string.Format("Player_{0}", i);
                }
                names.Add(userName);
                // A UserID appearing twice in session.Players makes Dictionary.Add throw here.
                _PlayerNumberByUserID.Add(player.User.UserID, i);

                playerNameByPlayerNumber.Add(i, userName);

                if (targetPlayer.User.UserID == player.User.UserID)
                {
                    _TargetPlayerNumber = i;
                }

                i++;
            }
            playerNameByPlayerNumber.Add(_silenceNumber, _silenceName);

            // Get the last values
            _TimesByScene = new Dictionary<int, double>();
            // Remaining time falls as the session goes on, so a stay lasts from the remaining time
            // at its start down to the remaining time at the next change. Example: Planet_Surface
            // logged at 40 and Huxley_Present at 31 give scene 1 a duration of 9. The last scene
            // reached never gets a duration, because no later event closes it.
            double lastTime = 44.0;
            int lastScene = 0;
            foreach (LoggedSceneTime sceneEvent in session.SessionTimings.LoggedSceneTimes)
            {
                // Plotting
                Huxley1Scenes scene = (Huxley1Scenes)sceneEvent.Scene;
                double totalMinutes = sceneEvent.RemainingTimeAtStartOfScene.TotalMinutes;
                // For an unmapped scene, the open stay of the current mapped scene is closed
                // unless that scene is 0. lastTime then moves on while lastScene stays the same.
                if (_SceneNumberByScene.ContainsKey(scene) == false)
                {
                    // ignore core switches
                    if (lastScene != 0 && _TimesByScene.ContainsKey(lastScene) == false)
                    {
                        Console.WriteLine(string.Format("{0}: {1}", lastScene, lastTime - totalMinutes));
                        _TimesByScene.Add(lastScene, lastTime - totalMinutes);
                    }
                    lastTime = totalMinutes;
                }
                else
                {
                    int sceneNumber = _SceneNumberByScene[scene];
                    // Repeated events for the current scene are skipped, and returning to a scene
                    // already in _TimesByScene adds nothing to it.
                    if (sceneNumber != lastScene)
                    {
                        if (_TimesByScene.ContainsKey(lastScene) == false)
                        {
                            _TimesByScene.Add(lastScene, lastTime - totalMinutes);
                            Console.WriteLine(string.Format("{0}: {1}", lastScene, lastTime - totalMinutes));
                        }

                        lastTime = sceneEvent.RemainingTimeAtStartOfScene.TotalMinutes;
                        lastScene = sceneNumber;
                    }
                }
            }


            _SpeechXData = new List<string>();
            List<double> silenceShares = new List<double>();

            _SpeechData = new Dictionary<int, List<double>>();
            _MovementData = new Dictionary<int, List<double>>();
            _InteractionData = new Dictionary<int, List<double>>();
            _MovementXData = new List<string>();
            _PersonalityData = new Dictionary<int, List<double>>();

            // X labels come only from the first player in session.Players. Later players' values
            // are lined up with those labels by position, so if the first player has no events,
            // the label lists stay empty.
            bool first = true;
            // foreach player
            foreach (PlayerInSession player in session.Players)
            {
                int playerIndex = _PlayerNumberByUserID[player.User.UserID];

                // 1. Speak events
                foreach (SpeechEvent speakEvent in player.SpeechEvents)
                {
                    if (first)
                    {
                        // Minutes since session start rounded to two places, e.g. an event 90
                        // seconds in gives "1.5"; equal labels are stored once.
                        double temp = Math.Round((speakEvent.TimeStamp - sessionStart).TotalMinutes, 2);
                        if (_SpeechXData.Contains(temp.ToString()) == false)
                        {
                            _SpeechXData.Add(temp.ToString());
                        }
                    }
                    // A player gets a speech list only if they have at least one speech event.
                    if (_SpeechData.ContainsKey(playerIndex) == false)
                    {
                        _SpeechData.Add(playerIndex, new List<double>());
                    }
                    _SpeechData[playerIndex].Add(speakEvent.SpeakShare);
                }

                // 2. Movement
                foreach (Movement movement in player.Movements)
                {
                    if (first)
                    {
                        double time = Math.Round((movement.TimeStamp - sessionStart).TotalMinutes, 2);

                        if (!_MovementXData.Contains(time.ToString()))
                        {
                            _MovementXData.Add(time.ToString());
                        }
                    }

                    if (_MovementData.ContainsKey(playerIndex) == false)
                    {
                        _MovementData.Add(playerIndex, new List<double>());
                    }
                    _MovementData[playerIndex].Add(movement.Distance);
                }

                // Interactions
                List<double> Scores = new List<double>();
                // Each player starts with one zero per riddle in _puzzleOrder (seven), and each
                // interaction event then adds its Score to its riddle's slot.
                for (int count = 0; count < _puzzleOrder.Count; count++)
                {
                    Scores.Add(0.0);
                }

                _InteractionData.Add(playerIndex, Scores);
                foreach (InteractionEvent iEvent in player.InteractionEvents)
                {
                    Huxley1Riddles riddle = (Huxley1Riddles)iEvent.Riddle;
                    int index = _puzzleOrder.IndexOf(riddle);
                    if (index != -1)
                    {
                        _InteractionData[playerIndex][index] += iEvent.Score;
                    }
                }

                // Personalities
                foreach (PlayerPersonality personality in player.PlayerPersonalities)
                {
                    List<double> scoreList = new List<double>();
                    foreach (PlayerPersonalityType type in _UsedPersonalityTypes)
                    {
                        scoreList.Add(personality.PersonalityTypes[type]);
                    }

                    // One list per PlayerPersonality entry, with values in _UsedPersonalityTypes
                    // order; a second entry for the same player makes Dictionary.Add throw.
                    _PersonalityData.Add(playerIndex, scoreList);
                }

                // Cleared after the first player even when that player had no events.
                first = false;
            }

            // Silence at each label is 100 minus all players' speech shares at that position,
            // floored at 0: shares of 30 and 50 give 20, shares of 60 and 55 give 0. Players with
            // shorter lists add nothing at later positions.
            for (int timeStep = 0; timeStep < _SpeechXData.Count; timeStep++)
            {
                double silenceShare = 100.0;
                foreach (ulong userId in _PlayerNumberByUserID.Keys)
                {
                    int playerId = _PlayerNumberByUserID[userId];

                    if (_SpeechData.ContainsKey(playerId))
                    {
                        if (timeStep < _SpeechData[playerId].Count)
                        {
                            silenceShare -= _SpeechData[playerId][timeStep];
                        }
                    }
                }
                if (silenceShare < 0)
                {
                    silenceShare = 0;
                }

                silenceShares.Add(silenceShare);
            }
            // Added after the loop because it needs every player's shares.
            _SpeechData.Add(_silenceNumber, silenceShares);


            GenerateHuxley1Plot(pathToPlotDataDirectory, sessionStart, names, playerNameByPlayerNumber);
        }

        /// <summary>
        /// Called once, at the end of ParseSessionData; an override can build a different plot from
        /// the parsed fields.
        /// </summary>
        protected virtual void GenerateHuxley1Plot(string pathToPlotDataDirectory, DateTime sessionStart, List<string> playerNames, Dictionary<int, string> playerNameByPlayerNumber)
        {
            _huxOnePlot = new HuxOnePlotV4(_TimesByScene, sessionStart, playerNames, _SpeechData, _SpeechXData, _MovementData, _MovementXData, _InteractionData, _PersonalityData, playerNameByPlayerNumber, _TargetPlayerNumber, true, pathToPlotDataDirectory);
        }

        public void WriteHtmlToPath(string targetPath)
        {
            // _huxOnePlot is assigned only by the base GenerateHuxley1Plot, so an override must
            // assign it for this call to have a plot to write.
            _huxOnePlot.WriteHtmlToPath(targetPath);
        }
    }
}
