/*
 * Runs a small file server for the game PCs. The constructor registers the prefix and starts the
 * HttpListener, and it starts the background thread running Listen only if that succeeds. Listen
 * blocks on GetContext and hands each request to Serve on the thread pool, so several downloads
 * run side by side. Serve maps the URL path onto a file under _rootDir and streams it, or answers
 * 404. Stop ends the listener, which makes the blocked GetContext throw and so ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;

namespace LauncherApp.Logic
{
    /// <summary>
    /// Serves the files under rootDir to the game PCs over HTTP GET: the request path
    /// /ZalvaNor/Downloads/&lt;file&gt; is read from rootDir + "ZalvaNor/Downloads/&lt;file&gt;", which is
    /// PathFinder.LocalDownloadDirectory (the URLs come from PathFinder.GetDownloadUrl and
    /// GetUrlForClientLauncherInitialInstaller).
    /// </summary>
    public class SimpleHttpServer
    {
        private readonly string _rootDir;
        private readonly PathFinder _pathFinder;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _listenerThread;

        public SimpleHttpServer(string rootDir, int port, string prefixUrl, PathFinder pathFinder)
        {
            _rootDir = Path.GetFullPath(rootDir);
            _pathFinder = pathFinder;
            _listener.Prefixes.Add(prefixUrl);

            try
            {
                _listener.Start();
            }
            catch (Exception e)
            {
                Log.LogError($"[SimpleHttpServer] Could not listen on {prefixUrl} (port {port}): {e}");
                // If Start fails, no listener thread is ever started. The object still exists, and
                // Stop then only closes the listener, because IsListening is false.
                return;
            }

            Log.LogInfo($"[SimpleHttpServer] Serving {_rootDir} on {prefixUrl}");
            _listenerThread = new Thread(Listen) { IsBackground = true };
            _listenerThread.Start();
        }

        public void Stop()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }

            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop() ends GetContext with an exception.
                    return;
                }

                // Serve runs off this thread so that a long file transfer does not hold up
                // accepting the next request.
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // The path is unescaped so that names with spaces match:
                // /ZalvaNor/Downloads/Game%20A.zip becomes ZalvaNor/Downloads/Game A.zip. The
                // leading slash is trimmed because Path.Combine would otherwise return the rooted
                // path alone and drop _rootDir.
                string relativePath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                string filePath = Path.GetFullPath(Path.Combine(_rootDir, relativePath));

                // GetFullPath has already resolved any .. segments. A path that no longer begins
                // with _rootDir, a method other than GET, or a missing file all get 404; returning
                // here still sends that status through the finally block.
                if (context.Request.HttpMethod != "GET" || !filePath.StartsWith(_rootDir) || !File.Exists(filePath))
                {
                    Log.LogWarning($"[SimpleHttpServer] Not found: {context.Request.HttpMethod} {context.Request.Url.AbsolutePath}");
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    return;
                }

                Log.LogInfo($"[SimpleHttpServer] Sending {filePath} to {context.Request.RemoteEndPoint}");
                using (var file = File.OpenRead(filePath))
                {
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = file.Length;
                    file.CopyTo(response.OutputStream);
                }
            }
            catch (Exception e)
            {
                Log.LogError($"[SimpleHttpServer] Error when serving {context.Request.Url}: {e}");
            }
            finally
            {
                // Close sends the status and ends the response. It can throw when the client has
                // disconnected, and that exception is swallowed so it does not escape the pool
                // thread.
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }
        }
    }
}
