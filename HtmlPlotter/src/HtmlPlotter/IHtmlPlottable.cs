using System.Collections.Generic;
using System.IO;

namespace HtmlPlotter
{
    /// <summary>
    /// All elements that shall be plotted resp. inserted into the html file
    /// have to implement this interface.
    /// </summary>
    public interface IHtmlPlottable
    {
        /// <summary>
        /// sceneChanges are scene end markers in minutes from game start.
        /// </summary>
        void GenerateHtmlData(List<PlotMarker> sceneChanges);
        /// <summary>
        /// Writes the element's HTML into the report.
        /// </summary>
        void WriteHtmlToFile(StreamWriter htmlWriter);
        void ShrinkMargins(bool enabled);
        string GetTitle();
        void HideTitle();
    }
}
