/*
 * Draws plain line plots: the scene changes passed in are used as layout markers, and the
 * additional data is built by the base method with the flags true, false, false.
 */
using System.Collections.Generic;

namespace HtmlPlotter.PlotTypes
{
    /// <summary>
    ///     The most basic type of HtmlPlot. Allows drawing multiple lines into one plot.
    /// </summary>
    public class LinePlot : HtmlPlot
    {
        public LinePlot(string plotTitle, string xAxisName, string yAxisName, Dictionary<int, List<double>> data, List<string> xAxisTicks, Dictionary<int, string> playerNameByPlayerNumber) : base(plotTitle, xAxisName, yAxisName, data, xAxisTicks, playerNameByPlayerNumber){}

        /// <summary>
        /// Unlike the radar and stacked bar plots, the scene changes reach the layout unchanged
        /// here.
        /// </summary>
        protected override void GenerateLayout(List<PlotMarker> sceneChangeInformation, double maxYValue)
        {
            GenerateLayoutWithPlotMarker(sceneChangeInformation, maxYValue);
        }

        protected override List<string> GenerateAdditionalData()
        {
            return GenerateAdditionalData(true, false, false);
        }
    }
}
