/*
 * Draws one scene's global frequency curve as a filled area with annotated markers, plus a line
 * comparing the player's completion time to all players. The base plot is created with no data,
 * and the frequencies are then added under a fixed player number. If that number is missing, its
 * name is added to the dictionary passed in. The markers given to the constructor replace the
 * scene changes passed to the generation methods.
 */
using System;
using System.Collections.Generic;

namespace HtmlPlotter.PlotTypes
{
    /// <summary>
    ///     Shows the amount of collected frequencies in a scene divided by player, .i.e. one scene plot.
    ///     Additionally draws markers on call offs.
    /// </summary>
    public class GroupResultPlot : FilledAreaPlot
    {
        private readonly List<PlotMarker> _markers;
        private double[] _worsePlayerPercents;
        private double _completionTime;
        
        public GroupResultPlot(string plotTitle, string xAxisName, string yAxisName, List<double> globalFrequencies, List<string> xAxisTicks, List<PlotMarker> markers, double[] worsePlayerPercents, double completionTime, Dictionary<int, string> playerNameByPlayerNumber) : base(plotTitle, xAxisName, yAxisName, new Dictionary<int, List<double>>(), xAxisTicks, playerNameByPlayerNumber)
        {
            const int globalTimePlayerNumber = 1337;
            if (!playerNameByPlayerNumber.ContainsKey(globalTimePlayerNumber)) playerNameByPlayerNumber.Add(globalTimePlayerNumber, "globalTime");
            _Data.Add(globalTimePlayerNumber, globalFrequencies);
            _markers = markers;
            _worsePlayerPercents = worsePlayerPercents;
            _completionTime = completionTime;

            // Markers are set to display above the curve here; GenerateLayout later makes them
            // fully transparent before drawing them as annotations.
            foreach (var marker in _markers)
                marker.DisplayBelow = false;
        }

        protected override double GeneratePlotData(List<PlotMarker> sceneChanges)
        {
            return base.GeneratePlotData(_markers);
        }

        protected override void GenerateLayout(List<PlotMarker> sceneChangeInformation, double maxYValue)
        {
            foreach (var marker in _markers)
                marker.Opacity = 0;

            GenerateLayoutWithPlotMarkerAsAnnotation(_markers, maxYValue);
        }

        protected override List<string> GenerateAdditionalData()
        {
            if (!ShowAdditionalData) return new List<string>();
            double result = 1;
            string additionalData;
            // Completion seconds index the percentages array by truncation, so 42.7 reads entry
            // 42, and 0.8765 there gives the text 87.65 %. A time past the last index gives 0 %,
            // and a time of 0 replaces the whole text with 'Scene not played'.
            if (_completionTime > _worsePlayerPercents.Length - 1) result = 0;
            else
            {
                int seconds = (int) _completionTime;
                result = _worsePlayerPercents[seconds];
            }

            additionalData = $"<center><p class=\"additionalData\">You were better than {Math.Round(result * 100, 2)} % of all players</p></center>";
            if (_completionTime == 0) additionalData = "Scene not played";
            return new List<string> { additionalData };
        }
    }
}
