/*
 * Builds a seven-page HTML report for one game session, setting its per-scene times against
 * group-wide time distributions read from comma-separated data files, and adding communication,
 * movement, interaction and personality charts. The constructor does all the work in a fixed
 * order. It stores the inputs, sets the green-scheme flags and fills the static scene tables
 * through InitializeScenes. It then sums the scene times into end markers and a total, adds the
 * pages and generates the HTML. WriteHtmlToPath only writes the result. The static tables are
 * filled once per process from the first instance's data directory and shared by later instances.
 */
using ZalvaNor.Util;
using HtmlPlotter;
using HtmlPlotter.PlotFactory;
using HtmlPlotter.PlotTypes;
using HtmlPlotterNetStandard.PlotFactory;
using System;
using System.Collections.Generic;
using System.IO;

namespace HtmlPlotterNetStandard.PlotCollections
{
    public class HuxOnePlotV4
    {
        /// <summary>
        /// Sum of every scene time in _timesBySceneNumber, including scenes with no name; the
        /// page-four total plot uses it rounded to two decimals.
        /// </summary>
        private double _totalGameTime;
        /// <summary>
        /// Static, and filled only by InitializeScenes with scenes 1 to 5; every scene file read on
        /// page four must map to one of these numbers, or the name lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<int, string> _sceneNamesBySceneNumber = new Dictionary<int, string>();
        /// <summary>
        /// Median time per scene number, with -1 for the file named Total; it is static, so it is
        /// shared across instances.
        /// </summary>
        private static Dictionary<int, double> _medianBySceneNumber = new Dictionary<int, double>();
        /// <summary>
        /// Per scene, a 45-entry table indexed by whole time value, holding the fraction of the
        /// group counted at later positions in the file; see InitializeScenes.
        /// </summary>
        private static Dictionary<int, double[]> _percentWorseThanGroupByScene = new Dictionary<int, double[]>();
        private Dictionary<int, double> _timesBySceneNumber;
        private Dictionary<int, List<double>> _movementData;
        private List<string> _movementXData;
        private Dictionary<int, List<double>> _speechData;
        private List<string> _speechXData;
        private Dictionary<int, List<double>> _interactionData;
        private Dictionary<int, List<double>> _personalityData;
        private Dictionary<int, string> _playerNameByPlayerNumber;
        private bool _useGreenVersion;
        /// <summary>
        /// These labels keep their embedded single quotes, and the puzzle names below keep their
        /// &lt;br&gt; breaks; both lists go to the plots exactly as written.
        /// </summary>
        private List<string> _personalityTypes = new List<string>{"\'Explorer\'", "\'Genius\'", "\'Knowledge Sharer\'"};
        private HtmlPlotFactory _plotter;
        private string _gameName = "Huxley 1";
        /// <summary>
        /// Relative default used when no plotting directory is given; otherwise the constructor
        /// replaces it before InitializeScenes reads it.
        /// </summary>
        private string _globalPlayerDataDirectory = "../../../Data/";
        private string _pathToPlottingDirectory;
        private string _timeColor = "#ff9933";
        private string _medianColor = "#295e29";
        private List<string> _puzzleNames = new List<string> {
            "\'Planet<br>Surface\'",
            "\'Mirrors &<br>Lasers\'",
            "\'Color<br>Mixer\'",
            "\'Wheel<br>Puzzle\'",
            "\'Pipe<br>Puzzle\'",
            "\'Maze\'",
            "\'Brain\'"
        };


        /// <summary>
        /// Holds one marker per named scene, placed at the cumulative time at which that scene
        /// ends; the list is passed to GenerateHtmlData.
        /// </summary>
        List<PlotMarker> _sceneEndPoints = new List<PlotMarker>();

