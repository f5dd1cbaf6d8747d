/*
 * Lays out a list of plottables as an html table with a fixed number of columns, optionally topped
 * by a header row of their titles. AddPlottable stores each item and tells it to shrink its
 * margins. GenerateHtmlData then hides each item's own title when headers are used, so the title
 * appears only once, and generates the item's data. WriteHtmlToFile writes the header row and then
 * one cell per item, filling rows from left to right.
 */
using System.Collections.Generic;
using System.IO;

namespace HtmlPlotter.PlotFactory
{
    /// <summary>
    ///     Allows to combine mutilple plots as a table.
    /// </summary>
    public class PlotTable : IHtmlPlottable
    {
        /// <summary>
        /// Shared by all tables, giving each one a distinct div name such as PlotTable1 or
        /// PlotTable2.
        /// </summary>
        private static int nextId = 1;
        private readonly List<IHtmlPlottable> _plottables = new List<IHtmlPlottable>();
        public string divName;
        private readonly int _columns = 1;

        /// <summary>
        ///     Moves the table to one side.
        /// </summary>
        public bool DisableCentering = false;

        /// <summary>
        ///     True, if the plot titles are written as table headers, positioned by <see cref="_absolutePositionsForTableHeaders" />.
        /// </summary>
        private bool _useTitlesAsTableHeaders;

        /// <summary>
        ///     Used to move each tableheader (title of plots) as close to the plot as possible.
        /// </summary>
        private List<(int top, int left)> _absolutePositionsForTableHeaders;

        private List<string> _content = new List<string>();
        public int MarginLeft = 0;

        /// <param name="columns">How many columns should be used in layout?</param>
        public PlotTable(int columns, bool useTitlesAsTableHeaders = false, List<(int top, int left)> absolutePositionsForTableHeaders = null)
        {
            // A column count of zero makes the row logic in WriteHtmlToFile divide by zero.
            _columns = columns;
            _useTitlesAsTableHeaders = useTitlesAsTableHeaders;
            _absolutePositionsForTableHeaders = absolutePositionsForTableHeaders;
            divName = $"PlotTable{nextId}";
            nextId++;
        }

        /// <summary>
        ///     Used to add plots to the table.
        /// </summary>
        public void AddPlottable(IHtmlPlottable plottable)
        {
            _plottables.Add(plottable);
            // Called for every added item, so each plottable renders with reduced margins inside
            // its cell.
            plottable.ShrinkMargins(true);
        }

        public void GenerateHtmlData(List<PlotMarker> sceneChanges)
        {
            foreach (var plottable in _plottables)
            {
                if (_useTitlesAsTableHeaders)
                    plottable.HideTitle();
                plottable.GenerateHtmlData(sceneChanges);
            }
        }

        public void WriteHtmlToFile(StreamWriter htmlWriter)
        {
            htmlWriter.WriteLine("<div id=\"" + divName + "\">");
            // The same flag is checked again when closing, which keeps the center tag balanced.
            if (!DisableCentering)
                htmlWriter.WriteLine("<center>");

            htmlWriter.WriteLine($"<table style=\"width = 100%; margin-left: {MarginLeft}px\">");


            if (_useTitlesAsTableHeaders)
            {
                htmlWriter.WriteLine("<tr>");
                for (int index = 0; index < _plottables.Count; index++)
                {
                    var plottable = _plottables[index];
                    var positionStyle = "";

                    // Positions are matched to plottables by index; items past the end of the
                    // list, or all items when the list is null, get a header with no absolute
                    // position.
                    if (_absolutePositionsForTableHeaders != null && index < _absolutePositionsForTableHeaders.Count)
                    {
                        var positions = _absolutePositionsForTableHeaders[index];
                        var top = positions.top;
                        var left = positions.left;

                        positionStyle = $"style=\"position: absolute; top: {top}px; left: {left}px;\"";
                    }



                    htmlWriter.WriteLine("<th><p class=\"plotTitle\" " + positionStyle + ">" + plottable.GetTitle() + "</p></th>");
                }
                htmlWriter.WriteLine("</tr>");
            }

            // A row opens before the first item of each group and closes after every item whose
            // index modulo the column count equals columns - 1. For 3 columns and 5 items, items
            // 0-2 form row one, which closes at index 2; items 3-4 open row two, and the check
            // after the loop closes it.
            int count = 0;
            bool newLine = false;
            foreach (var plottable in _plottables)
            {
                if (!newLine)
                {
                    htmlWriter.WriteLine("<tr>");
                    newLine = true;
                }

                htmlWriter.WriteLine("<td style=\"padding: 0px;\">");

                plottable.WriteHtmlToFile(htmlWriter);

                htmlWriter.WriteLine("</td>");

                if (count % _columns == _columns - 1)
                {
                    htmlWriter.WriteLine("</tr>");
                    newLine = false;
                }

                count++;
            }

            //Clean up violated table integrity
            if (newLine)
                htmlWriter.WriteLine("</tr>");

            htmlWriter.WriteLine("</table>");
            if (!DisableCentering)
                htmlWriter.WriteLine("</center>");
            htmlWriter.WriteLine("</div>");
        }

        public void ShrinkMargins(bool enabled)
        {
        }

        public string GetTitle()
        {
            return "";
        }


        public void HideTitle()
        {
        }
    }
}
