using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace SpiderBase.Tests
{
    public class HeadTests
    {
        /// <summary>
        /// /old redirects to /page, and X-Page tells which response the headers came from.
        /// </summary>
        private static TestServer Server()
        {
            var server = new TestServer();
            server.On("/page", c => { c.Response.AddHeader("X-Page", "final"); TestServer.Reply(c, 200, "text/html", new byte[0]); });
            server.On("/old", c => { c.Response.Redirect(server.Url + "page"); c.Response.Close(); });
            server.On("/missing", c => { c.Response.AddHeader("X-Page", "missing"); TestServer.Reply(c, 404, "text/html", new byte[0]); });
            return server;
        }

        [Fact]
        public async Task GetResponseHeaderReadsTheHeaders()
        {
            using (var server = Server())
            {
                var http = new Http();
                // The headers are those of the final page after the redirect, fetched with a HEAD
                // request.
                Assert.Equal("final", http.GetResponseHeader(server.Url + "old")["X-Page"]);
                Assert.Equal("HEAD", server.Last.Method);
                Assert.Equal(HttpStatusCode.OK, http.StatusCode);
                // A 404 still returns its headers instead of failing.
                Assert.Equal("missing", (await http.GetResponseHeaderAsync(server.Url + "missing"))["X-Page"]);
                Assert.Equal(HttpStatusCode.NotFound, http.StatusCode);
            }
        }

        [Fact]
        public async Task WithoutAutoRedictTheRedirectItselfIsReturned()
        {
            using (var server = Server())
            {
                var http = new Http();
                // Passing false turns off redirect following, so the 302 and its Location come
                // back.
                var headers = await http.GetResponseHeaderAsync(server.Url + "old", false);
                Assert.Equal(server.Url + "page", headers["Location"]);
                Assert.Equal(HttpStatusCode.Found, http.StatusCode);
            }
        }

        [Fact]
        public async Task GetResponseUriGivesTheFinalAddress()
        {
            using (var server = Server())
            {
                var http = new Http();
                Assert.Equal(server.Url + "page", http.GetResponseUri(server.Url + "old"));
                Assert.Equal(server.Url + "page", await http.GetResponseUriAsync(server.Url + "old"));
                // On a 404 the requested address itself is returned. With no server, the result is
                // null and ErrorMsg is set.
                Assert.Equal(server.Url + "missing", http.GetResponseUri(server.Url + "missing"));
                Assert.Equal(HttpStatusCode.NotFound, http.StatusCode);
                Assert.Null(http.GetResponseUri("http://127.0.0.1:" + TestServer.FreePort() + "/"));
                Assert.False(string.IsNullOrEmpty(http.ErrorMsg));
            }
        }
    }
}