        public HuxOnePlotV4(
            Dictionary<int, double> timesByScene, 
            DateTime gameStartTime,
            List<string> playerNames,
            Dictionary<int, List<double>> speechData,
            List<string> speechXData,
            Dictionary<int, List<double>> movementData,
            List<string> movementXData,
            Dictionary<int, List<double>> interactionData,
            Dictionary<int, List<double>> personalityData,
            Dictionary<int, string> playerNameByPlayerNumber,
            int targetPlayerNumber,
            bool useGreenVersion = false,
            string pathToPlottingDirectory = "")
        {
            _timesBySceneNumber = timesByScene;
            _speechData = speechData;
            _speechXData = speechXData;
            _movementData = movementData;
            _movementXData = movementXData;
            _interactionData = interactionData;
            _personalityData = personalityData;
            _playerNameByPlayerNumber = playerNameByPlayerNumber;
            _useGreenVersion = useGreenVersion;
            // These static switches are set before any page or the factory is created, and being
            // static they stay in effect for any later report in the same process.
            FactoryPageV2.UseGreenVersion = _useGreenVersion;
            HtmlPlotFactory.UseGreenScheme = _useGreenVersion;

            // An empty path leaves _pathToPlottingDirectory null, and concatenating null with a
            // string yields just the suffix, so image paths stay relative, such as
            // Images/Belvora-01.png. A non-empty path is joined without a separator, so it must
            // end with one.
            if (pathToPlottingDirectory != "")
            {
                _pathToPlottingDirectory = pathToPlottingDirectory;
                _globalPlayerDataDirectory = pathToPlottingDirectory + "Data/";
                FactoryPage.LogoPath = pathToPlottingDirectory + "Images/zalvanor-logo-onwhite.svg";
            }

            // This call must follow the data-directory assignment above. It must also precede the
            // marker loop, which reads _sceneNamesBySceneNumber, and the pages, which read the
            // medians and percentage tables.
            InitializeScenes();

            double currentTime = 0;

            Log.LogInfo("setting markers");
            // Sorting the scene numbers makes the running sum follow scene order; for times {2:
            // 4.5, 1: 3.0} the markers land at 3.0 and 7.5, and the total is 7.5.
            var keys = new List<int>(_timesBySceneNumber.Keys);
            keys.Sort();
            foreach (int sceneNumber in keys)
            {
                Log.LogInfo($"adding scene {sceneNumber}");
                Log.LogInfo($"time {_timesBySceneNumber[sceneNumber]}");

                currentTime += _timesBySceneNumber[sceneNumber];

                // Scenes without a name still add to currentTime but get no marker.
                if (_sceneNamesBySceneNumber.ContainsKey(sceneNumber))
                {
                    Log.LogInfo("name " + _sceneNamesBySceneNumber[sceneNumber]);
                    _sceneEndPoints.Add(new PlotMarker(_sceneNamesBySceneNumber[sceneNumber], currentTime));
                }

            }
            Log.LogInfo($"finished setting markers - total time: {currentTime}");
            _totalGameTime = currentTime;

            Log.LogInfo("starting plotter");
            _plotter = new HtmlPlotter.HtmlPlotFactory(_gameName, playerNames, pathToPlottingDirectory);

            // Pages are added in report order, and the page numbers 1 to 7 passed to their
            // constructors match that order; page six needs targetPlayerNumber to be a key in
            // personalityData.
            _plotter.AddPage(GenerateFirstPage(gameStartTime));
            _plotter.AddPage(GenerateSecondPage());
            _plotter.AddPage(GenerateThirdPage());
            _plotter.AddPage(GenerateFourthPage());
            _plotter.AddPage(GenerateFifthPage());
            _plotter.AddPage(GenerateSixthPage(targetPlayerNumber));
            _plotter.AddPage(GenerateSeventhPage());

            // HTML is generated only after every page has been added, using the scene-end markers.
            _plotter.GenerateHtmlData(_sceneEndPoints, gameStartTime.ToString(), playerNameByPlayerNumber);
        }

        public void WriteHtmlToPath(string targetPath)
        {
            _plotter.WriteToFile(targetPath);
        }

