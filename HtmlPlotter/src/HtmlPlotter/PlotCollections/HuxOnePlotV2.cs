/*
 * Builds a two-page HTML report that compares one group's game session with stored distributions
 * of other players' times. The constructor does all of the work. It stores its inputs, loads the
 * distribution files once into static per-scene tables of medians and percentile arrays, adds up
 * the scene times into cumulative end markers, and then passes both pages to HtmlPlotFactory,
 * which writes the result to targetPath. InitializeScenes must run before GenerateSecondPage,
 * because the second page reads the medians, percentile arrays and scene names that it fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalvaNor.Util;
using HtmlPlotter.PlotTypes;
using HtmlPlotter.PlotFactory;

namespace HtmlPlotter.PlotCollections
{
    /// <summary>
    /// This class generates a set of global plots in html for the first version
    /// of Huxley core game that will run in DalreTix 
    /// </summary>
    public class HuxOnePlotV2
    {
        /// <summary>
        /// The whole report is generated and written during construction, so creating an instance
        /// is the only way to use this class.
        /// </summary>
        public HuxOnePlotV2(Dictionary<int, double> timesByScene, string gameStartTime, List<string> playerNames, string targetPath,
                Dictionary<int, List<double>> speechData, List<string> speechXData, Dictionary<int, List<double>> movementData,
                    List<string> movementXData, Dictionary<int, List<double>> interactionData, Dictionary<int, List<double>> personalityData,
                    Dictionary<int, String> playerNameByPlayerNumber, string pathToPlottingDirectory = "")
        {
            _timesBySceneNumber = timesByScene;
            _speechData = speechData;
            _speechXData = speechXData;
            _movementData = movementData;
            _movementXData = movementXData;
            _interactionData = interactionData;
            _personalityData = personalityData;
            _playerNameByPlayerNumber = playerNameByPlayerNumber;            
            // A non-empty path is joined directly with "Data/" and "Images/...", so it must end
            // with '/'. An empty path keeps the relative default directory and the factory's
            // default logo path.
            if(pathToPlottingDirectory != "")
            {
                _globalPlayerDataDirectory = pathToPlottingDirectory + "Data/";
                FactoryPage.LogoPath = pathToPlottingDirectory + "Images/zalvanor-logo-onwhite.svg";
            }
            // This must come before the marker loop, which looks up scene names that
            // InitializeScenes fills.
            InitializeScenes();

            double timeLeftMarker = 0.0;
            Log.LogInfo("setting markers");
            // The keys are sorted so that the running sum follows scene order. For example, times
            // {2: 4.0, 1: 3.5} give markers at 3.5 for scene 1 and 7.5 for scene 2. A scene
            // without a known name still adds to the total but gets no marker.
            List<int> sceneNumbers = new List<int>(_timesBySceneNumber.Keys);
            sceneNumbers.Sort();
            foreach(int sceneKey in sceneNumbers)
            {
                Log.LogInfo("adding scene " + sceneKey);
                Log.LogInfo("time " + _timesBySceneNumber[sceneKey]);
                timeLeftMarker += _timesBySceneNumber[sceneKey];
                if (_sceneNamesBySceneNumber.ContainsKey(sceneKey))
                {
                    Log.LogInfo("name " + _sceneNamesBySceneNumber[sceneKey]);
                    _sceneEndPoints.Add(new PlotMarker(_sceneNamesBySceneNumber[sceneKey], timeLeftMarker));
                }
            }
            Log.LogInfo("finished setting markers - total time: " + timeLeftMarker);
            _totalGameTime = timeLeftMarker;

            Log.LogInfo("starting plotter");
            // The pages must be added before GenerateHtmlData, and the data must be generated
            // before WriteToFile.
            HtmlPlotFactory plotFactory = new HtmlPlotFactory(_gameName, playerNames, pathToPlottingDirectory);
            plotFactory.AddPage(GenerateFirstPage());
            plotFactory.AddPage(GenerateSecondPage());
            plotFactory.GenerateHtmlData(_sceneEndPoints, gameStartTime, _playerNameByPlayerNumber);
            plotFactory.WriteToFile(targetPath);
        }

        #region Plot Generators
        private void InitializeScenes()
        {
            // The tables are static, so only the first instance in a process reads the data
            // directory. Later instances reuse those tables even if they were given a different
            // pathToPlottingDirectory.
            if (_sceneNamesBySceneNumber.Count == 0)
            {
                _sceneNamesBySceneNumber.Add(1, "Planet Surface");
                _sceneNamesBySceneNumber.Add(2, "Mirrors & Lasers");
                _sceneNamesBySceneNumber.Add(3, "Color Mixer");
                _sceneNamesBySceneNumber.Add(4, "Maze");
                _sceneNamesBySceneNumber.Add(5, "Brain");
                string[] dataFiles = Directory.GetFiles(_globalPlayerDataDirectory);
                for (int i = 0; i < dataFiles.Length; ++i)
                {
                    // Takes the last '/'-separated segment and keeps the part before its first
                    // '.'. Only '/' is treated as a separator.
                    string fileName = dataFiles[i].Split('/')[dataFiles[i].Split('/').Length - 1].Split('.')[0];
                    int sceneNumber;
                    if (fileName == "Total") { sceneNumber = -1; }
                    else
                    {
                        // The scene number is the text after the last 'e'; for example, "Scene3"
                        // gives 3. A name that has no integer there makes int.Parse throw. A
                        // repeated scene number makes the later Add calls throw.
                        sceneNumber = int.Parse(fileName.Split('e')[fileName.Split('e').Length - 1]);
                    }
                    Log.LogInfo("Scene " + sceneNumber);
                    Tuple<List<string>, List<double>> data = ParseGlobalTimeDistribution(dataFiles[i]);
                    List<string> xData = data.Item1;
                    List<double> yData = data.Item2;
                    // There are 45 fixed bins, so every x label in a data file must parse to an
                    // integer from 0 to 44.
                    double[] percentages = new double[45];
                    double runningSum = 0.0;
                    // This walks backwards, so each bin receives the sum of the counts listed
                    // after it in the file. For x = 0,1,2 and y = 5,3,2 this gives [0]=5, [1]=2
                    // and [2]=0, with runningSum = 10.
                    for(int index = yData.Count - 1; index >= 0; --index)
                    {
                        double count = yData[index];
                        int timeIndex = int.Parse(xData[index]);
                        percentages[timeIndex] = runningSum;
                        runningSum += count;
                    }
                    // The median bin is the first entry, in file order, where the cumulative count
                    // reaches half the total. With counts 5,3,2 the half is 5, which is reached at
                    // the first entry, so the median is bin 0.
                    double median = runningSum / 2.0;
                    double sum = 0.0;
                    for (int index = 0; index < yData.Count; ++index)
                    {
                        double count = yData[index];
                        int timeIndex = int.Parse(xData[index]);
                        if (sum + count >= median)
                        {
                            _medianBySceneNumber.Add(sceneNumber, timeIndex);
                            break;
                        }
                        sum += count;
                    }
                    // Zero entries, including bins that no data entry filled, take the value of
                    // the next higher bin. The values are then divided by the total, so [5,2,0,…]
                    // becomes [0.5,0.2,0,…]. The result is the share of counts listed after each
                    // bin.
                    double previousValue = 0.0;
                    for(int index = percentages.Length - 1; index >= 0; --index)
                    {
                        double p = percentages[index];
                        if(p == 0) { p = previousValue; }
                        percentages[index] = p / runningSum;
                        previousValue = p;
                    }
                    // Scene -1 holds the result for the "Total" file.
                    _percentWorseThanGroupByScene.Add(sceneNumber, percentages);
                }
            }

        }
        
        /// <summary>
        /// Three per-player plots, all 350 pixels high, built from the series passed to the
        /// constructor.
        /// </summary>
        private FactoryPage GenerateFirstPage()
        {
            FactoryPage page = new FactoryPage(true, true);

            FilledAreaPlot speechPlot = new FilledAreaPlot("Communication", "Time [min]",
                    "Activity [%]", _speechData, _speechXData, _playerNameByPlayerNumber);
            speechPlot.DivHeight = 350;
            page.AddPlot(speechPlot);

            LinePlot movementPlot = new LinePlot("Exploration", "Time [min]", "Movement [m]", _movementData, _movementXData, _playerNameByPlayerNumber);
            movementPlot.DivHeight = 350;
            page.AddPlot(movementPlot);

            // The x categories are the seven puzzle names, which carry their own single quotes as
            // part of the strings.
            StackedBarPlot interactionPlot = new StackedBarPlot("Problem Solving", "", "Meaningful Interactions", _interactionData, _puzzleNames, _playerNameByPlayerNumber);
            interactionPlot.DivHeight = 350;
            page.AddPlot(interactionPlot);

            return page;
        }

        /// <summary>
        /// Shows the personality chart, a grid with one time distribution per scene, and the total
        /// game time compared with the stored distributions.
        /// </summary>
        private FactoryPage GenerateSecondPage()
        {
            FactoryPage page = new FactoryPage(true, false);

            GroupPersonalityChart personalityPlot = new GroupPersonalityChart("Personalities", "", "", _personalityData,
                            _personalityTypes, 10, _playerNameByPlayerNumber);
            personalityPlot.DivHeight = 350;
            personalityPlot.ShrinkMargins(true);
            page.AddPlot(personalityPlot);

            GenericDiv timeResultDiv = new GenericDiv(new List<string> { "<center><font size=\"5\">" + "Time per Scene" + "</font><br/>"
                    + "Time per scene for the group in comparison to other players." + "</center><br/>" });
            page.AddDiv(timeResultDiv, false);

            PlotTable timePlottable = new PlotTable(2, false, null);
            int gameResultIndex = -1;
            // Each plot is added in the order the directory listing returns, not in scene-number
            // order. The index of the "Total" file is kept for the final plot.
            string[] dataFiles = Directory.GetFiles(_globalPlayerDataDirectory);
            for(int i = 0; i < dataFiles.Length; ++i)
            {
                string fileName = dataFiles[i].Split('/')[dataFiles[i].Split('/').Length - 1].Split('.')[0];
                if(fileName == "Total") { gameResultIndex = i; continue; }
                Tuple<List<string>, List<double>> data = ParseGlobalTimeDistribution(dataFiles[i]);
                List<string> xData = data.Item1;
                List<double> yData = data.Item2;
                int sceneNumber = int.Parse(fileName.Split('e')[fileName.Split('e').Length - 1]);
                List<PlotMarker> timeMarker = new List<PlotMarker>();
                double timeOfUser = 0.0;
                // A scene the group did not play gets no "your time" marker, and 0 is passed as
                // its time.
                if (_timesBySceneNumber.ContainsKey(sceneNumber))
                {
                    timeOfUser = _timesBySceneNumber[sceneNumber];
                    PlotMarker groupMarker = new PlotMarker("your time: " + Math.Round(timeOfUser, 1) + " min", timeOfUser);
                    groupMarker.LineColor = _timeColor;
                    groupMarker.DashType = "solid";
                    timeMarker.Add(groupMarker);
                }
                // The median, percentile and name lookups throw for scene numbers that were not
                // loaded by InitializeScenes or are not named 1 to 5. Because the directory is
                // listed again here, a file added after the static tables were filled would fail
                // these lookups.
                PlotMarker medianMarker = new PlotMarker("median", _medianBySceneNumber[sceneNumber]);
                medianMarker.LineColor = _medianColor;
                // The median marker's label offset is scaled by 1.2 from its default, so it
                // differs from the offset of the time marker.
                medianMarker.AdditionalRelativeOffset *= 1.2;
                timeMarker.Add(medianMarker);

                GroupResultPlot timePlot = new GroupResultPlot("Scene " + sceneNumber + " - " + _sceneNamesBySceneNumber[sceneNumber]
                    , "", "", yData, xData, timeMarker, _percentWorseThanGroupByScene[sceneNumber], timeOfUser,
                        _playerNameByPlayerNumber);
                timePlot.ShowLegend = false;
                timePlot.DivWidth = 400;
                timePlot.DivHeight = 160;
                timePlot.DeactivateYAxis = true;
                timePlottable.AddPlottable(timePlot);
            }
            page.AddPlotTable(timePlottable);

            // This needs a "Total" file in the directory. Without one, gameResultIndex stays -1
            // and the array index throws.
            Tuple<List<string>, List<double>> totalData = ParseGlobalTimeDistribution(dataFiles[gameResultIndex]);
            List<string> totalXData = totalData.Item1;
            List<double> totalYData = totalData.Item2;
            // The total time is rounded to two decimals and used for the label, the marker
            // position and the value passed to the plot. Scene plots round only their label, to
            // one decimal.
            double rTotalGameTime = Math.Round(_totalGameTime, 2);
            List<PlotMarker> totalTimeMarkers = new List<PlotMarker>();
            PlotMarker totalGroupMarker = new PlotMarker("your time: " + rTotalGameTime + " min", rTotalGameTime);
            totalGroupMarker.LineColor = _timeColor;
            totalGroupMarker.DashType = "solid";
            totalTimeMarkers.Add(totalGroupMarker);
            PlotMarker totalMedianMarker = new PlotMarker("median", _medianBySceneNumber[-1]);
            totalMedianMarker.LineColor = _medianColor;
            totalMedianMarker.AdditionalRelativeOffset *= 1.2;
            totalTimeMarkers.Add(totalMedianMarker);

            GroupResultPlot gameResult = new GroupResultPlot("Huxley 1 Total Gametime", "", "", totalYData, totalXData, totalTimeMarkers,
                    _percentWorseThanGroupByScene[-1], rTotalGameTime, _playerNameByPlayerNumber);
            gameResult.ShowLegend = false;
            gameResult.DivHeight = 270;
            gameResult.ShrinkMargins(true);
            gameResult.TopMargin = 80;
            gameResult.DeactivateYAxis = true;
            page.AddPlot(gameResult);

            return page;
        }
        #endregion

        #region Util
        /// <summary>
        /// The file is read as two comma-separated lines: x labels, kept as strings, and integer
        /// counts, converted to double. Entries are paired by position. A count that is not an
        /// integer makes int.Parse throw.
        /// </summary>
        private Tuple<List<string>, List<double>> ParseGlobalTimeDistribution(string pathToDataFile)
        {
            StreamReader dataReader = new StreamReader(pathToDataFile);
            string xLine = dataReader.ReadLine();
            string yLine = dataReader.ReadLine();
            dataReader.Close();

            List<string> xData = new List<string>(xLine.Split(','));
            List<double> yData = new List<double>();
            foreach(string yValue in yLine.Split(','))
            {
                yData.Add((double)int.Parse(yValue));
            }
            return new Tuple<List<string>, List<double>>(xData, yData);
        }
        #endregion

        #region Member Variables
        /// <summary>
        /// Sum of all scene times, including scenes without a name, set once the marker loop
        /// finishes.
        /// </summary>
        private double _totalGameTime = 0.0;
        private Dictionary<int, double> _timesBySceneNumber;
        private Dictionary<int, List<double>> _movementData;
        private List<string> _movementXData;
        private Dictionary<int, List<double>> _speechData;
        private List<string> _speechXData;
        private Dictionary<int, List<double>> _interactionData;
        private Dictionary<int, List<double>> _personalityData;
        private List<string> _personalityTypes = new List<string> { "'Explorer'", "'Genius'", "'Knowledge Sharer'" };
        /// <summary>
        /// These three tables are static and shared by every instance, and they are filled only
        /// once by InitializeScenes.
        /// </summary>
        private static Dictionary<int, string> _sceneNamesBySceneNumber = new Dictionary<int, string>();
        private static Dictionary<int, double> _medianBySceneNumber = new Dictionary<int, double>();
        private static Dictionary<int, double[]> _percentWorseThanGroupByScene = new Dictionary<int, double[]>();
        private string _gameName = "Huxley 1";
        /// <summary>
        /// Relative to the process working directory. It is used only when no plotting directory is
        /// given.
        /// </summary>
        private string _globalPlayerDataDirectory = "../../../Data/";
        private string _timeColor = "#ff9933";
        private string _medianColor = "#ccff99";
        private List<string> _puzzleNames = new List<string> { "'Planet Surface'", "'Mirrors & Lasers'", "'Color Mixer'", "'Wheel Puzzle'",
                                                            "'Pipe Puzzle'", "'Maze'", "'Brain'" };
        /// <summary>
        /// Cumulative scene end times in minutes, each labeled with the name of the scene that ends
        /// there.
        /// </summary>
        private List<PlotMarker> _sceneEndPoints = new List<PlotMarker>();
        private Dictionary<int, String> _playerNameByPlayerNumber;
        #endregion
    }
}
