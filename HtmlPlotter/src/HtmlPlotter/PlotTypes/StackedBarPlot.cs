/*
 * Draws stacked bars. The plot type is set to stacked bars, scene changes are replaced by an empty
 * marker list, and the layout ignores both the y maximum and the markers. Additional data is built
 * by the base method with the flags false, true, false.
 */
using System.Collections.Generic;

namespace HtmlPlotter.PlotTypes
{
    /// <summary>
    ///     Creates a stacked bar plot
    /// </summary>
    public class StackedBarPlot : HtmlPlot
    {

        public StackedBarPlot(string plotTitle, string xAxisTitle, string yAxisTitle, Dictionary<int, List<double>> data, List<string> xAxisTicks, Dictionary<int, string> playerNameByPlayerNumber) : base(plotTitle, xAxisTitle, yAxisTitle, data, xAxisTicks, playerNameByPlayerNumber)
        {
            _Type = PlotType.StackedBars;
        }

        protected override double GeneratePlotData(List<PlotMarker> sceneChanges)
        {
            return base.GeneratePlotData(new List<PlotMarker>());
        }

        protected override void GenerateLayout(List<PlotMarker> sceneChangeInformation, double maxYValue)
        {
            GenerateLayoutForStackedBars();
        }

        protected override List<string> GenerateAdditionalData()
        {
            return GenerateAdditionalData(false, true, false);
        }
    }
}
