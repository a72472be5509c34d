/*
 * Runs a local HTTP server for the updater tests. It has an HttpListener on a loopback port from
 * FreePort and a background thread that answers one request at a time. Set and Requests share the
 * content and request-count dictionaries with that thread under a lock on content. Dispose closes
 * the listener, which makes GetContext throw and ends the thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CalneLia.Tests
{
    // Serves the bytes a test gives it for each path on 127.0.0.1, 404 for any other path,
    // and counts the requests for each path.
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keys are URL paths with a leading slash and spaces unescaped, as Serve sees them.
        /// </summary>
        private readonly Dictionary<string, byte[]> content = new Dictionary<string, byte[]>();
        /// <summary>
        /// Counts every request, including those answered with 404.
        /// </summary>
        private readonly Dictionary<string, int> requests = new Dictionary<string, int>();
        public readonly string BaseUrl;

        public TestServer()
        {
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Thread t = new Thread(Serve);
            t.IsBackground = true;
            t.Start();
        }

        // a port nothing listens on once this returns
        public static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port, which is read back and
            // released.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Set(string path, byte[] bytes)
        {
            // The leading slash is added so keys match Request.Url.AbsolutePath.
            lock (content) content["/" + path] = bytes;
        }

        public int Requests(string path)
        {
            lock (content)
            {
                int n;
                requests.TryGetValue("/" + path, out n);
                return n;
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Closing the listener in Dispose makes GetContext throw, and returning here ends
                // the background thread.
                try { ctx = listener.GetContext(); } catch { return; }
                // Unescaping lets a request for "dane%20gry/b.txt" match the key set for "dane
                // gry/b.txt".
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                byte[] body;
                lock (content)
                {
                    int n;
                    requests.TryGetValue(path, out n);
                    requests[path] = n + 1;
                    content.TryGetValue(path, out body);
                }
                // An unknown path gets a 404 with an empty body, which the updater must treat as a
                // failed file.
                if (body == null) ctx.Response.StatusCode = 404;
                else ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
