/*
 * Queues serialized game sessions and turns each one into one PDF report per player, using a
 * single background worker thread. GeneratePDFs appends the payload under _sessionListLock. It
 * then starts a worker under _startThreadLock, but only if no worker is set. The worker takes the
 * oldest entry, deserializes it and rejects any game other than Huxley1_Belvora. For each player
 * it writes an HTML plot, loads that into a headless browser page and prints the page to a PDF
 * file. HandleSessionDone then either continues with the next queued session on the same thread or
 * clears the worker field, so a later call starts a new worker.
 */
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.Serialization;
using LauncherApp;
using MasterLauncher.Logic.Plotting;
using System.Collections.Generic;
using System;
using ZalvaNor.Util;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using PuppeteerSharp;

namespace MasterLauncher.Logic
{
    public class BelvoraGameAnalyzer
    {
        /// <summary>
        /// Resolves the BelvoraSession serializer each time a payload is deserialized.
        /// </summary>
        private SerializerManager _serializerManager;

        /// <summary>
        /// FIFO of pending payloads, read and changed only under _sessionListLock; index 0 is the
        /// next one processed.
        /// </summary>
        private List<byte[]> _serializedSessionToGeneratePDFsFor = new List<byte[]>();
        private SmartReadWriteLock _sessionListLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Guards _pdfGeneratorThread. HandleSessionDone also holds it while checking the queue, so
        /// the check-empty-then-clear step is atomic against the check-then-start step in
        /// GeneratePDFs.
        /// </summary>
        private SmartReadWriteLock _startThreadLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Set while a worker owns the queue; only HandleSessionDone sets it back to null, and only
        /// when the queue is empty.
        /// </summary>
        private Thread _pdfGeneratorThread;

        public BelvoraGameAnalyzer(SerializerManager serializerManager)
        {
            _serializerManager = serializerManager;
        }

        public void GeneratePDFs(byte[] serializedSession)
        {
            // The payload is added before the worker check, so no entry is lost. If a running
            // worker already found the queue empty, it cleared the field and the check below
            // starts a new worker. Otherwise the running worker sees the entry when it finishes.
            _sessionListLock.ExecuteWithWriteLock(() =>
            {
                _serializedSessionToGeneratePDFsFor.Add(serializedSession);
            });

            _startThreadLock.ExecuteWithWriteLock(() =>
            {
                //We have to serialize all calls to this method, otherwise there can be multiple threads working on plots for the same game
                if (_pdfGeneratorThread != null) return;

                
                _pdfGeneratorThread = new Thread(GeneratePlotsForNextSession);
                _pdfGeneratorThread.Start();
            });

        }

        private void GeneratePlotsForNextSession()
        {
            // This is a write lock because the entry is also removed. The list is non-empty here:
            // a worker is started only after an add, and it continues only after HandleSessionDone
            // has seen a non-empty queue.
            var serializedSession = _sessionListLock.ExecuteWithWriteLock<byte[]>(() =>
            {
                byte[] serializedSession = _serializedSessionToGeneratePDFsFor[0];
                _serializedSessionToGeneratePDFsFor.RemoveAt(0);

                return serializedSession;
            });

            // Null or zero-length payloads are queued like any other, then logged and skipped here
            // without stopping the queue.
            if (serializedSession == null || serializedSession.Length == 0)
            {
                ZalvaNor.Util.Log.LogError("[BelvoraGameAnalyzer] Unable to analyse empty session!");
                HandleSessionDone();
            }
            else
            {
                try
                {
                    // Reads the whole session from offset 0 of the payload.
                    _serializerManager.GetSerializer<BelvoraSession>().DeserializeValueWithNames(serializedSession, 0, out BelvoraSession session);
                    if (session.Game != GameType.Huxley1_Belvora)
                    {
                        ZalvaNor.Util.Log.LogError($"[BelvoraGameAnalyzer] Session with unexpected game type found: {session.Game}");
                        HandleSessionDone();
                        return;
                    }
                    // Wait blocks the worker until every player's PDF has been attempted, so
                    // sessions never overlap. Any exception the task throws reaches the catch
                    // below.
                    GeneratePDFsForHuxley1(session).Wait();
                    // Each branch calls HandleSessionDone once, so the queue keeps moving after
                    // success, a wrong game type or an exception.
                    HandleSessionDone();
                }
                catch (Exception e)
                {
                    ZalvaNor.Util.Log.LogError($"[BelvoraGameAnalyzer] An error occured when deserializing the session for PDF generation: {e}");
                    HandleSessionDone();
                }
            }
        }
        