        private void InitializeScenes()
        {
            // Runs once per process, because the tables are static and Dictionary.Add throws on a
            // duplicate key, so a second pass would fail.
            if (_sceneNamesBySceneNumber.Count == 0)
            {
                _sceneNamesBySceneNumber.Add(1, "Planet Surface");
                _sceneNamesBySceneNumber.Add(2, "Mirrors & Lasers");
                _sceneNamesBySceneNumber.Add(3, "Color Mixer");
                _sceneNamesBySceneNumber.Add(4, "Maze");
                _sceneNamesBySceneNumber.Add(5, "Brain");

                // Each file in the data directory holds one distribution: a file named Total gives
                // scene -1, and any other name must end in a number after its last 'e'.
                string[] files = Directory.GetFiles(_globalPlayerDataDirectory);
                for (int i = 0; i < files.Length; i++)
                {
                    // Takes the text after the last '/' and before the first '.'; for
                    // ../../../Data/Scene3.csv this yields Scene3, and the split on 'e' below then
                    // yields 3.
                    var fileName = files[i].Split('/')[files[i].Split('/').Length - 1].Split('.')[0];
                    var sceneNumber = -1;
                    if (fileName == "Total") { sceneNumber = -1; }
                    else
                    {
                        // int.Parse throws FormatException when the text after the last 'e' is not
                        // a whole number.
                        sceneNumber = int.Parse(fileName.Split('e')[fileName.Split('e').Length - 1]);
                    }

                    Log.LogInfo($"Scene {sceneNumber}");

                    var timesAndCounts = ParseGlobalTimeDistribution(files[i]);
                    var times = timesAndCounts.Item1;
                    var counts = timesAndCounts.Item2;

                    // The table is indexed by time value, so every time in the file must be a
                    // whole number from 0 to 44, or the assignment below throws
                    // IndexOutOfRangeException.
                    double[] runningTimeTotals = new double[45];

                    double combinedTotals = 0f;
                    // Walking backwards, each time receives the count of all entries after it
                    // before its own count is added; for times 1,2,3 with counts 2,3,5 this sets
                    // [3]=0, [2]=5 and [1]=8, with a total of 10.
                    for (int j = counts.Count - 1; j >= 0; j--)
                    {
                        double count = counts[j];
                        int time = int.Parse(times[j]);
                        runningTimeTotals[time] = combinedTotals;
                        combinedTotals += count;
                    }

                    double halfTotal = combinedTotals / 2f;

                    double incrementalTotal = 0f;
                    // The median is the first time at which the cumulative count reaches half the
                    // total; with the counts above, half is 5, and 2+3 reaches it at time 2.
                    for (int j = 0; j < counts.Count; j++)
                    {
                        double count = counts[j];
                        int time = int.Parse(times[j]);

                        if (incrementalTotal + count >= halfTotal)
                        {
                            // Dictionary.Add throws if two files map to the same scene number.
                            _medianBySceneNumber.Add(sceneNumber, time);
                            break;
                        }

                        incrementalTotal += count;
                    }

                    double previousValue = 0f;
                    // Turns the totals into fractions of the group, filling each zero entry from
                    // the next higher index; in the example, [0] takes 8 from [1], giving 0.8,
                    // 0.8, 0.5 and 0 for indexes 0 to 3, and 0 above that. If every count is zero,
                    // the division gives NaN.
                    for (int j = runningTimeTotals.Length - 1; j >= 0; j--)
                    {
                        double value = runningTimeTotals[j];
                        if (value == 0) { value = previousValue; }

                        runningTimeTotals[j] = value / combinedTotals;
                        previousValue = value;
                    }

                    _percentWorseThanGroupByScene.Add(sceneNumber, runningTimeTotals);
                }
            }
        }

        private FactoryPage GenerateFirstPage(DateTime startTime)
        {
            var imgPath = _pathToPlottingDirectory + "Images/Belvora-01.png";
            var page = new FactoryPageV2(1, true, imgPath, false, true);
            // Only the first page carries the session start date.
            page.AddStartDateOnFirstPage(startTime);

            return page;
        }

        private FactoryPage GenerateSecondPage()
        {
            var imgPath = _pathToPlottingDirectory + "Images/Belvora-02.png";
            return new FactoryPageV2(2, true, imgPath, false, true);
        }

