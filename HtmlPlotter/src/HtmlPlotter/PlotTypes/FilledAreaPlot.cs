/*
 * Draws stacked filled areas. Each player's trace carries the running total of all earlier
 * players' values at each x tick, in ascending player order. The first trace fills down to zero
 * and each later one fills to the trace before it, so each colored band shows one player's own
 * share. The returned maximum is the highest stacked total and sizes the marker lines and labels.
 * The summary shows averages of the raw, unstacked values.
 */
using System;
using System.Collections.Generic;

namespace HtmlPlotter.PlotTypes
{
    public class FilledAreaPlot:HtmlPlot
    {
        public FilledAreaPlot(string plotTitle,
            string xAxisName, 
            string yAxisName, 
            Dictionary<int, List<double>> data, 
            List<string> xAxisTicks,
            Dictionary<int, String> playerNameByPlayerNumber):
            base(plotTitle, xAxisName, yAxisName, data, xAxisTicks, playerNameByPlayerNumber)
        {
        }


        protected override double GeneratePlotData(List<PlotMarker> sceneChanges)
        {
            // Build plots upon each other
            double[] curDataHeight = new double[_XAxisTicks.Count];
            // initialize arrays
            for (int i = 0; i < curDataHeight.Length; i++)
            {
                curDataHeight[i] = 0;
            }
            bool firstIteration = true;
            string dataVariableString = "";
            double maxYData = 0;
            List<int> playerNumbers = new List<int>(_Data.Keys);
            playerNumbers.Sort();
            foreach (int pn in playerNumbers)
            {
                string playerName = _PlayerNamesByPlayerNumber[pn];

                List<double> curData = _Data[pn];
                // With {0: [1,2], 1: [3,1]} the traces are [1,2] and [4,3], and maxYData ends at
                // 4.
                for (int i = 0; i < curDataHeight.Length; i++)
                {
                    double curValue = curData[i];
                    curDataHeight[i] += curValue;
                    if (curDataHeight[i] > maxYData)
                    {
                        maxYData = curDataHeight[i];
                    }
                }
                // Copied because curDataHeight keeps growing with the next player. The copy keeps
                // this player's running totals fixed.
                List<double> stackedData = new List<double>(curDataHeight);

                string dataVariable;
                // Only the lowest band fills to zero. Later bands fill to the one before, so the
                // areas do not overlap.
                if (firstIteration)
                {
                    dataVariable = this.GenerateDataVariable(playerName, pn, _XAxisTicks, stackedData, FillStyle.ToZero);
                    firstIteration = false;
                }
                else
                {
                    dataVariable = this.GenerateDataVariable(playerName, pn, _XAxisTicks, stackedData, FillStyle.ToNextY);
                }
                dataVariableString += dataVariable + ",";


            }

            if (sceneChanges.Count > 0)
            {
                foreach (PlotMarker marker in sceneChanges)
                {
                    string plotMarkerLabel = AddPlotMarkerLabel(marker, maxYData);
                    dataVariableString += plotMarkerLabel + ",";
                }
            }
            dataVariableString = dataVariableString.Trim(',');

            _Content.Add("var data = [" + dataVariableString + "];");
            return maxYData;
        }

        protected override void GenerateLayout(List<PlotMarker> sceneChangeInformation, double maxYValue)
        {
            GenerateLayoutWithPlotMarker(sceneChangeInformation, maxYValue);
        }

        /// <summary>
        /// Averages are computed from _Data, the unstacked values, not from the stacked totals
        /// drawn.
        /// </summary>
        protected override List<string> GenerateAdditionalData() =>
            GenerateAdditionalData(true, false);
    }
}