        private async Task GeneratePDFsForHuxley1(BelvoraSession session)
        {
            // Sets the calling thread's culture to invariant, so culture-sensitive formatting on
            // that thread does not depend on the machine's locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;


            LaunchOptions options = new LaunchOptions()
            {
                Headless = true,
            };

            // PUPPETEER_EXECUTABLE_PATH names an installed browser to use instead of downloading one.
            string installedBrowser = Environment.GetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH");
            if (!string.IsNullOrEmpty(installedBrowser))
            {
                options.ExecutablePath = installedBrowser;
                // The no-sandbox argument is only added when an installed browser is used; the
                // downloaded build launches with default arguments.
                options.Args = new[] { "--no-sandbox" };
            }


            ZalvaNor.Util.Log.LogInfo("Downloading chromium");

            try
            {
                // Fetches the browser build this PuppeteerSharp version pins before launching. If
                // this fails, the session produces no PDFs at all.
                if (string.IsNullOrEmpty(installedBrowser))
                {
                    await new BrowserFetcher().DownloadAsync();
                }
            } catch(Exception e)
            {
                ZalvaNor.Util.Log.LogError(
                    $"[BelvoraGameAnalyzer] There was an error when downloading chromium/finding chromium on PC: {e}");
                // Returning here skips every player of this session; the caller still calls
                // HandleSessionDone.
                return;
            }

            ZalvaNor.Util.Log.LogInfo("Generating HTML to inject");
            // Each player is handled in its own try, so one failed PDF is logged and the remaining
            // players still get theirs.
            foreach (PlayerInSession player in session.Players)
            {
                try
                {

                    // Every player writes the same relative HTML file, which is overwritten each
                    // time. This holds only because players and sessions are processed one after
                    // another on the single worker.
                    string htmlPath = GenerateHux1Plot(player, session);

                    // A new browser is launched for each player, and both the browser and the page
                    // are disposed at the end of this block.
                    using (IBrowser browser = await Puppeteer.LaunchAsync(options))
                    using (IPage page = await browser.NewPageAsync())
                    {
                        StreamReader sr = new StreamReader(htmlPath);
                        string injectedHTML = sr.ReadToEnd();
                        sr.Close();

                        ViewPortOptions customVisualViewport = new ViewPortOptions();
                        customVisualViewport.Width = 794;
                        customVisualViewport.Height = 1122;
                        customVisualViewport.IsLandscape = true;

                        await page.SetViewportAsync(customVisualViewport);
                        // The HTML is injected as page content rather than opened as a file, so
                        // the page has no file location of its own.
                        await page.SetContentAsync(injectedHTML);

                        var html = await page.GetContentAsync();

                        // Prints in A4 landscape with backgrounds, and outputs only pages 1 to 7
                        // of the rendered document.
                        PdfOptions pdfOptions = new PdfOptions
                        {
                            Format = PuppeteerSharp.Media.PaperFormat.A4,
                            Landscape = true,
                            PrintBackground = true,
                            PageRanges = "1-7",
                        };

                        (string outPath, string outputFileName) = MasterLauncherApp.PathFinder.GetTargetDirectoryAndFileNameForBelvoraPDF(session.SessionTimings.SessionStartTime, player);

                        if (!Directory.Exists(outPath))
                        {
                            Directory.CreateDirectory(outPath);
                        }

                        // Plain concatenation inserts no separator, so the directory returned by
                        // PathFinder must end with its own separator.
                        string fullOutPath = outPath + outputFileName;

                        ZalvaNor.Util.Log.LogInfo("[BelvoraGameAnalyzer] Generating PDF in: " + fullOutPath);
                        await page.PdfAsync(fullOutPath, pdfOptions);
                    }
                }
                catch (Exception pdfException)
                {
                    // The log names the player's ID and name, so a single missing report can be
                    // traced.
                    ZalvaNor.Util.Log.LogError($"[BelvoraGameAnalyzer] There was an error when generating the Belvora analysis PDF for player {player.User.UserID} {player.User.UserName} :{pdfException}");
                }
                
            }
            ZalvaNor.Util.Log.LogInfo("[BelvoraGameAnalyzer] All player PDFs exported");
        }

        /// <summary>
        /// Builds the plot from the plotting data directory and writes it to a fixed file name
        /// relative to the working directory, then returns that relative path.
        /// </summary>
        private string GenerateHux1Plot(PlayerInSession targetPlayer, BelvoraSession session)
        {
            var builder = new Huxley1PlotBuilder(targetPlayer, session,
                MasterLauncherApp.PathFinder.PathToPlottingData);
            var outPath = "BelvoraGameAnalysis.html";

            builder.WriteHtmlToPath(outPath);

            return outPath;
        }

        /// <summary>
        /// Takes _sessionListLock inside _startThreadLock. No method takes them in the reverse
        /// order; GeneratePDFs takes them one after the other, never nested.
        /// </summary>
        private void HandleSessionDone()
        {
            bool hasMoreSessions = _startThreadLock.ExecuteWithWriteLock(() =>
            {
                var isQueueEmpty = _sessionListLock.ExecuteWithReadLock(() =>
                {
                    return _serializedSessionToGeneratePDFsFor.Count == 0;
                });
                // True means the queue is empty. The thread is then released so
                // the next GeneratePDFs starts a new one.
                if (isQueueEmpty)
                {
                    _pdfGeneratorThread = null;
                }
                return !isQueueEmpty;
            });

            // The next session runs on the same thread after _startThreadLock is released (it is
            // not reentrant). A GeneratePDFs call in between finds the thread set and only queues.
            if (hasMoreSessions)
            {
                GeneratePlotsForNextSession();
            }
        }
    }
}
