/*
 * Test helpers that stand in for the outside world. LocalServer plays a web server whose replies
 * the test chooses per path, and RecordingOpener catches what the program hands to the system
 * opener. Both record what arrives, so a test can wait for it with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

// Tests change AppSettings and PATH, which the whole process shares.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelneTo.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 that records each request's path and body.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<string, (int Status, byte[] Body)> _respond;
        /// <summary>
        /// FreePort only asks the OS for an unused loopback port; the listener binds it later, in
        /// the constructor.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        /// <summary>
        /// Filled by the server thread; tests read it with TryTake and a timeout, or copy it with
        /// ToArray.
        /// </summary>
        public readonly BlockingCollection<(string Path, string Body)> Requests = new BlockingCollection<(string Path, string Body)>();

        public LocalServer(Func<string, (int Status, byte[] Body)> respond)
        {
            _respond = respond;
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Close() makes the pending GetContextAsync throw, and that ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // The request is recorded before the reply, so it is visible by the time the
                // client gets its response.
                Requests.Add((context.Request.Url.AbsolutePath, body));
                var (status, content) = _respond(context.Request.Url.AbsolutePath);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = content.Length;
                // An empty body, as in a 404 reply, writes nothing and the response is simply
                // closed.
                await context.Response.OutputStream.WriteAsync(content);
                context.Response.Close();
            }
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Binding port 0 lets the OS pick a free port, and Stop releases it for reuse.
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// Puts a recording xdg-open first on PATH, so that what the program opens is written down
    /// and nothing opens.
    /// </summary>
    static class RecordingOpener
    {
        public static string Install()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string record = Path.Combine(dir, "opened.txt");
            string script = Path.Combine(dir, "xdg-open");
            // Appends its first argument and a newline to the record; the newline marks a finished
            // write.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"" + record + "\"\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Put first so that this xdg-open is found before any installed one; each call adds
            // another folder.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            return record;
        }

        public static string WaitForOpened(string record)
        {
            // Polls every 100 ms, for about 10 s at most, until the record exists and ends with a
            // newline.
            for (int i = 0; i < 100 && !(File.Exists(record) && File.ReadAllText(record).EndsWith("\n")); i++)
            {
                Thread.Sleep(100);
            }
            // Null when nothing was opened in time; otherwise the opened text without its newline.
            return File.Exists(record) ? File.ReadAllText(record).Trim() : null;
        }
    }
}