        private FactoryPage GenerateThirdPage()
        {
            var imgPath = _pathToPlottingDirectory + "Images/Belvora-03.png";
            return new FactoryPageV2(3, true, imgPath, false, true);
        }

	
	/// <summary>
	/// Lays out one small distribution plot per scene file in rows of three, then a wider centered
	/// plot for the Total file; each plot marks the group median and, where one exists, the
	/// report's own time.
	/// </summary>
	private FactoryPage GenerateFourthPage(){
		
	    // Picks the alternate background image when the green version is on; pages five and six
	    // make the same choice.
	    var imgPath = _pathToPlottingDirectory+ "Images/Belvora-04_GELB.png";
	    if (_useGreenVersion){
		imgPath = _pathToPlottingDirectory+ "Images/Belvora-04_GRUEN.png";
	    }
	    var page = new FactoryPageV2(4,true,imgPath,false,true);

	    var divSectionSpacer = new GenericDiv(new List<string>(),"style=\"height:25px\"");
	    var divRowSpacer = new GenericDiv(new List<string>(),"style=\"height:0px\"");
	    var divRowPadding = new GenericDiv(new List<string>(),"style=\"height:8px\"");

	    PlotTable group = new PlotTable(3,false);

	    // Stays -1 unless a file named Total exists; the total plot below indexes files with it,
	    // so that file is required.
	    int groupOverviewIndex = -1;

	    double barHeightWeight = .9;
	    int topMargins = 5;

	    var files = Directory.GetFiles(_globalPlayerDataDirectory);

	    page.AddDiv(divRowPadding,false);
	    // Directory.GetFiles does not promise any order, so the row in which each scene appears
	    // depends on the order the files are returned.
	    for (int i = 0; i < files.Length; i++)
	    {
		var fileName = files[i].Split('/')[files[i].Split('/').Length - 1].Split('.')[0];
		if (fileName == "Total") { groupOverviewIndex = i; continue; }

		var timesAndCounts = ParseGlobalTimeDistribution(files[i]);
		var times = timesAndCounts.Item1;
		var counts = timesAndCounts.Item2;

		var sceneNumber = int.Parse( fileName.Split('e')[fileName.Split('e').Length - 1]);

		List<PlotMarker> extraMarkers = new List<PlotMarker>();

		// A scene missing from _timesBySceneNumber gets no your-time marker and is passed a time
		// of 0.
		double yourTime = 0;
		if (_timesBySceneNumber.ContainsKey(sceneNumber)){
		    yourTime = _timesBySceneNumber[sceneNumber];
		    // The time is rounded to one decimal only for the label; the marker itself sits at the
		    // exact time.
		    var yourTimeMarker = new PlotMarker($"your time: {Math.Round(yourTime,1)} min",yourTime);
		    yourTimeMarker.LineColor = _timeColor;
		    yourTimeMarker.DashType = "solid";
		    extraMarkers.Add(yourTimeMarker);
		}
		var medianMarker = new PlotMarker("median",_medianBySceneNumber[sceneNumber]);
		medianMarker.LineColor = _medianColor;
		medianMarker.AdditionalRelativeOffset *= 1.2;
		extraMarkers.Add(medianMarker);

		GroupResultPlot timesPlot = new GroupResultPlot($"Scene {sceneNumber} - {_sceneNamesBySceneNumber[sceneNumber]}",
						    "",
						    "",
						    counts,
						    times,
						    extraMarkers,
						    _percentWorseThanGroupByScene[sceneNumber],
						    yourTime,
						    _playerNameByPlayerNumber);

		timesPlot.ShowLegend = false;
		timesPlot.ShowAdditionalData = false;
		timesPlot.DivWidth = 330;
		timesPlot.DivHeight = 120f * barHeightWeight;
		timesPlot.DeactivateYAxis = true;
		timesPlot.ShrinkMargins(true);
		timesPlot.TopMargin = topMargins;

	        // The row break uses the file index, which also counts the skipped Total file. With
	        // Scene1 to Scene4 followed by Total, indexes 0 to 2 fill the first row and index 3
	        // starts the second. With Total first, the first row gets only two plots.
	        if (i % 3 == 0 && i != 0)
	        {
	            page.AddPlotTable(group);
	            page.AddDiv(divRowSpacer, false);
	            group = new PlotTable(3, false);
	        }

		group.AddPlottable(timesPlot);

	    }

	    // Flushes the last row, which may hold fewer than three plots.
	    page.AddPlotTable(group);
	    page.AddDiv(divSectionSpacer,false);


	    // The opening and closing tags are written verbatim around the total plot so that it is
	    // centered.
	    GenericTag generalCenterTag = new GenericTag("<center>");
	    page.AddTag(generalCenterTag);


	    var timesAndCountsTotal = ParseGlobalTimeDistribution(files[groupOverviewIndex]);
	 
	    var timesTotal = timesAndCountsTotal.Item1;
	    var countsTotal = timesAndCountsTotal.Item2;

	    // The total time rounded to two decimals is used for both the label and the plotted
	    // position.
	    var yourTimeRounded = Math.Round(_totalGameTime,2);
	    List<PlotMarker> extraMarkersTotal = new List<PlotMarker>();
	    var yourTimeMarkerTotal = new PlotMarker($"your time: {yourTimeRounded} min",yourTimeRounded);
	    yourTimeMarkerTotal.LineColor = _timeColor;
	    yourTimeMarkerTotal.DashType = "solid";
	    extraMarkersTotal.Add(yourTimeMarkerTotal);
	    var medianMarkerTotal = new PlotMarker("median",_medianBySceneNumber[-1]);
	    medianMarkerTotal.LineColor = _medianColor;
	    medianMarkerTotal.AdditionalRelativeOffset *= 1.2;
	    extraMarkersTotal.Add(medianMarkerTotal);

	    GroupResultPlot groupResultPlot = new GroupResultPlot("HUXLEY I Total Gametime",
								  "", "",
								  countsTotal,
								  timesTotal,
								  extraMarkersTotal,
								  _percentWorseThanGroupByScene[-1],
								  yourTimeRounded,
								  _playerNameByPlayerNumber);
	    groupResultPlot.ShowLegend = false;
	    groupResultPlot.DivHeight = 130f * barHeightWeight;
	    groupResultPlot.DivWidth = 510;
	    groupResultPlot.ShrinkMargins(true);
	    groupResultPlot.TopMargin = topMargins;
	    groupResultPlot.DeactivateYAxis = true;
	    page.AddPlot(groupResultPlot);

	    GenericTag generalCenterTag2 = new GenericTag("</center>");
	    page.AddTag(generalCenterTag2);

	    return page;
	}


