using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SpiderBase.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that answers each path with its handler and keeps what it was sent.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        /// <summary>
        /// One recorded request: its method, headers and full body.
        /// </summary>
        public class Seen
        {
            public string Method;
            public NameValueCollection Headers;
            public byte[] Body;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Action<HttpListenerContext>> routes = new Dictionary<string, Action<HttpListenerContext>>();
        /// <summary>
        /// Requests is filled on the serve thread and read by tests, so both sides lock on the
        /// list.
        /// </summary>
        public readonly List<Seen> Requests = new List<Seen>();
        public readonly string Url;

        public TestServer()
        {
            this.Url = "http://127.0.0.1:" + FreePort() + "/";
            this.listener.Prefixes.Add(this.Url);
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free port. The probe is stopped so the port can be
        /// taken by the listener, or left unanswered.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void On(string path, Action<HttpListenerContext> handler)
        {
            // A later call for the same path replaces the handler, so routes can be added
            // mid-test.
            this.routes[path] = handler;
        }

        public void On(string path, int status, string contentType, byte[] body, string encoding = null)
        {
            this.On(path, c => Reply(c, status, contentType, body, encoding));
        }

        public static void Reply(HttpListenerContext c, int status, string contentType, byte[] body, string encoding = null)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = contentType;
            if (encoding != null)
            {
                c.Response.AddHeader("Content-Encoding", encoding);
                // The Content-Encoding header is set and the body compressed, so ContentLength64
                // below is the compressed length.
                body = Compress(body, encoding);
            }
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        private static byte[] Compress(byte[] body, string encoding)
        {
            var ms = new MemoryStream();
            // Any encoding other than "gzip" is compressed as deflate.
            using (Stream zip = encoding == "gzip" ? (Stream)new GZipStream(ms, CompressionMode.Compress) : new DeflateStream(ms, CompressionMode.Compress))
            {
                zip.Write(body, 0, body.Length);
            }
            // ToArray runs after the zip stream is disposed, so its final block is already written
            // to ms.
            return ms.ToArray();
        }

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext c;
                try
                {
                    // Once Dispose closes the listener, GetContext throws, which ends this thread.
                    c = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var body = new MemoryStream();
                // The body is read before the handler runs, so it is recorded even when the
                // handler ignores it.
                c.Request.InputStream.CopyTo(body);
                lock (this.Requests)
                {
                    this.Requests.Add(new Seen { Method = c.Request.HttpMethod, Headers = c.Request.Headers, Body = body.ToArray() });
                }
                // No connection outlives its request, so none is left pending when the tests end.
                c.Response.KeepAlive = false;
                Action<HttpListenerContext> handler;
                if (this.routes.TryGetValue(c.Request.Url.AbsolutePath, out handler))
                {
                    handler(c);
                }
                else
                {
                    // Unrouted paths get 404 "no route".
                    Reply(c, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("no route"));
                }
            }
        }

        public Seen Last
        {
            get
            {
                lock (this.Requests)
                {
                    // This throws while no request has been recorded, since the index would be -1.
                    return this.Requests[this.Requests.Count - 1];
                }
            }
        }

        public void Dispose()
        {
            this.listener.Close();
        }
    }
}
