/*
 * Turns per-player series into one Plotly chart inside an HTML table, collected as a list of
 * lines. GenerateHtmlData writes the table and plot div, then calls the virtual GeneratePlotData,
 * which emits one JavaScript variable per trace and the data array and returns the highest y
 * value. It then calls the virtual GenerateLayout, which subclasses use to emit the layout object,
 * and finally GenerateAdditionalData for the summary beside or below the plot. WriteHtmlToFile
 * copies the collected lines, so it must follow GenerateHtmlData. Trace and summary colors come
 * from the static HtmlPlotFactory.ColorByPlayerNumber, which the factory constructor fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using HtmlPlotter.PlotTypes;

namespace HtmlPlotter
{
    /// <summary>
    /// Base for the chart types. Subclasses override GeneratePlotData, GenerateLayout,
    /// GenerateAdditionalData and GenerateDataVariable to change the traces, layout and summary,
    /// while the table and script wrapper stay here.
    /// </summary>
    public class HtmlPlot:IHtmlPlottable
    {
        /// <summary>
        /// By default this is false, so plot will be squared
        /// </summary>
        public bool DisableAutoSize;
        /// <summary>
        /// If the plot is not squared, use this parameter to specify the width
        /// </summary>
        public double DivWidth = 850;
        /// <summary>
        /// By default this is set to 450px
        /// </summary>
        public double DivHeight = 450;
        /// <summary>
        /// If auto size is disabled, this can be used to specify the plot width.
        /// </summary>
        public int PlotWidth = 100;
        /// <summary>
        /// If auto size is disabled, this can be used to specify the plot height.
        /// </summary>
        public int PlotHeight = 100;

        /// <summary>
        /// By default plotly likes to give big margins around the plot.
        /// These can be reduced to sth like 35,10,35,35.
        /// Use the help of ShrinkMargins for settings these 4 values in one step
        /// </summary>
        public int TopMargin = 35;
        /// <summary>
        /// See TopMargin for more info
        /// </summary>
        public int RightMargin = 10;
        /// <summary>
        /// See TopMargin for more info
        /// </summary>
        public int BottomMargin = 35;
        /// <summary>
        /// See TopMargin for more info
        /// </summary>
        public int LeftMargin = 35;
        /// <summary>
        /// Total layout margin. Default 4
        /// </summary>
        public int Padding = 4;
        /// <summary>
        /// By default this is set to false
        /// </summary>
        public bool UseAbsolutePosition;
        /// <summary>
        /// Can be used to reduce white space in html outputs. Negative offsets shift the plot up.
        /// </summary>
        public int TopOffset;
        /// <summary>
        /// See TopOffset for more info_
        /// </summary>
        public int LeftOffset;
        /// <summary>
        /// By default this false, showing the additional data below the plot
        /// </summary>
        public bool UseAbsolutePositionForAdditionalData;
        /// <summary>
        /// Can be used to reduce white space in html outputs. Negative offsets shift the plot up.
        /// </summary>
        public int AdditionalDataTopOffset;
        /// <summary>
        /// See TopOffset for more info_
        /// </summary>
        public int AdditionalDataLeftOffset;
        /// <summary>
        /// By default this false, hiding the plot legend
        /// </summary>
        public bool ShowLegend;
        /// <summary>
        /// When set to false additional data (such as mean or sum values) is not shown
        /// </summary>
        public bool ShowAdditionalData = true;

        /// <summary>
        /// Hides grid, tick labels and line of the y axis
        /// </summary>
        public bool DeactivateYAxis;

        /// <summary>
        /// Aligns the title to the left
        /// </summary>
        public bool LeftAlignTitle;

        /// <summary>
        /// Static, so one value holds for every plot at once.
        /// </summary>
        public static double SceneLineWidth = 2;

        /// <summary>
        /// Set through ShrinkMargins. Only when it is true does GenerateLayoutHeader emit the four
        /// margins and Padding; otherwise Plotly keeps its own margins.
        /// </summary>
        private bool _shrinkMargins = false;

        /// <summary>
        /// Moves the title into its own table cell in order to fit better for should output
        /// </summary>
        public bool MoveTitleToLeftSide;

        /// <summary>
        /// Moves the additional data into its own table cell in order to fit better for should output
        /// </summary>
        public bool MoveAdditionalDataToRightSide;

        /// <summary>
        /// Angle to rotate the x ticks. Nice for printing. See https://plotly.com/python/tick-formatting/#axis-ticks and https://plotly.github.io/plotly.js/interfaces/layout.html#cartesian-ticks
        /// </summary>
        public float XTickAngle = 0;

        /// <summary>
        /// Output lines in order. Every Generate method appends here, so the trace variables are
        /// written before the 'var data' line that names them.
        /// </summary>
        protected readonly List<string> _Content = new List<string>();
        protected string _Title;
        protected string _XAxisName;
        protected string _YAxisName;
        /// <summary>
        /// Stays at its default, Line, unless a subclass sets it. GenerateDataVariable chooses the
        /// Plotly trace type from it.
        /// </summary>
        protected PlotType _Type;
        /// <summary>
        /// Keyed by player number, with one y value per x tick. Every key must also be in
        /// _PlayerNamesByPlayerNumber, because the name lookup throws otherwise.
        /// </summary>
        protected readonly Dictionary<int, List<double>> _Data;
        protected readonly Dictionary<int, String> _PlayerNamesByPlayerNumber;
        protected readonly List<string> _XAxisTicks;

        /// <summary>
        /// Made unique by the static counter, for example HtmlPlot1 and HtmlPlot2. The
        /// additional-data div reuses it with a suffix.
        /// </summary>
        public readonly string _plotDivTagName;
        public readonly string _additionalDataDivTagName;

        /// <summary>
        /// Shared across all plots, so ids keep rising over every plot created.
        /// </summary>
        private static int _nextUniqueId = 1;

        /// <summary>
        /// Set by HideTitle. It suppresses both the top-row title and the left-side title.
        /// </summary>
        protected bool _hideTitle;

        public enum PlotType
        {
            Line,
            StackedBars,
            RadarChart
        }
        public enum FillStyle
        {
            None,
            ToZero,
            ToNextY,
        }
        public HtmlPlot(string plotTitle,
            string xAxisName,
            string yAxisName,
            Dictionary<int, List<double>> data,
            List<string> xAxisTicks,
            Dictionary<int, String> playerNamesByPlayerNumber)
        {
            _Title = plotTitle;
            _XAxisName = xAxisName;
            _YAxisName = yAxisName;
            _Data = data;
            _XAxisTicks = xAxisTicks;
            _PlayerNamesByPlayerNumber = playerNamesByPlayerNumber;
            // generate unique plot name
            _plotDivTagName = this.GetPlotType() + _nextUniqueId;
            _additionalDataDivTagName = _plotDivTagName + "_additionalData";
            _nextUniqueId++;
        }

        /// <summary>
        /// Generates the html out of the loaded data. Can be written into file or printed to console
        /// </summary>
        public virtual void GenerateHtmlData(List<PlotMarker> sceneChanges)
        {
                // The table holds one row for the title, unless it is moved or hidden, and one row
                // with the optional left title cell, the plot cell and the additional data.
                _Content.Add("<table>");
            string additionalTitleStuff = "";
            if (!MoveTitleToLeftSide && !_hideTitle)
            {
                if (LeftAlignTitle)
                {
                    additionalTitleStuff += "text-align: left;";
                }
                // HtmlEncode stops characters such as < and & in the title from being read as
                // markup.
                _Content.Add("<tr><th style=\""+ additionalTitleStuff+"\"><p class=\"plotTitle\">" + HttpUtility.HtmlEncode(_Title)+ "</p></th></tr>");
            }
            _Content.Add("<tr>");

            if (MoveTitleToLeftSide && !_hideTitle)
            {
                _Content.Add("<td><p class=\"plotTitle\">" + HttpUtility.HtmlEncode(_Title) + "</p></td>");
            }

            _Content.Add("<td>");
            string plotDivOffsetString = "";
            // Absolute positioning lets TopOffset and LeftOffset pull the plot over surrounding
            // white space. Negative values move it up or to the left.
            if (UseAbsolutePosition)
            {
                plotDivOffsetString = string.Format("position: absolute; top: {0}px; left: {1}px;",TopOffset, LeftOffset);
            }
            _Content.Add(string.Format("<div id=\"{0}\" style=\"width:{1}px; height:{2}px; {3}\">",_plotDivTagName, DivWidth, DivHeight, plotDivOffsetString));
            _Content.Add("<script>");
            // The script sits inside its own div and runs as the page loads, so DivLink points at
            // this plot's div when newPlot reads it below.
            _Content.Add("DivLink = document.getElementById('" + _plotDivTagName + "');");

            // DATA
            double maxYData = GeneratePlotData(sceneChanges);

            // LAYOUT
            GenerateLayout(sceneChanges, maxYData);
            // Must come after GeneratePlotData and GenerateLayout, which emit the data and layout
            // variables this call uses.
            _Content.Add("Plotly.newPlot(DivLink, data, layout);");
            _Content.Add("</script>");
            _Content.Add("</div>");

            // ADDITONAL INFORMATION
            if (MoveAdditionalDataToRightSide)
            {
                // Closes the plot cell and opens another one, so the summary sits to the right of
                // the plot instead of under it in the same cell.
                _Content.Add("</td>");
                _Content.Add("<td>");
            }
            // Virtual, so each subclass decides whether averages, totals or only the color key are
            // shown.
            _Content.AddRange(GenerateAdditionalData());
            _Content.Add("</tr>");
            _Content.Add("</table>");
        }

        public virtual void WriteHtmlToFile(StreamWriter htmlWriter)
        {
            foreach (string line in _Content)
            {
                htmlWriter.WriteLine(line);
            }
        }

        /// <summary>
        /// Prevents white space between plot and additional data
        /// </summary>
        public void ShrinkMargins(bool enabled)
        {
            _shrinkMargins = enabled;
        }

        public string GetTitle() => _Title;

        public void HideTitle()
        {
            _hideTitle = true;
        }

        /// <summary>
        /// Used once, in the constructor, as the prefix of the div id.
        /// </summary>
        protected virtual string GetPlotType() => "HtmlPlot";

        /// <summary>
        /// Returns the maximum y value of all plotted data
        /// </summary>
        protected virtual double GeneratePlotData(List<PlotMarker> sceneChanges)
        {
            string dataVariableString = "";
            // Starts at 0, so data that is entirely negative returns 0.
            double maxYData = 0;
            List<int> playerNumbers = new List<int>(_Data.Keys);
            // Sorted so traces appear in ascending player order. For example, {0: [1,5], 1: [3,2]}
            // emits _P_0 and _P_1 (for a player named P) and returns 5.
            playerNumbers.Sort();
            foreach (int pn in playerNumbers)
            {
                string playerName = _PlayerNamesByPlayerNumber[pn];
                List<double > curData = _Data[pn];
                // Writes the trace's var block into _Content at once and returns only its name,
                // which is gathered for the data array.
                string dataVariable = this.GenerateDataVariable(playerName, pn, _XAxisTicks, curData);
                dataVariableString += dataVariable + ",";

                foreach (double d in curData)
                {
                    if (d > maxYData)
                    {
                        maxYData = d;
                    }
                }
            }

            // add marker 
            if (sceneChanges.Count > 0)
            {
                foreach (PlotMarker marker in sceneChanges)
                {
                    // Each marker becomes its own vertical-line trace, sized by the highest y
                    // value found above.
                    string plotMarkerLabel = AddPlotMarkerLabel(marker, maxYData);
                    dataVariableString += plotMarkerLabel + ",";
                }
            }

            // Removes the trailing comma. With no players and no markers the array is empty.
            dataVariableString = dataVariableString.Trim(',');
            _Content.Add("var data = [" + dataVariableString + "];");
            return maxYData;
        }

        protected virtual string AddPlotMarkerLabel(PlotMarker marker, double maxYData)
        {
            // 'Scene 2!' becomes Marker_Scene2. A JavaScript name cannot contain the characters
            // ToIdentifierPart removes.
            var markerIdentifier = "Marker_" + ToIdentifierPart(marker.MarkerName);
            _Content.Add("var " + markerIdentifier + " = {");
            _Content.Add(string.Format(CultureInfo.InvariantCulture, "x: [{0}, {1}],", marker.XValue, marker.XValue));
            // The line runs from 5% below zero up to the top value. With maxYData 40 it spans y =
            // -2 to 40.
            _Content.Add(string.Format(CultureInfo.InvariantCulture, "y: [{0}, {1}],", -maxYData*0.05, maxYData));
            _Content.Add("mode: 'lines',");
            _Content.Add("line: {");
            _Content.Add("color: '" + marker.LineColor + "',");
            _Content.Add("dash: '" + marker.DashType+"',");
            _Content.Add("},");
            _Content.Add("showlegend: false");
            _Content.Add("};");

            return markerIdentifier;
        }

        /// <summary>
        /// Keeps only letters, digits and underscores. char.IsLetterOrDigit also accepts non-ASCII
        /// letters, and a text made only of symbols yields an empty string.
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

        private void GenerateLayoutHeader()
        {
            // Opens the layout object without closing it. Each caller appends its own fields and
            // the closing '};'.
            _Content.Add("var layout = {");
            GenerateTitleLayout();
            _Content.Add("xaxis: {");
            // An empty axis name leaves out the title field. JavaScriptStringEncode escapes quotes
            // so the name cannot end the single-quoted string.
            if (_XAxisName != "")
            {
                _Content.Add("title: '" + HttpUtility.JavaScriptStringEncode(_XAxisName) + "',");
            }
            // Invariant culture keeps a value such as 45.5 from being written as 45,5, which would
            // split the field in two.
            _Content.Add(string.Format(CultureInfo.InvariantCulture, "tickangle: {0},", XTickAngle));
            _Content.Add("},");
            _Content.Add("yaxis: {");
            if (_YAxisName != "")
            {
                _Content.Add("title: '" + HttpUtility.JavaScriptStringEncode(_YAxisName) + "',");
            }
            if (DeactivateYAxis)
            {
                _Content.Add("showgrid: false,");
                _Content.Add("showticklabels: false,");
                _Content.Add("showline: false,");

            }
            _Content.Add("},");
            if (!ShowLegend)
            {
                _Content.Add("showlegend: false,");
            }

            // Only with auto size off are the fixed PlotWidth and PlotHeight passed to Plotly.
            // Otherwise the width and height fields are left out.
            if (DisableAutoSize)
            {
                _Content.Add("autosize: false,");
                _Content.Add(string.Format("width: {0},", PlotWidth));
                _Content.Add(string.Format("height: {0},", PlotHeight));
            }

            if (_shrinkMargins)
            {
                _Content.Add("margin: {");
                _Content.Add(string.Format("l: {0},", LeftMargin));
                _Content.Add(string.Format("r: {0},", RightMargin));
                _Content.Add(string.Format("b: {0},", BottomMargin));
                _Content.Add(string.Format("t: {0},", TopMargin));
                _Content.Add(string.Format("pad: {0},", Padding));
                _Content.Add("},");
            }

            // Transparent plot and paper backgrounds let the page background show through.
            _Content.Add("plot_bgcolor: 'rgba(0,0,0,0)',");
            _Content.Add("paper_bgcolor: 'rgba(0,0,0,0)',");
        }

        /// <summary>
        /// Adds nothing, so the Plotly layout has no title. The title is shown only in the HTML
        /// table.
        /// </summary>
        private void GenerateTitleLayout()
        {
        }
        /// <summary>
        /// Passes straight through, so markers are placed as text annotations.
        /// </summary>
        protected void GenerateLayoutWithPlotMarker(List<PlotMarker> markersToShow, double maxYValue)
        {
            GenerateLayoutWithPlotMarkerAsAnnotation(markersToShow, maxYValue);
        }

        protected void GenerateLayoutWithPlotMarkerAsAnnotation(List<PlotMarker> markersToShow, double maxYValue)
        {
            GenerateLayoutHeader();
            _Content.Add("layer: 'below traces',");
            if (markersToShow.Count > 0)
            {
                _Content.Add("annotations: [");
                // Alternates label heights. The 1st, 3rd and later odd markers use RelativeOffset,
                // and the 2nd, 4th and later even ones use AdditionalRelativeOffset, so
                // neighboring labels are staggered.
                bool alternatingFlag = false;
                foreach (var marker in markersToShow)
                {
                    _Content.AddRange(marker.GenerateAnnotation(maxYValue, alternatingFlag));
                    alternatingFlag = !alternatingFlag;
                }

                _Content.Add("],");
            }
            // Closes the object opened by GenerateLayoutHeader.
            _Content.Add("};");
        }

        protected void GenerateLayoutForStackedBars()
        {
            GenerateLayoutHeader();
            // Stacks the bar traces of all players on each x tick instead of placing them side by
            // side.
            _Content.Add("barmode: 'stack',");
            _Content.Add("};");
        }

        /// <summary>
        /// Builds the layout without GenerateLayoutHeader, so axis titles, ShowLegend, auto size
        /// and margin settings do not apply to radar charts. The radial axis runs from 0 to
        /// upperRange.
        /// </summary>
        protected void GenerateLayoutForRadarCharts(double upperRange)
        {
            _Content.Add("var layout = {");
            GenerateTitleLayout();
            _Content.Add("polar: {");
            _Content.Add("radialaxis: {");
            _Content.Add("visible: true,");
            _Content.Add(string.Format(CultureInfo.InvariantCulture, "range: [0, {0}],", upperRange));
            _Content.Add("}");
            _Content.Add("},");
            _Content.Add("showlegend: false,");
            _Content.Add("plot_bgcolor: 'rgba(0,0,0,0)',");
            _Content.Add("paper_bgcolor: 'rgba(0,0,0,0)',");
            _Content.Add("};");
        }

        protected virtual void GenerateLayout(List<PlotMarker> sceneChangeInformation, double maxYValue)
        {
        }

        /// <summary>
        /// The base default shows neither averages nor totals, so with ShowAdditionalData on, only
        /// the empty wrapper div is produced.
        /// </summary>
        protected virtual List<string> GenerateAdditionalData() => GenerateAdditionalData(false, false);

        protected List<string> GenerateAdditionalData(bool showAverageValues, bool showTotalValues, bool showPlayerColorMappingOnly = false)
        {
            // Returns before the div is written, so a hidden summary leaves no element at all.
            if (!ShowAdditionalData)
            {
                return new List<string>();
            }

            List<string> additionalData = new List<string>();
            List<int> playerNumbers = new List<int>(this._Data.Keys);
            playerNumbers.Sort();
            string additionalFormatting = "";
            if (UseAbsolutePositionForAdditionalData)
            {
                additionalFormatting = string.Format("style=\"position: absolute; top: {0}px; left: {1}px;\"",
                    AdditionalDataTopOffset, AdditionalDataLeftOffset);
            }
            additionalData.Add("<div id=\"" + _additionalDataDivTagName + "\" " + additionalFormatting + ">");
            // Without MoveAdditionalDataToRightSide, the entries are joined on one line, such as
            // 'A: 3, B: 4.5' after each color dot. With it, each player gets a table row under a
            // header row.
            if (showAverageValues)
            {
                string additionalInfo = "";
                if (MoveAdditionalDataToRightSide)
                {
                    additionalInfo += "<table>";
                    additionalInfo += "<tr>";
                    additionalInfo += "<th>";
                }
                additionalInfo += "<p class=\"additionalData\">Average values:</p>";
                if (MoveAdditionalDataToRightSide)
                {
                    additionalInfo += "</th>";
                    additionalInfo += "</tr>";
                }

                foreach (int pn in playerNumbers)
                {
                    string playerName = _PlayerNamesByPlayerNumber[pn];
                    List<double> curData = _Data[pn];
                    double avg = 0;
                    foreach (double d in curData)
                    {
                        avg += d;
                    }

                    // An empty series divides 0 by 0 and prints NaN. Math.Round to one digit
                    // rounds midpoints to even, so 2.25 shows as 2.2.
                    avg /= curData.Count;


                    // ColorByPlayerNumber is indexed without a check, so a player number missing
                    // from the factory's table throws here.
                    string curPlayerAverage = "<span class=\"dot\" style=\"background-color: " +
                                              HtmlPlotFactory.ColorByPlayerNumber[pn] + "\"></span>" +
                                              $" {HttpUtility.HtmlEncode(playerName)}: {Math.Round(avg, 1)}, ";
                    if (MoveAdditionalDataToRightSide)
                    {
                        additionalInfo += "<tr>";
                        additionalInfo += "<td>";
                        additionalInfo += "<p class=\"additionalData\">" + curPlayerAverage.Trim().Trim(',') + "</p>";
                        additionalInfo += "</td>";
                        additionalInfo += "</tr>";
                    }
                    else
                    {
                        additionalInfo += curPlayerAverage;
                    }
                }

                // Trim drops the trailing space and Trim(',') the trailing comma left by the last
                // inline entry. In table mode the string ends with a tag and is left as it is.
                additionalInfo = additionalInfo.Trim().Trim(',');
                if (MoveAdditionalDataToRightSide)
                {
                    additionalInfo += "</table>";
                }
                else
                {
                    additionalInfo = "<p class=\"additionalData\">" + additionalInfo + "</p>";
                }

                additionalData.Add("<center>" + additionalInfo + "</center>");
            }

            // Same layout as the averages, but with sums. Values 2, 3 and 4 show as 9.
            if (showTotalValues)
            {
                string additionalInfo = "";
                if (MoveAdditionalDataToRightSide)
                {
                    additionalInfo += "<table>";
                    additionalInfo += "<tr>";
                    additionalInfo += "<th>";
                }
                additionalInfo += "<p class=\"additionalData\">Total values:</p>";
                if (MoveAdditionalDataToRightSide)
                {
                    additionalInfo += "</th>";
                    additionalInfo += "</tr>";
                }

                foreach (int pn in playerNumbers)
                {
                    string playerName = _PlayerNamesByPlayerNumber[pn];
                    List<double> curData = _Data[pn];
                    double sum = 0;
                    foreach (double d in curData)
                    {
                        sum += d;
                    }

                    string curPlayerTotal = "<span class=\"dot\" style=\"background-color: " +
                                            HtmlPlotFactory.ColorByPlayerNumber[pn] + "\"></span>" +
                                            $" {HttpUtility.HtmlEncode(playerName)}: {Math.Round(sum, 1)}, ";
                    if (MoveAdditionalDataToRightSide)
                    {
                        additionalInfo += "<tr>";
                        additionalInfo += "<td>";
                        additionalInfo += "<p class=\"additionalData\">" + curPlayerTotal.Trim().Trim(',') + "</p>";
                        additionalInfo += "</td>";
                        additionalInfo += "</tr>";
                    }
                    else
                    {
                        additionalInfo += curPlayerTotal;
                    }
                }

                additionalInfo = additionalInfo.Trim().Trim(',');
                if (MoveAdditionalDataToRightSide)
                {
                    additionalInfo += "</table>";
                }
                else
                {
                    additionalInfo = "<p class=\"additionalData\">" + additionalInfo + "</p>";
                }

                additionalData.Add("<center>" + additionalInfo + "</center>");
            }

            // Lists only names and colors, always as a table with one row per player.
            if (showPlayerColorMappingOnly)
            {
                string additionalInfo = "";
                additionalInfo += "<table>";
                foreach (int pn in playerNumbers)
                {
                    string playerName = _PlayerNamesByPlayerNumber[pn];
                    string curPlayerColorNameMapping = "<span class=\"dot\" style=\"background-color: " +
                                                       HtmlPlotFactory.ColorByPlayerNumber[pn] + "\"></span> " +
                                                       $"{HttpUtility.HtmlEncode(playerName)}, ";
                    additionalInfo += "<tr>";
                    additionalInfo += "<td>";
                    additionalInfo += "<p class=\"additionalData\">" + curPlayerColorNameMapping.Trim().Trim(',') +
                                      "</p>";
                    additionalInfo += "</td>";
                    additionalInfo += "</tr>";
                }

                additionalInfo = additionalInfo.Trim().Trim(',');
                additionalInfo += "</table>";
                additionalData.Add("<center>" + additionalInfo + "</center>");
            }

            additionalData.Add("</div>");
            return additionalData;
        }
        /// <summary>
        /// Numbers are written in the invariant culture, so 1.5 stays 1.5 in the JavaScript array
        /// whatever the machine's decimal separator.
        /// </summary>
        protected string GetListString<T>(IEnumerable<T> enumerable)
        {
            string listString = "[";
            foreach (T e in enumerable)
            {
                // Elements are written as formatted, without added quotes, so string elements such
                // as x ticks must already be valid JavaScript values. An empty sequence gives [].
                listString += string.Format(CultureInfo.InvariantCulture, "{0},", e);
            }
            listString = listString.Trim(',');
            listString += "]";

            return listString;
        }

        protected virtual string GenerateDataVariable<T,TU>(string playerName, int playerNumber, List<T> xData, List<TU> yData, FillStyle fill = FillStyle.None)
        {
            // The leading underscore keeps the name valid when the filtered player name is empty
            // or starts with a digit. The player number keeps apart two players with the same
            // filtered name. For example, 'Red Team' as player 2 gives _RedTeam_2.
            string playerNameForVariable = string.Format("_{0}_{1}", ToIdentifierPart(playerName), playerNumber);
            _Content.Add("var " + playerNameForVariable + " = {");
            _Content.Add("x: " + GetListString(xData) + ",");
            _Content.Add("y: " + GetListString(yData) + ",");
            _Content.Add("name: '" + HttpUtility.JavaScriptStringEncode(playerName) + "',");
            // Players without an entry in the color table get Plotly's default color instead of
            // failing.
            if (HtmlPlotFactory.ColorByPlayerNumber.ContainsKey(playerNumber))
            { 
                // Bars take their color from marker and also get 0.8 opacity; lines take their
                // color from line.
                if (_Type == PlotType.StackedBars)
                {
                    _Content.Add("marker: {");
                    _Content.Add("color: '" + HtmlPlotFactory.ColorByPlayerNumber[playerNumber] + "',");
                    _Content.Add("opacity: 0.8,");
                    _Content.Add("},");
                }
                else
                {
                    _Content.Add("line: {color: '" + HtmlPlotFactory.ColorByPlayerNumber[playerNumber] + "'},");
                }
            }
            
            // ToZero fills down to y = 0, and ToNextY fills to the previous trace in the data
            // array. FilledAreaPlot layers its areas this way.
            switch (fill)
            {
                case FillStyle.ToZero:
                    _Content.Add("fill: 'tozeroy',");
                    break;
                case FillStyle.ToNextY:
                    _Content.Add("fill: 'tonexty',");
                    break;
                case FillStyle.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fill), fill, null);
            }
            // Only Line and StackedBars are handled. RadarChart reaches the default and throws, so
            // radar charts need their own override, which GroupPersonalityChart provides.
            switch (_Type)
            {
                case PlotType.Line:
                    _Content.Add("type: 'scatter',");
                    _Content.Add("mode: 'lines',");
                    break;
                case PlotType.StackedBars:
                    _Content.Add("type: 'bar',");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            _Content.Add("};");
            // Returned to GeneratePlotData, which joins these names into the data array.
            return playerNameForVariable;
        }
    }
}