        private FactoryPage GenerateFifthPage()
        {
            int divWidth = 495;
            float divWeight = 0.975f;
            // The cast truncates 150 * 0.975 = 146.25 to 146 pixels, a height shared by all three
            // stacked plots.
            int divHeight = (int)(150f * divWeight);
            bool moveAdditionalDataToRightSide = true;
            bool moveTitleToLeftSide = true;
            int topMargin = 15;

            var divPlotSpacer = new GenericDiv(new List<string>(),"style=\"height:15px\"");
            var divRowPadding = new GenericDiv(new List<string>(),"style=\"height:3px\"");

            var imgPath = _pathToPlottingDirectory + "Images/Belvora-04_GELB.png";
            if (_useGreenVersion)
            {
                imgPath = _pathToPlottingDirectory + "Images/Belvora-04_GRUEN.png";
            }
            var page = new FactoryPageV2(5,true,imgPath,false,true);

            page.AddDiv(divRowPadding, false);

            GenericTag generalCenterTag = new GenericTag("<center>");
            page.AddTag(generalCenterTag);

            FilledAreaPlot speechPlot = new FilledAreaPlot("Communication",
                                                            "Time [min]",
                                                            "Activity [%]",
                                                            _speechData,
                                                            _speechXData,
                                                            _playerNameByPlayerNumber);
            speechPlot.DivHeight = divHeight;
            speechPlot.DivWidth = divWidth;
            speechPlot.ShrinkMargins(true);
            speechPlot.TopMargin = topMargin;
            speechPlot.LeftMargin = 60;
            speechPlot.MoveTitleToLeftSide = moveTitleToLeftSide;
            speechPlot.MoveAdditionalDataToRightSide = moveAdditionalDataToRightSide;
            page.AddPlot(speechPlot);
            page.AddDiv(divPlotSpacer, false);

            LinePlot linePlot = new LinePlot("Exploration",
                                             "Time [min]",
                                             "Movement [m]",
                                             _movementData,
                                             _movementXData,
                                             _playerNameByPlayerNumber);
            linePlot.DivHeight = divHeight;
            linePlot.DivWidth = divWidth;
            linePlot.ShrinkMargins(true);
            linePlot.TopMargin = topMargin;
            linePlot.LeftMargin = 60;
            linePlot.MoveTitleToLeftSide = moveTitleToLeftSide;
            linePlot.MoveAdditionalDataToRightSide = moveAdditionalDataToRightSide;
            page.AddPlot(linePlot);
            page.AddDiv(divPlotSpacer, false);

            // The interaction bars use the seven puzzle names as category labels instead of a time
            // axis.
            StackedBarPlot stackedBarPlot = new StackedBarPlot("Problem Solving",
                                                                "",
                                                                "Interactions",
                                                                _interactionData,
                                                                _puzzleNames,
                                                                _playerNameByPlayerNumber);
            stackedBarPlot.DivHeight = divHeight;
            stackedBarPlot.DivWidth = divWidth;
            stackedBarPlot.ShrinkMargins(true);
            stackedBarPlot.TopMargin = topMargin;
            stackedBarPlot.LeftMargin = 60;
            stackedBarPlot.BottomMargin = 40;
            stackedBarPlot.MoveTitleToLeftSide = moveTitleToLeftSide;
            stackedBarPlot.MoveAdditionalDataToRightSide = moveAdditionalDataToRightSide;
            page.AddPlot(stackedBarPlot);

            GenericTag generalCenterTag2 = new GenericTag("</center>");
            page.AddTag(generalCenterTag2);

            return page;
        }

