/*
 * Adds an empty div after a page's plots and, when page filling is on, a script that sizes that
 * div in the browser so the listed divs plus the padding reach FactoryPage.A4Height pixels.
 * GenerateHtmlData builds the lines into a list and WriteHtmlToFile copies them to the writer, so
 * writing before generating gives nothing.
 */
using HtmlPlotter.PlotFactory;
using System.Collections.Generic;
using System.IO;

namespace HtmlPlotter
{
    public class EndOfPagePadding
    {
        /// <summary>
        /// Static, so it is shared by all instances and each GenerateHtmlData call gets a new id:
        /// EndOfPagePadding1, EndOfPagePadding2, and so on.
        /// </summary>
        private static int _nextId = 1;

        private bool _fillPage;

        private readonly List<string> _content = new List<string>();

        private string _paddingDivName = null;

        private double _divWidth = 30;
        private double _divHeight = 0;

        public EndOfPagePadding()
        {
            // The constructor turns page filling on, so the sizing script is emitted.
            _fillPage = true;
        }

        public void GenerateHtmlData(List<string> divNamesOnPage)
        {
            _paddingDivName = "EndOfPagePadding" + _nextId;
            _nextId++;

            _content.Add(string.Format("<div id=\"{0}\" style=\"width:{1}px;height:{2}px;\"></div>", _paddingDivName, _divWidth, _divHeight));
            if (_fillPage)
            {
                _content.Add("<script>");
                _content.Add("var heightSum = 0;");
                _content.Add("var element;");
                // The browser measures each listed div's rendered height at run time, because the
                // plot heights are not known when the HTML is written.
                foreach (string divName in divNamesOnPage)
                {
                    _content.Add("element = document.getElementById(\"" + divName + "\");");
                    _content.Add("heightSum += element.offsetHeight;");
                }

                double heightOfA4Sheet = FactoryPage.A4Height;
                // For example, divs measuring 300 and 450 px give A4Height minus 750 as the
                // padding. A negative result is clamped to 0 on the next line.
                _content.Add(string.Format("var paddingHeight = {0} - heightSum;", heightOfA4Sheet));
                _content.Add("document.getElementById(\"" + _paddingDivName + "\").style.height = Math.max(paddingHeight, 0) + \"px\";");
                _content.Add("</script>");
            }
        }
        public void WriteHtmlToFile(StreamWriter htmlWriter)
        {
            foreach (string line in _content)
            {
                htmlWriter.WriteLine(line);
            }
        }
    }
}
