/*
 * Draws polar scatter traces for each data series, ignoring scene changes and laying out with a
 * fixed personality value. Normally each series is one filled trace that uses the x data as
 * angles. With SeparatePersonalityRegions set, the player name string itself is treated as the
 * angle list. An extra unfilled helper trace is then declared from the same lists minus their last
 * element, and both variable names are returned joined by a comma.
 */
using System;
using System.Collections.Generic;

namespace HtmlPlotter.PlotTypes
{
    /// <summary>
    ///     Draws the radar chart.
    /// </summary>
    public class RadarChart : HtmlPlot
    {
        /// <summary>
        ///     Value is subtracted by each value <see cref="Data" /> and the resulting value is then drawn. This is needed,
        ///     because the regions are drawn too far away from eachother, if the actual values are used.
        /// </summary>
        private readonly double _biggestPersonalityValue;

        public bool SeparatePersonalityRegions;

        private static int nextFreeId = 1;

        public RadarChart(string plotTitle, string xAxisName, string yAxisName, Dictionary<int, List<double>> data, List<string> xAxisTicks,  double biggestPersonalityValue, Dictionary<int, string> playerNameByPlayerNumber) : base(plotTitle, xAxisName, yAxisName, data, xAxisTicks, playerNameByPlayerNumber)
        {
            _biggestPersonalityValue = biggestPersonalityValue;
            _Type = PlotType.RadarChart;
        }

        protected override double GeneratePlotData(List<PlotMarker> sceneChanges)
        {
            return base.GeneratePlotData(new List<PlotMarker>());
        }

        protected override void GenerateLayout(List<PlotMarker> sceneChangeInformation, double maxYValue) 
        {
            GenerateLayoutForRadarCharts(_biggestPersonalityValue);
        }

        /// <summary>
        ///     Incorporates <see cref="SeparatePersonalityRegions" />
        /// </summary>
        protected override string GenerateDataVariable<T, TU>(string playerName, int playerNumber, List<T> xData, List<TU> yData, FillStyle fill = FillStyle.None)
        {
            string thetaList = "";
            string rList = GetListString(yData);
            string thetaCentral = "";
            string rCentral = "";
            string centralColor = "";

            // Example: a name of ['A', 'B', 'C'] splits into three parts, the helper angles become
            // ['A', 'B'], the color text is B with spaces and quotes trimmed, and the trace is
            // named B Group. The name needs at least one comma, or reading the second part throws.
            if (SeparatePersonalityRegions)
            {
                thetaList = playerName;

                var splitted = thetaList.Split(new char[] { ',' });
                for (int index = 0; index < splitted.Length - 1; index++)
                {
                    thetaCentral += splitted[index] +",";
                }
                thetaCentral = thetaCentral.Trim(new char[] { ',' }) + "]";
                centralColor = splitted[1].Trim().Trim(new char[] { '\'' });
                playerName = centralColor + " Group";

                // The radius list is cut the same way, dropping its last comma-separated value so
                // it lines up with the helper angles.
                splitted = rList.Split(new char[] { ',' });
                for (int index = 0; index < splitted.Length - 1; index++)
                {
                    rCentral += splitted[index] + ",";
                }

                rCentral = rCentral.Trim(new char[] { ',' }) + "]";
            }
            else
            {
                thetaList = GetListString(xData);
            }

                

            // Spaces are removed so the name can form a JavaScript variable name; for example, B
            // Group for player 2 gives _BGroup_2 and the helper _BGroup_2helper.
            var id = $"_{playerName.Replace(" ", "")}_{playerNumber}";

            var idCentral = id + "helper";
            // The helper trace is declared first, with no fill, and is colored by player number
            // when a region color was read.
            if (SeparatePersonalityRegions)
            {
                _Content.Add($"var {idCentral} = {{");
                _Content.Add("type: 'scatterpolar',");
                _Content.Add("mode: 'lines',");
                _Content.Add($"theta: {thetaCentral},");
                _Content.Add($"r: {rCentral},");
                _Content.Add($"name: '{playerName}',");
                _Content.Add("fill: 'none',");
                if (centralColor != "")
                {
                    //Give the main line a color.
                    _Content.Add($"line: {{color: '{HtmlPlotFactory.ColorByPlayerNumber[playerNumber]}'}},");
                }
                _Content.Add("};");
            }

            _Content.Add($"var {id} = {{");
            _Content.Add("type: 'scatterpolar',");
            _Content.Add("mode: 'lines',");
            // Width 0 hides the outline and leaves only the filled area; in region mode the fill
            // gets the player color at half opacity.
            _Content.Add("line: {width:0,");
            if (centralColor != "")
            {
                //Remove the blue lines from the personality regions
                _Content.Add($"color: '{HtmlPlotFactory.ColorByPlayerNumber[playerNumber]}',");
                _Content.Add("opacity: 0.5,");
            }
            _Content.Add("},");
            _Content.Add($"theta: {thetaList},"); //personalityNames - string
            _Content.Add($"r: {rList},"); //yData - scores
            _Content.Add($"name: '{playerName}',");
            _Content.Add("fill: 'toself',");
            _Content.Add("};");

            if (SeparatePersonalityRegions)
            {
                id = id + "," + idCentral;
            }

            return id;
        }
    }
}
