/*
 * Describes a labeled vertical marker at one x value and renders it as Plotly fragments.
 * GenerateShapeInformation gives a line shape from y = 0 up to a scaled height. GenerateAnnotation
 * gives a bold text label placed relative to a reference height. HtmlPlot calls GenerateAnnotation
 * with the plot's highest y value and a flag that alternates between markers. Each fragment ends
 * in '},' so several can be listed inside one JavaScript array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;

namespace HtmlPlotter
{
    public class PlotMarker
    {
        public double XValue;
        public string MarkerName;
        public string LineColor = "#6e6e6e";
        public bool DisplayBelow;
        public string DashType = "dot";
        public double TextAngle;
        public double Opacity = 0.5;
        public double RelativeOffset = 1.2; // attempted to print as much as possible on y axis
        public double AdditionalRelativeOffset = 1.4; // alternating flag

        public PlotMarker(string markerName, double xValue)
        {
            XValue = xValue;
            MarkerName = markerName;
        }

        public List<string> GenerateShapeInformation(double shapeHeight, double scalingFactor, double lineWidth)
        {
            var lines = new List<string>();
            lines.Add("{");
            lines.Add("type: 'line',");
            lines.Add("xref: 'x',");
            lines.Add("yref: 'y',");
            lines.Add(string.Format(CultureInfo.InvariantCulture, "x0: {0},", XValue));
            lines.Add("y0: 0,");
            lines.Add(string.Format(CultureInfo.InvariantCulture, "x1: {0},", XValue));
            // The line ends at shapeHeight times scalingFactor, so 40 and 1.1 give y1 = 44.
            lines.Add(string.Format(CultureInfo.InvariantCulture, "y1: {0},", shapeHeight * scalingFactor));
            lines.Add(string.Format(CultureInfo.InvariantCulture, "opacity: {0},", Opacity));
            lines.Add("line: {");
            lines.Add(string.Format(CultureInfo.InvariantCulture, "width: {0},", lineWidth));
            lines.Add("color: '"+LineColor+"',");
            lines.Add("},");
            lines.Add("},");
            return lines;
        }
        public List<string> GenerateAnnotation(double shapeHeight, bool addOffset = false)
        {
            var lines = new List<string>();
            // With shapeHeight 40 the label sits at 48, or at 56 when addOffset is set.
            // DisplayBelow mirrors this about shapeHeight, giving 40 - 48 = -8, or -16.
            double yPosition = shapeHeight*RelativeOffset;

            if (addOffset)
            {
                yPosition = shapeHeight*AdditionalRelativeOffset;
            }

            if (DisplayBelow)
            {
                yPosition = shapeHeight-yPosition;
            }
            string alignString = "center";
            // A label rotated by more than 0.01 in either direction is left-aligned; an upright
            // one is centered.
            if (Math.Abs(TextAngle) > 0.01)
            {
                alignString = "left";
            }
            lines.Add("{");
            lines.Add(string.Format(CultureInfo.InvariantCulture, "x: {0},", XValue));
            lines.Add(string.Format(CultureInfo.InvariantCulture, "y: {0},", yPosition));
            lines.Add("xref: 'x',");
            lines.Add("yref: 'y',");
            // JavaScriptStringEncode escapes quotes in the name so it cannot end the single-quoted
            // text.
            lines.Add("text: '<b>" + HttpUtility.JavaScriptStringEncode(MarkerName) + "</b>',");
            lines.Add(string.Format(CultureInfo.InvariantCulture, "textangle: '{0}',", TextAngle));
            lines.Add("align: '"+alignString+"',");
            lines.Add("showarrow: false,");
            lines.Add("},");
            return lines;
        }
    }
}
