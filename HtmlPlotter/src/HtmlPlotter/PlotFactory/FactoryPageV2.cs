/*
 * Renders one page of a customized report as a fixed-size container. A background image is written
 * first, then the stored plottables inside an absolutely positioned block, with extra overlays on
 * page numbers 1 and 7. The constructor fixes the page number, the last-page flag and the
 * background path. AddStartDateOnFirstPage and AddTag fill state that WriteHtmlToFile reads later,
 * so they must run before it. The inherited header hook does nothing, and the write override emits
 * no end-of-page padding even when padding is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HtmlPlotterNetStandard.PlotFactory;

namespace HtmlPlotter.PlotFactory
{
    public class FactoryPageV2 : FactoryPage
    {
        public static bool UseGreenVersion = false;
        public double DivWidth = 30;
        public double DivHeight = 18;

        /// <summary>
        /// Null until AddStartDateOnFirstPage runs; page 1 prints it as day.month.year, and while
        /// it is null an empty line is written in its place.
        /// </summary>
        private DateTime? _startTime;
        private ushort _pageNumber;
        private bool _isLastPage;
        private string _pathToBackgroundImage;

        /// <summary>
        /// Factory version, that allows more flexibility for precious tasks. Mostly used for customized reports.
        /// </summary>
        /// <param name="pageNumber">At which position is the page stored in the document.</param>
        /// <param name="isLastPage">Whether this is the last page of the document.</param>
        /// <param name="pathToBackgroundImage">Pages are drawn in front of a background image, that the page content isn't drawn over. This sets the path to the image that shall be used in the background.</param>
        public FactoryPageV2(ushort pageNumber, bool isLastPage, string pathToBackgroundImage, bool showHeader = false, bool addPagePadding = true):base(showHeader, addPagePadding)
        {
            _pageNumber = pageNumber;
            _isLastPage = isLastPage;
            _pathToBackgroundImage = pathToBackgroundImage;
        }


        /// <summary>
        /// Disabled, because HeaderInformation have to be generated differently in later versions.
        /// </summary>
        protected override void GenerateHeaderInformation(string gameName, List<string> playerNames, string startTime, Dictionary<int, string> playerNameByPlayerNumber)
        {
        }

        public override void WriteHtmlToFile(StreamWriter htmlWriter)
        {
            htmlWriter.WriteLine($"<div class=\"container\">");
            AddBackgroundImage(_pathToBackgroundImage, htmlWriter);


            htmlWriter.WriteLine($"<div class=\"tag\">");

            // Content is written only when there are plottables or the page number is 1 or 7; any
            // other empty page gets just its background.
            if (_plottables.Count > 0 || _pageNumber == 1 || _pageNumber == 7)
            {
                if (_pageNumber == 1)
                {
                    // The start date sits at a fixed pixel position over the background, in bold
                    // white text.
                    htmlWriter.WriteLine("<div style=\"position:absolute; left:635px; top:352px;\">");
                    htmlWriter.WriteLine($"<p style=\"color:white; font-weight:bold; font-size:160%;\">");
                    htmlWriter.WriteLine(_startTime?.ToString("dd.MM.yyyy"));
                    htmlWriter.WriteLine($"</p>");
                    htmlWriter.WriteLine($"</div>");
                }

                if (_pageNumber == 7)
                {
                    // An anchor at a fixed position whose only text is non-breaking spaces, so its
                    // clickable area is blank text laid over the background.
                    htmlWriter.WriteLine("<div style=\"position:absolute; left:635px; top:687px;\">");
                    htmlWriter.WriteLine("<a href=\"http://www.escape-studio.example\">");
                    htmlWriter.WriteLine($"&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                    htmlWriter.WriteLine($"</a>");
                    htmlWriter.WriteLine($"</div>");
                }


                // All plottables share one block starting 162 pixels from the top; the empty
                // 1122-pixel-wide div gives that block its width before the plots are written.
                htmlWriter.WriteLine("<div style=\"position:absolute; left:0px; top:162px;\">");
                htmlWriter.WriteLine($"<div style=\"width:1122px; height:0px;\"></div>");
                foreach (var plottable in _plottables)
                {
                    plottable.WriteHtmlToFile(htmlWriter);
                }

                htmlWriter.WriteLine("</div>");
            }

            htmlWriter.WriteLine($"</div>");
            htmlWriter.WriteLine($"</div>");
            htmlWriter.WriteLine($"</div>");
        }

        /// <summary>
        /// Chooses the embedding by file ending: .svg is copied inline and .png is embedded as
        /// base64. Any other ending writes no background, and the check is case-sensitive.
        /// </summary>
        private void AddBackgroundImage(string pathToBackgroundImage, StreamWriter htmlWriter)
        {
            //hard-code svg, because svg as img source-file restricts changing fonts and font size.
            if (pathToBackgroundImage.EndsWith(".svg"))
                AddSvgBackgroundImage(pathToBackgroundImage, htmlWriter);
            else if (pathToBackgroundImage.EndsWith(".png"))
                AddPngBackgroundImage(pathToBackgroundImage, htmlWriter);
        }
        /// <summary>
        /// Writes the svg lines read by LoadSvg straight into the page, wrapped in a plain div.
        /// </summary>
        private void AddSvgBackgroundImage(string pathToBackgroundImage, StreamWriter htmlWriter)
        {
            var backgroundImageContent = new List<string>();

            backgroundImageContent.Add("<div>");
            backgroundImageContent.AddRange(LoadSvg(pathToBackgroundImage));
            backgroundImageContent.Add("</div>");

            foreach (var line in backgroundImageContent)
            {
                htmlWriter.WriteLine(line);
            }
        }
        /// <summary>
        /// Reads the whole png into memory and writes it as a data URI, so the html needs no
        /// separate image file. The image is always drawn at 1122 by 792 pixels, whatever its own
        /// size.
        /// </summary>
        private void AddPngBackgroundImage(string pathToBackgroundImage, StreamWriter htmlWriter)
        {
            byte[] bytes;
            using (FileStream fileStream = new FileStream(pathToBackgroundImage, FileMode.Open, FileAccess.Read))
            {
                bytes = new byte[fileStream.Length];
                fileStream.Read(bytes, 0, bytes.Length);
                fileStream.Close();
            }
            string base64Image = Convert.ToBase64String(bytes);

            htmlWriter.WriteLine("<img ");
            htmlWriter.WriteLine("height=\"792\" ");
            htmlWriter.WriteLine("width=\"1122\" ");
            htmlWriter.WriteLine("src=\"data:image/png;base64," + base64Image + "\">");
        }

        public void AddStartDateOnFirstPage(DateTime startTime)
        {
            _startTime = startTime;
        }

        /// <summary>
        /// Tags are added only to the plottables, not to the div names, so they are written in the
        /// content block but are never passed to the padding generator.
        /// </summary>
        public void AddTag(GenericTag tag)
        {
            _plottables.Add(tag);
        }
    }
}