        private FactoryPage GenerateSixthPage(int playerNumber)
        {
            double personalityChartsWeight = 0.8;

            var divPuzzleSpace = new GenericDiv(new List<string>(),"style=\"height:12px\"");
            bool moveAdditionalDataToRightSide = true;

            var imgPath = _pathToPlottingDirectory + "Images/Belvora-04_GELB.png";
            if (_useGreenVersion)
            {
                imgPath = _pathToPlottingDirectory + "Images/Belvora-04_GRUEN.png";
            }
            var page = new FactoryPageV2(6,true,imgPath,false,true);

            page.AddDiv(divPuzzleSpace, false);

            PlotTable table = new PlotTable(2, true, new List<(int, int)> { (45, 270), (45, 713) });
            // Wraps just the target player's scores in a new dictionary holding a copied list, so
            // the left chart shows one player while the right chart gets every player's data; a
            // missing playerNumber throws KeyNotFoundException.
            Dictionary<int, List<double>> playerScores = new Dictionary<int, List<double>>
            {
                { playerNumber, new List<double>(_personalityData[playerNumber]) }
            };
            GroupPersonalityChart personalityChartPlayer = new GroupPersonalityChart("Your Personality",
                                                                                     "",
                                                                                     "",
                                                                                     playerScores,
                                                                                     _personalityTypes,
                                                                                     10,
                                                                                     _playerNameByPlayerNumber);
            // Sizes scale by 0.8, giving 480 by 488 for this chart and 480 by 420 for the group
            // chart.
            personalityChartPlayer.DivWidth = 600 * personalityChartsWeight;
            personalityChartPlayer.DivHeight = 610 * personalityChartsWeight;
            personalityChartPlayer.ShrinkMargins(true);
            personalityChartPlayer.RightMargin = 0;
            personalityChartPlayer.MoveAdditionalDataToRightSide = moveAdditionalDataToRightSide;
            personalityChartPlayer.ShowAdditionalData = false;
            personalityChartPlayer.UseAbsolutePosition = true;
            personalityChartPlayer.TopOffset = 16;
            personalityChartPlayer.LeftOffset = 100;
            table.AddPlottable(personalityChartPlayer);

            GroupPersonalityChart personalityChartGroup = new GroupPersonalityChart("Group Personality",
                                                                                    "",
                                                                                    "",
                                                                                    _personalityData,
                                                                                    _personalityTypes,
                                                                                    10,
                                                                                    _playerNameByPlayerNumber);

            personalityChartGroup.DivWidth = 600 * personalityChartsWeight; 
            personalityChartGroup.DivHeight = 525 * personalityChartsWeight;
            personalityChartGroup.ShrinkMargins(true);
            personalityChartGroup.MoveAdditionalDataToRightSide = moveAdditionalDataToRightSide;
            personalityChartGroup.UseAbsolutePosition = true;
            personalityChartGroup.TopOffset = 50;
            personalityChartGroup.LeftOffset = 550;
            personalityChartGroup.UseAbsolutePositionForAdditionalData = true;
            personalityChartGroup.AdditionalDataLeftOffset = 1000;
            personalityChartGroup.AdditionalDataTopOffset = 233;
            table.AddPlottable(personalityChartGroup);
            page.AddPlotTable(table);

            return page;
        }

        private FactoryPage GenerateSeventhPage()
        {
            var imgPath = _pathToPlottingDirectory + "Images/Belvora-05.png";
            return new FactoryPageV2(7,true,imgPath,false,true);
        }

        /// <summary>
        /// Reads only the first two lines. The first becomes the time labels as strings, which
        /// callers parse as integers, and the second becomes counts parsed as integers and widened
        /// to double. Callers index the times by the positions of the counts, so the first line
        /// needs at least as many entries. A file with fewer than two lines makes the Split call
        /// throw NullReferenceException.
        /// </summary>
        private Tuple<List<string>, List<double>> ParseGlobalTimeDistribution(string pathToDataFile)
        {
	    StreamReader sr = new StreamReader(pathToDataFile);
	    string xText = sr.ReadLine();
	    string yText = sr.ReadLine();
	    sr.Close();

	    var x = new List<string>(xText.Split(','));
	    var y = new List<double>();
	    foreach (var countText in yText.Split(',')){
		y.Add((double)int.Parse(countText));
	    }

	    return new Tuple<List<string>, List<double>>(x, y);
	}

    }

}
