/*
 * Wraps fixed lines of html in a div with a generated id and writes them back unchanged. Ids come
 * from a static counter, so each instance in a process gets a distinct name such as GenericDiv_1
 * or GenericDiv_2. All markup is built in the constructor, which is why generating data does
 * nothing.
 */
using System.Collections.Generic;
using System.IO;

namespace HtmlPlotter.PlotFactory
{
    /// <summary>
    ///     Handles all types of html data
    /// </summary>
    public class GenericDiv : IHtmlPlottable
    {
        private static int _nextFreeId = 1;
        private bool _isPartOfTable;
        private readonly List<string> _content = new List<string>();

        public string DivName;

        public GenericDiv(List<string> content)
        {
            DivName = $"GenericDiv_{_nextFreeId}";
            _nextFreeId++;

            _content.Add("<div id=" + DivName + " style=\"position: relative;\">");
            _content.AddRange(content);
            _content.Add("</div>");
        }
        /// <summary>
        /// divOptions is inserted verbatim after the id, replacing the default relative
        /// positioning.
        /// </summary>
        public GenericDiv(List<string> content, string divOptions)
        {
            DivName = $"GenericDiv_{_nextFreeId}";
            _nextFreeId++;

            _content.Add("<div id=" + DivName + " "+divOptions+">");
            _content.AddRange(content);
            _content.Add("</div>");
        }

        public void GenerateHtmlData(List<PlotMarker> sceneChanges)
        {
        }

        public void WriteHtmlToFile(StreamWriter htmlWriter)
        {
            foreach (var line in _content) htmlWriter.WriteLine(line);
        }

        public void ShrinkMargins(bool enabled)
        {
            _isPartOfTable = enabled;
        }

        /// <summary>
        /// An empty title leaves the header cell blank when this div sits in a PlotTable that shows
        /// titles as headers.
        /// </summary>
        public string GetTitle()
        {
            return "";
        }


        public void HideTitle()
        {
        }
    }
}
