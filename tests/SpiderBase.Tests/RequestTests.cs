using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace SpiderBase.Tests
{
    public class RequestTests
    {
        private const string Text = "<html><body>page</body></html>";

        private static TestServer Server()
        {
            var server = new TestServer();
            server.On("/page", 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Text));
            return server;
        }

        [Fact]
        public void AddRequestShapesEachRequest()
        {
            using (var server = Server())
            {
                var cookies = new CookieContainer();
                cookies.Add(new Cookie("sid", "42", "/", "127.0.0.1"));
                var http = new Http
                {
                    Accept = "text/plain",
                    UserAgent = "SpiderTest",
                    ContentType = "text/plain",
                    Referer = server.Url,
                    CookieCon = cookies,
                    depzip = DecompressionMethods.GZip
                };
                // Headers in RequestHeaders are added to every request.
                http.RequestHeaders.Add("X-Token", "t1");
                int calls = 0;
                // SetRequest runs once per request for Post as well as Get, so one Get and one
                // Post leave calls at 2.
                http.SetRequest = (sender, e) => { calls++; ((HttpWebRequest)sender).Headers.Add("X-Set", "yes"); };
                Assert.Equal(Text, http.Get(server.Url + "page"));
                var seen = server.Last.Headers;
                Assert.Equal("text/plain", seen["Accept"]);
                Assert.Equal("SpiderTest", seen["User-Agent"]);
                Assert.Equal("text/plain", seen["Content-Type"]);
                Assert.Equal(server.Url, seen["Referer"]);
                Assert.Equal("sid=42", seen["Cookie"]);
                // depzip set to GZip alone makes Accept-Encoding just gzip.
                Assert.Equal("gzip", seen["Accept-Encoding"]);
                Assert.Equal("t1", seen["X-Token"]);
                Assert.Equal("yes", seen["X-Set"]);
                Assert.Equal(Text, http.Post(server.Url + "page", "a=1"));
                Assert.Equal("yes", server.Last.Headers["X-Set"]);
                Assert.Equal(2, calls);
            }
        }

        [Fact]
        public void AProxyCarriesTheRequest()
        {
            using (var proxy = new RawServer(Text))
            {
                // WebProxy never carries a loopback address, and 0.0.0.0 needs no name lookup.
                string url = "http://0.0.0.0:" + TestServer.FreePort() + "/page";
                // Through a proxy, the request line carries the absolute URL, as checked below.
                var http = new Http { LocalProcy = new WebProxy(proxy.Url) };
                Assert.Equal(Text, http.Get(url));
                Assert.Equal("GET " + url + " HTTP/1.1", proxy.RequestLines[0]);
                Assert.Null(http.Get(url));
                // This constructor takes a handler that sets the proxy on each request.
                http = new Http((sender, e) => ((HttpWebRequest)sender).Proxy = new WebProxy(proxy.Url));
                Assert.Equal(Text, http.Get(url));
                http.userSystemProxy = false;
                Assert.Null(http.Get(url));
                // Four Gets were made, but only two request lines reached the proxy.
                Assert.Equal(2, proxy.RequestLines.Count);
            }
        }

        [Fact]
        public void RandomUserAgentIsTakenFromThePcPool()
        {
            using (var server = Server())
            {
                var http = new Http { RandomUserAgent = true };
                // Three requests check more than one random pick against the PC pool.
                for (int i = 0; i < 3; i++)
                {
                    http.Get(server.Url + "page");
                    Assert.Contains(server.Last.Headers["User-Agent"], AgentData.PC);
                }
            }
        }

        [Fact]
        public void ACertificateWithPolicyErrorsIsRefused()
        {
            // localhost.pfx is read from the test assembly's folder with an empty password.
            var cert = new X509Certificate2(Path.Combine(Path.GetDirectoryName(typeof(RequestTests).Assembly.Location), "localhost.pfx"), "");
            using (var server = new RawServer(Text, cert))
            {
                var http = new Http();
                // The certificate has policy errors, so the HTTPS Get is refused and returns null.
                Assert.Null(http.Get(server.Url.Replace("http:", "https:")));
                Assert.False(string.IsNullOrEmpty(http.ErrorMsg));
            }
        }
    }
}
