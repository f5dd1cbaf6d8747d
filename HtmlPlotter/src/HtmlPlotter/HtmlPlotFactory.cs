/*
 * Assembles the whole HTML document: a head with Plotly and CSS read from text files, then each
 * added FactoryPage, then the closing tags. The constructor also rebuilds the static
 * ColorByPlayerNumber table that plots read, so it should run before any plot generates its lines.
 * Callers add pages with AddPage, then call GenerateHtmlData to build the header and each page,
 * then call WriteToFile. Writing first produces a file with no head.
 */
using System.Collections.Generic;
using System.IO;
using HtmlPlotter.PlotFactory;

namespace HtmlPlotter
{
    public class HtmlPlotFactory
    {
        /// <summary>
        /// Static and cleared by each constructor call, so the most recently created factory
        /// decides the colors for all plots.
        /// </summary>
        public static readonly Dictionary<int,string> ColorByPlayerNumber = new Dictionary<int, string>();
        public static string PlotLabelColor = "#6e6e6e";
        /// <summary>
        /// Read only in the constructor, so it must be set before the factory is created. It swaps
        /// the first scheme color.
        /// </summary>
        public static bool UseGreenScheme = false;
        /// <summary>
        /// An extra color-table key for the silence color, added after the player indices.
        /// </summary>
        public const int SILENCE_NUMBER = 99;
        private readonly string _gameName;
        private readonly List<string> _basicHtmlFramework = new List<string>();
        private readonly List<FactoryPage> _pages = new List<FactoryPage>();
        private List<string> _colorScheme = new List<string>() { "rgb(135,179,170)", "rgb(242,196,192)", "rgb(91,155,213)", "rgb(223,54,36)" };
        private string _silenceColor = "#878d94";
        private string _explorerColor = "#55158a";
        private string _geniusColor = "#2CA02C";
        private string _sharerColor = "#FF7F0E";

        private readonly List<string> _playerNames = new List<string>();
        private bool _isUsedOffline = true;
        /// <summary>
        /// Relative paths resolve against the process's current directory. The constructor replaces
        /// both paths when a plotting directory is given.
        /// </summary>
        private string _pathToPlotlyFile = "../../../Plotly/PlotlyForOfflineUse.txt";
        private string _pathToCSS = "../../../Data/CSS/FactorPage.txt";
        public HtmlPlotFactory(string gameName, List<string> playerNames, string pathToPlottingDirectory = "")
        {
            ColorByPlayerNumber.Clear();
            if (UseGreenScheme)
            {
                _colorScheme = new List<string>()
                    { "rgb(255,205,81)", "rgb(242,196,192)", "rgb(91,155,213)", "rgb(223,54,36)" };
            }

            _gameName = gameName;
            _playerNames = playerNames;
            if (pathToPlottingDirectory != "")
            {
                // The directory is prefixed as it is, so it needs a trailing separator. For
                // example, 'plots/' gives 'plots/Plotly/PlotlyForOfflineUse.txt'.
                _pathToPlotlyFile = pathToPlottingDirectory + "Plotly/PlotlyForOfflineUse.txt";
                _pathToCSS = pathToPlottingDirectory + "Data/CSS/FactorPage.txt";
            }
        
            // Player i gets scheme color i. The scheme has four entries, so a fifth player makes
            // the index throw.
            for (int i = 0; i < _playerNames.Count; i++)
            {
                ColorByPlayerNumber.Add(i, _colorScheme[i]);
            }
            ColorByPlayerNumber.Add(SILENCE_NUMBER, _silenceColor);
        }

        public void AddPage(FactoryPage page)
        {
            _pages.Add(page);
        }

        public void GenerateHtmlData(List<PlotMarker> sceneChanges, string timeString, Dictionary<int, string> playerNameByPlayerNumber)
        {
            // fill the header context of the basic html page
            GenerateHeaderInfo();
            
            // fill the plot dependent html code
            foreach (FactoryPage page in _pages)
            {
                // Every page receives the same markers, game name, player names and time string.
                page.GenerateHtmlData(sceneChanges, _gameName, _playerNames, timeString, playerNameByPlayerNumber);
            }
        }


        public void WriteToFile(string filePath)
        {
            // Header lines come first, then pages in the order they were added, then the closing
            // tags for the body opened in GenerateHeaderInfo.
            StreamWriter htmlWriter = new StreamWriter(filePath);
            foreach (string header in _basicHtmlFramework)
            {
                htmlWriter.WriteLine(header);
            }
            foreach (FactoryPage page in _pages)
            {
                page.WriteHtmlToFile(htmlWriter);
            }
            htmlWriter.WriteLine("</body>");
            htmlWriter.WriteLine("</html>");
            htmlWriter.Close();
        }

        private void GenerateHeaderInfo()
        {
            _basicHtmlFramework.Add("<!DOCTYPE html>");
            _basicHtmlFramework.Add("<html>");
            _basicHtmlFramework.Add("<head>");
            _basicHtmlFramework.Add("<!--Plotly.js-->");
            _basicHtmlFramework.Add("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
            // With _isUsedOffline true, the whole Plotly library is copied line by line into an
            // inline script, so the file opens without network access. Otherwise the library is
            // loaded from the CDN.
            if (!_isUsedOffline)
            {
                _basicHtmlFramework.Add(@"<script src = ""https://cdn.plot.ly/plotly-latest.min.js""></script>");
            }
            else
            {
                _basicHtmlFramework.Add("<script>");
                _basicHtmlFramework.AddRange(LoadPlotly(_pathToPlotlyFile));
                _basicHtmlFramework.Add("</script>");
            }
            _basicHtmlFramework.Add("<style>");
            _basicHtmlFramework.AddRange(LoadCSS());
            _basicHtmlFramework.Add("</style>");
            _basicHtmlFramework.Add("</head>");
            _basicHtmlFramework.Add("<body style=\"font-family: 'arial'\">");
        }
        private List<string> LoadCSS()
        {
            List<string> cssLines = new List<string>();
            StreamReader sr = new StreamReader(_pathToCSS);
            while (!sr.EndOfStream)
            {
                cssLines.Add(sr.ReadLine());
            }
            sr.Close();
            return cssLines;
        }
        private List<string> LoadPlotly(string targetFilePath)
        {
            List<string> plotlyLines = new List<string>();
            StreamReader sr = new StreamReader(targetFilePath);
            while (!sr.EndOfStream)
            {
                plotlyLines.Add(sr.ReadLine());
            }
            sr.Close();
            return plotlyLines;
        }
    }
}
