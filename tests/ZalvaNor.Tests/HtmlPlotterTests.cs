/*
 * Builds the HuxOnePlotV4 report from small fixed dictionaries keyed by player number and writes
 * it as one HTML file to a unique temp path. It then checks the report's structure and text by
 * counting regex matches and searching for strings. The thread culture is switched to invariant
 * for the run and restored in finally, where the file is also deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using HtmlPlotterNetStandard.PlotCollections;
using Xunit;

namespace ZalvaNor.Tests
{
    public class HtmlPlotterTests
    {
        [Fact]
        public void HuxleyReportIsOneHtmlFileWithSevenPagesAndEveryPlotsData()
        {
            // As the report's callers do before building it.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Invariant culture keeps decimal numbers such as 1.25 and 0.75 written with a point,
            // which the string checks below rely on.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            string plottingDirectory = AppContext.BaseDirectory + "Plotting/";
            // The four scene times 3.5, 6.25, 8 and 5 add up to 22.75, the total the report is
            // expected to show as your time.
            var times = new Dictionary<int, double> { { 0, 3.5 }, { 1, 6.25 }, { 2, 8 }, { 3, 5 } };
            var names = new List<string> { "Anna", "Ben" };
            // Key 99 appears in the name map and the speech data but not in the player list or in
            // the movement, interaction or personality data.
            var nameByNumber = new Dictionary<int, string> { { 0, "Anna" }, { 1, "Ben" }, { 99, "Silence" } };
            var speech = new Dictionary<int, List<double>> { { 0, new List<double> { 30, 40 } }, { 1, new List<double> { 20, 10 } }, { 99, new List<double> { 50, 50 } } };
            var movement = new Dictionary<int, List<double>> { { 0, new List<double> { 1.25, 2.5 } }, { 1, new List<double> { 0.75, 1.5 } } };
            var interaction = new Dictionary<int, List<double>> { { 0, new List<double> { 4, 0, 2, 0, 0, 1, 3 } }, { 1, new List<double> { 1, 5, 0, 0, 2, 0, 0 } } };
            var personality = new Dictionary<int, List<double>> { { 0, new List<double> { 4, 6, 5 } }, { 1, new List<double> { 2, 2, 3 } } };
            string file = Path.Combine(Path.GetTempPath(), "ZalvaNorReport_" + Guid.NewGuid().ToString("N") + ".html");
            try
            {
                new HuxOnePlotV4(times, new DateTime(2026, 3, 1, 10, 0, 0), names, speech, new List<string> { "1", "2" }, movement,
                    new List<string> { "1", "2" }, interaction, personality, nameByNumber, 0, true, plottingDirectory).WriteHtmlToPath(file);

                string html = File.ReadAllText(file);
                // Each page has one container and one image of height 792, so there are seven of
                // each.
                Assert.Equal(7, Regex.Matches(html, "<div class=\"container\">").Count);
                Assert.Equal(7, Regex.Matches(html, "<img \\s*height=\"792\"").Count);
                // The plotting library's script and the title style are expected inside the file
                // itself rather than linked.
                Assert.Contains("plotly.js v", html);
                Assert.Contains(".plotTitle", html);
                Assert.Contains("01.03.2026", html);
                // Five scene histograms and the total, three activity plots, two personality charts.
                Assert.Equal(11, Regex.Matches(html, "Plotly\\.newPlot\\(").Count);
                foreach (string text in new[] { "Scene 1 - Planet Surface", "Scene 5 - Brain", "HUXLEY I Total Gametime", "your time: 22.75 min",
                             "Communication", "Exploration", "Problem Solving", "Your Personality", "Group Personality", "Anna", "Ben", "1.25", "0.75", "Knowledge Sharer" })
                {
                    Assert.Contains(text, html);
                }
            }
            finally
            {
                File.Delete(file);
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
