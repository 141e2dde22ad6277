using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SpiderBase.Tests
{
    /// <summary>
    /// A plain socket on 127.0.0.1 that answers every request with one page, over TLS when given a
    /// certificate. It stands where HttpListener can't: as a proxy, which gets absolute request
    /// lines for other hosts, and as an https peer.
    /// </summary>
    public sealed class RawServer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> RequestLines = new List<string>();
        public readonly string Url;

        public RawServer(string page, X509Certificate2 cert = null)
        {
            this.listener.Start();
            this.Url = "http://127.0.0.1:" + ((IPEndPoint)this.listener.LocalEndpoint).Port + "/";
            // A client that reads Proxy-Connection rather than Connection from a proxy would
            // otherwise keep the connection for its next request, after this side has closed it.
            byte[] reply = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + Encoding.UTF8.GetByteCount(page) + "\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n" + page);
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (var client = this.listener.AcceptTcpClient())
                        {
                            Stream stream = client.GetStream();
                            if (cert != null)
                            {
                                var ssl = new SslStream(stream);
                                ssl.AuthenticateAsServer(cert);
                                stream = ssl;
                            }
                            var reader = new StreamReader(stream);
                            lock (this.RequestLines)
                            {
                                this.RequestLines.Add(reader.ReadLine());
                            }
                            while (!string.IsNullOrEmpty(reader.ReadLine()))
                            {
                            }
                            stream.Write(reply, 0, reply.Length);
                            stream.Flush();
                        }
                    }
                    catch (SocketException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            this.listener.Stop();
        }
    }
}
