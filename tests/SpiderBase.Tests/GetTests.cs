using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SpiderBase.Tests
{
    public class GetTests
    {
        /// <summary>
        /// The text has Chinese characters, so any wrong decoding changes the string and fails the
        /// comparison.
        /// </summary>
        private const string Text = "<html><body>中文网页</body></html>";
        private const string GbkPage = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=gbk\" /></head><body>中文网页</body></html>";
        private static readonly Encoding Gbk = Encoding.GetEncoding("GBK");

        [Fact]
        public async Task EveryGetReturnsThePageText()
        {
            using (var server = new TestServer())
            {
                server.On("/page", 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Text));
                var http = new Http();
                string url = server.Url + "page";
                Assert.Equal(Text, http.Get(url));
                Assert.Equal(Text, http.Get(url, Encoding.UTF8));
                Assert.Equal(Text, await http.GetAsync(url));
                Assert.Equal(Text, await http.GetAsync(url, Encoding.UTF8));
                Assert.Equal(Text, await http.GetAsyncKeep(url));
                // StatusCode holds the status of the last request made through this Http.
                Assert.Equal(HttpStatusCode.OK, http.StatusCode);
            }
        }

        [Fact]
        public async Task NoCharsetIsReadAsGbk()
        {
            using (var server = new TestServer())
            {
                // The Content-Type names no charset and the bytes are GBK, so the test expects
                // Http to fall back to GBK.
                server.On("/page", 200, "text/html", Gbk.GetBytes(Text));
                var http = new Http();
                Assert.Equal(Text, http.Get(server.Url + "page"));
                Assert.Equal(Text, await http.GetAsync(server.Url + "page"));
            }
        }

        [Fact]
        public async Task MetaCharsetReDecodesThePage()
        {
            using (var server = new TestServer())
            {
                // The header says utf-8, but the bytes are GBK and the page's meta says gbk. The
                // expected text shows that the meta declaration wins over both the header and the
                // encoding passed in.
                server.On("/page", 200, "text/html; charset=utf-8", Gbk.GetBytes(GbkPage));
                var http = new Http();
                Assert.Equal(GbkPage, http.Get(server.Url + "page"));
                Assert.Equal(GbkPage, await http.GetAsync(server.Url + "page", Encoding.UTF8));
            }
        }

        [Fact]
        public async Task CompressedBodiesAreUnwrapped()
        {
            using (var server = new TestServer())
            {
                server.On("/gzip", 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Text), "gzip");
                server.On("/deflate", 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Text), "deflate");
                // With depzip null, the bytes reach Http still compressed, so these calls expect
                // Http to unwrap them by Content-Encoding itself.
                var http = new Http { depzip = null };
                Assert.Equal(Text, http.Get(server.Url + "gzip"));
                Assert.Equal(Text, await http.GetAsync(server.Url + "deflate"));
                Assert.Equal(Text, await http.GetAsyncKeep(server.Url + "deflate"));
            }
        }

        [Fact]
        public async Task RedirectsAreFollowedToTheFinalPage()
        {
            using (var server = new TestServer())
            {
                server.On("/page", 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Text));
                server.On("/old", c => { c.Response.Redirect(server.Url + "page"); c.Response.Close(); });
                // A 404 that carries a Location header is expected to be followed, just like a
                // 3xx.
                server.On("/gone", c => { c.Response.AddHeader("Location", server.Url + "page"); TestServer.Reply(c, 404, "text/html", new byte[0]); });
                var http = new Http();
                Assert.Equal(Text, http.Get(server.Url + "old"));
                Assert.Equal(server.Url + "page", http.ResponseUri.ToString());
                Assert.Equal(Text, await http.GetAsync(server.Url + "gone"));
                Assert.Equal(server.Url + "page", http.ResponseUri.ToString());
            }
        }

        [Fact]
        public async Task AFailedRequestReportsItsStatusAndErrorPage()
        {
            using (var server = new TestServer())
            {
                server.On("/missing", 404, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Text));
                var http = new Http();
                string url = server.Url + "missing";
                // On an error status, Get without an encoding returns null and puts the page in
                // ErrorHtmlResponse. Passing an encoding returns the error page itself.
                Assert.Null(http.Get(url));
                Assert.Equal(HttpStatusCode.NotFound, http.StatusCode);
                Assert.False(string.IsNullOrEmpty(http.ErrorMsg));
                Assert.Equal(Text, http.ErrorHtmlResponse);
                Assert.Equal(Text, http.Get(url, Encoding.UTF8));
                Assert.Equal(Text, await http.GetAsync(url, Encoding.UTF8));
                // A meta charset that names no known encoding makes both overloads return null.
                server.On("/unknown", 500, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<meta charset=nosuch>"));
                Assert.Null(http.Get(server.Url + "unknown", Encoding.UTF8));
                Assert.Null(await http.GetAsync(server.Url + "unknown", Encoding.UTF8));
                // Clearing ErrorHtmlResponse first proves that the next call sets it. Without an
                // encoding, GetAsync returns "" rather than null.
                http.ErrorHtmlResponse = null;
                Assert.Equal("", await http.GetAsync(url));
                Assert.Equal(Text, http.ErrorHtmlResponse);
                http.ErrorHtmlResponse = null;
                Assert.Equal("", await http.GetAsyncKeep(url));
                Assert.Equal(Text, http.ErrorHtmlResponse);
            }
        }

        [Fact]
        public async Task AnUnfollowedLocationIsKeptInRedictUrl()
        {
            using (var server = new TestServer())
            {
                server.On("/gone", c => { c.Response.AddHeader("Location", server.Url + "page"); TestServer.Reply(c, 404, "text/html", Encoding.UTF8.GetBytes("gone")); });
                // With AllowHttpsRedictToHttp false, the Location on the 404 is not followed, only
                // stored in RedictUrl.
                var http = new Http { AllowHttpsRedictToHttp = false };
                Assert.Null(http.Get(server.Url + "gone"));
                Assert.Equal(server.Url + "page", http.RedictUrl);
                Assert.Equal("gone", http.ErrorHtmlResponse);
                // Reset so that the async call has to store it again.
                http.RedictUrl = null;
                Assert.Equal("", await http.GetAsync(server.Url + "gone"));
                Assert.Equal(server.Url + "page", http.RedictUrl);
            }
        }

        [Fact]
        public async Task NoResponseGivesNullOrEmptyWithTheMessage()
        {
            var http = new Http();
            // The probed port is closed again, so nothing answers there. Sync calls give null,
            // GetAsync gives "" and GetFileAsync gives null.
            string url = "http://127.0.0.1:" + TestServer.FreePort() + "/";
            Assert.Null(http.Get(url));
            Assert.False(string.IsNullOrEmpty(http.ErrorMsg));
            Assert.Null(http.Get(url, Encoding.UTF8));
            Assert.Equal("", await http.GetAsync(url));
            Assert.Null(await http.GetFileAsync(url));
        }

        [Fact]
        public async Task GetFileAsyncReturnsTheExactBytes()
        {
            using (var server = new TestServer())
            {
                // Random bytes with the fixed seed 1 are the same on every run and are not text,
                // so any decoding step would alter them.
                var data = new byte[20000];
                new System.Random(1).NextBytes(data);
                server.On("/file", 200, "application/octet-stream", data);
                server.On("/missing", 404, "text/plain", Encoding.UTF8.GetBytes("missing"));
                var http = new Http();
                Assert.Equal(data, await http.GetFileAsync(server.Url + "file"));
                // On a 404, GetFileAsync returns the error body rather than null.
                Assert.Equal(Encoding.UTF8.GetBytes("missing"), await http.GetFileAsync(server.Url + "missing"));
                Assert.Equal(HttpStatusCode.NotFound, http.StatusCode);
            }
        }

        [Fact]
        public async Task DecodeResponseUnwrapsGzipAndDeflate()
        {
            using (var server = new TestServer())
            {
                server.On("/gzip", 200, "text/html", Encoding.UTF8.GetBytes(Text), "gzip");
                server.On("/deflate", 200, "text/html", Encoding.UTF8.GetBytes(Text), "deflate");
                var http = new Http();
                Assert.Equal(Text, http.DecodeResponse("gzip", Open(server.Url + "gzip"), Encoding.UTF8));
                Assert.Equal(Text, await http.DecodeResponseAsync("deflate", Open(server.Url + "deflate"), Encoding.UTF8));
                // A content encoding other than gzip or deflate yields the string "notype".
                Assert.Equal("notype", http.DecodeResponse("br", Open(server.Url + "gzip"), Encoding.UTF8));
            }
        }

        /// <summary>
        /// Opens a response outside Http, so DecodeResponse is checked apart from Get.
        /// </summary>
        private static HttpWebResponse Open(string url)
        {
            return (HttpWebResponse)WebRequest.Create(url).GetResponse();
        }

        [Fact]
        public void GetEncodingFindsTheDeclaredCharset()
        {
            var http = new Http();
            // The charset is returned upper-cased, and null when the page declares none.
            Assert.Equal("GBK", http.GetEncoding(GbkPage));
            Assert.Equal("UTF-8", http.GetEncoding("<html><head><meta charset=utf-8></head></html>"));
            Assert.Null(http.GetEncoding(Text));
        }
    }
}
