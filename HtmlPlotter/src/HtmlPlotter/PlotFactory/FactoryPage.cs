using System.Collections.Generic;
using System.IO;

namespace HtmlPlotter.PlotFactory
{
    /// <summary>
    /// Page contains HtmlPlots. <see cref="HtmlMachine"/> usually creates one page for every view. But also allows you to create multiple pages per view.
    /// </summary>
    public class FactoryPage
    {
        //In pixels - Standard A4 paper!
        public const double A4Height = 1272;

        /// <summary>
        /// Font size value used in the header font tag.
        /// </summary>
        public int HeaderSize = 5;


        protected bool _showHeader;
        protected bool _addPadding = true;
        protected EndOfPagePadding _pageEndOfPagePadding;
        protected readonly List<IHtmlPlottable> _plottables = new List<IHtmlPlottable>();
        /// <summary>
        /// Div names are kept in page order and handed to the end-of-page padding, so every added
        /// plottable should register its div name here.
        /// </summary>
        protected readonly List<string> _divNames = new List<string>();
        protected const string _headerTitle = "SOLDELIX Reflection Statistics";

        /// <summary>
        /// Creates new page
        /// </summary>
        /// <param name="showHeader">Show the HeaderInformation?</param>
        /// <param name="addPagePadding">While creating the html document pages are moved, to fit the scree during print dialoge. To avoid cutting data in half, some padding is added</param>
        public FactoryPage(bool showHeader = false, bool addPagePadding = true)
        {
            _showHeader = showHeader;
            _addPadding = addPagePadding;
        }


        protected virtual void GenerateHeaderInformation(string gameName, List<string> playerNames, string startTime, Dictionary<int, string> playerNameByPlayerNumber)
        {
            var players = "";

            for (int index = 0; index < playerNames.Count; index++)
            {
                var name = playerNames[index];
                // Colours are looked up by list position, not by player number, so the order of
                // playerNames decides each player's colour.
                players += $"<span class=\"dot\" style=\"background-color: {HtmlPlotFactory.ColorByPlayerNumber[index]}\"></span> {name}, ";
            }


            // Removes the trailing ", " left by the loop.
            players = players.Trim().Trim(new char[] { ',' });

            var headerInfo = new List<string>();
            headerInfo.Add($"<center><font size=\"{HeaderSize}\">{_headerTitle}</font></center>");
            headerInfo.Add("<hr style=\"height:0px;visibility:hidden;\"/>");
            headerInfo.Add($"<center>{gameName} {startTime}<br/>Results for {players}</center>");

            headerInfo.Add("<div style=\"position: absolute; right: 0px; top: 0px;\">");
            // The logo file is read on every header generation; a missing file throws.
            headerInfo.AddRange(LoadSvg(LogoPath));
            headerInfo.Add("</div>");

            var header = new GenericDiv(headerInfo);
            // The header is inserted at the front so it comes before all plots already added.
            AddDiv(header, true);
        }

        /// <summary>
        /// This is the path to the svg document, that represents the logo in the top right corner.
        /// </summary>
        public static string LogoPath = @"..\..\..\Images\zalvanor-logo-onwhite.svg";

        /// <summary>
        /// Add a plot to the page
        /// </summary>
        public void AddPlot(HtmlPlot plot)
        {
            _plottables.Add(plot);
            // A plot takes two divs, the plot and its additional data, and both take part in
            // padding.
            _divNames.Add(plot._plotDivTagName);
            _divNames.Add(plot._additionalDataDivTagName);
        }

        /// <summary>
        /// Add tables with multiple plots.
        /// </summary>
        public void AddPlotTable(PlotTable plotTable)
        {
            _plottables.Add(plotTable);
            _divNames.Add(plotTable.divName);
        }


        /// <summary>
        /// Add div. Contains just plain html data.
        /// </summary>
        public void AddDiv(GenericDiv div, bool isHeader = false)
        {
            if (isHeader)
            {
                _plottables.Insert(0, div);
                _divNames.Insert(0, div.DivName);
            }
            else
            {
                _plottables.Add(div);
                _divNames.Add(div.DivName);
            }
        }


        /// <summary>
        /// Generates the header, if enabled, the html data of all stored plottables and the end of page padding.
        /// </summary>
        public void GenerateHtmlData(List<PlotMarker> sceneChanges, string gameName, List<string> playerNames, string timeString, Dictionary<int, string> playerNameByPlayerNumber)
        {
            // The header is added during generation, so calling this twice inserts a second
            // header.
            if(_showHeader) GenerateHeaderInformation(gameName, playerNames, timeString, playerNameByPlayerNumber);
            foreach (var plottable in _plottables)
            {
                plottable.GenerateHtmlData(sceneChanges);
            }

            if (_addPadding)
            {
                // Padding needs the div names of all plottables, including the header, so it is
                // built last.
                _pageEndOfPagePadding = new EndOfPagePadding();
                _pageEndOfPagePadding.GenerateHtmlData(_divNames);
            }
        }

        /// <summary>
        /// Writes all stored plottables.
        /// </summary>
        public virtual void WriteHtmlToFile(StreamWriter htmlWriter)
        {
            foreach (var plottable in _plottables)
            {
                plottable.WriteHtmlToFile(htmlWriter);
            }

            // Requires GenerateHtmlData to have run first, or the padding object is null.
            if (_addPadding) _pageEndOfPagePadding.WriteHtmlToFile(htmlWriter);
        }

        /// <summary>
        /// Loads specified svg file
        /// </summary>
        /// <returns>List of each line from the svg file to add into the html document</returns>
        protected List<string> LoadSvg(string targetFile)
        {
            var content = new List<string>();
            // Each line is read separately and line breaks are dropped; the file is returned as a
            // list of lines.
            var reader = new StreamReader(targetFile);
            while (!reader.EndOfStream)
            {
                content.Add(reader.ReadLine());
            }
            reader.Close();
            return content;
        }
    }
}
