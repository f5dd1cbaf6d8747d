/*
 * Lets a raw HTML string, such as a center tag, sit among a page's plots: writing emits the string
 * as one line, and the other plot operations do nothing.
 */
using HtmlPlotter;
using System.Collections.Generic;
using System.IO;

namespace HtmlPlotterNetStandard.PlotFactory
{
    public class GenericTag : IHtmlPlottable
    {
        string _tag = "";
        public GenericTag(string tag)
        {
            _tag = tag;
        }

        public void GenerateHtmlData(List<PlotMarker> sceneChanges)
        {
        }

        public void WriteHtmlToFile(StreamWriter htmlWriter)
        {
            htmlWriter.WriteLine(_tag);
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
