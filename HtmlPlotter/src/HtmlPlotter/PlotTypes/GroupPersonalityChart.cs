/*
 * Draws a radar chart with one closed polygon per player. Its corners lie at the x ticks, and its
 * radius at each corner is the player's value. Scene markers are dropped, the layout fixes the
 * radial axis to 0 through biggestPersonalityValue, and the summary lists only each player's
 * color. Each player produces two scatterpolar traces, an outline and a borderless filled copy,
 * whose names are returned together so both enter the data array.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace HtmlPlotter.PlotTypes
{
    public class GroupPersonalityChart:HtmlPlot
    {
        private readonly double _biggestPersonalityValue;
        private bool fillPlot = true;
        public GroupPersonalityChart(string plotTitle, 
            string xAxisName, 
            string yAxisName, 
            Dictionary<int, List<double>> data, 
            List<string> xAxisTicks, 
            double biggestPersonalityValue,
            Dictionary<int, String> playerNameByPlayerNumber)
            :base(plotTitle, 
                xAxisName, 
                yAxisName, 
                data, 
                xAxisTicks,
                playerNameByPlayerNumber)
        {
            _biggestPersonalityValue = biggestPersonalityValue;
            // The base GenerateDataVariable would throw for RadarChart; the override below
            // replaces it.
            _Type = PlotType.RadarChart;
        }

        protected override double GeneratePlotData(List<PlotMarker> sceneChanges)
        {
            // Passes an empty list so no marker traces are added. The returned maximum is not used
            // by this layout.
            return base.GeneratePlotData(new List<PlotMarker>());
        }

        protected override void GenerateLayout(List<PlotMarker> sceneChangeInformation, double maxYValue)
        {
            GenerateLayoutForRadarCharts(_biggestPersonalityValue);
        }

        protected override string GenerateDataVariable<T,TU>(string playerName, int playerNumber, List<T> xData, List<TU> yData, FillStyle fill = FillStyle.None)
        {
            string playerNameForVariable = string.Format("_{0}_{1}", ToIdentifierPart(playerName), playerNumber);
            var tempXData = new List<T>(xData); // theta data
            // Repeating the first point closes the polygon. Ticks [A,B,C] become [A,B,C,A] and
            // values [3,5,2] become [3,5,2,3]. Empty input makes xData[0] throw.
            tempXData.Add(xData[0]);

            var tempYData = new List<TU>(yData); // r data
            tempYData.Add(yData[0]);

            // line
            _Content.Add("var " + playerNameForVariable + " = {");
            _Content.Add("type: 'scatterpolar',");
            _Content.Add("mode: 'lines',");
            _Content.Add("theta: " + GetListString(tempXData) + ",");
            _Content.Add("r: " + GetListString(tempYData) + ",");
            _Content.Add("name: '" + HttpUtility.JavaScriptStringEncode(playerName) + "',");
            _Content.Add(" fill: 'none',");
            // Indexed without a check, so each player number needs a color entry.
            _Content.Add("line: {color: '" + HtmlPlotFactory.ColorByPlayerNumber[playerNumber] + "'},");
            _Content.Add("};");

            string dataVariables = playerNameForVariable;
            if (fillPlot)
            {
                // color area
                string fillerName = playerNameForVariable + "filling";
                _Content.Add("var " + fillerName + " = {");
                _Content.Add("type: 'scatterpolar',");
                _Content.Add("mode: 'lines',");
                _Content.Add("theta: " + GetListString(tempXData) + ",");
                _Content.Add("r: " + GetListString(tempYData) + ",");
                _Content.Add("name: '" + HttpUtility.JavaScriptStringEncode(playerName) + "',");
                // A zero-width line keeps the filled copy from drawing a second outline over the
                // first trace.
                _Content.Add("line: {width:0,");
                _Content.Add("},");
                // Turns 'rgb(91,155,213)' into 'rgba(91,155,213,0.2)' for a light fill. A hex
                // color such as the silence color has neither 'rgb' nor ')', so it passes through
                // without transparency.
                _Content.Add("fillcolor: '" + HtmlPlotFactory.ColorByPlayerNumber[playerNumber].Replace("rgb", "rgba").Replace(")", ",0.2)") + "',");
                _Content.Add("fill: 'toself',");
                _Content.Add("};");

                // Comma-joined so GeneratePlotData places both traces in the data array.
                dataVariables += "," + fillerName;
            }

            return dataVariables;
        }

        /// <summary>
        /// This class keeps its own copy because the base class's version is private.
        /// </summary>
        private static string ToIdentifierPart(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c) || c == '_')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Named argument, so neither averages nor totals are shown, only the color and name table.
        /// </summary>
        protected override List<string> GenerateAdditionalData() =>
            GenerateAdditionalData(false, false, showPlayerColorMappingOnly:true);
    }
}
