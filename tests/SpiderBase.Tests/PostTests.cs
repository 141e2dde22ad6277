using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SpiderBase.Tests
{
    public class PostTests
    {
        /// <summary>
        /// The form is non-ASCII, so its UTF-8 and GBK bytes differ and show which encoding was
        /// used.
        /// </summary>
        private const string Form = "名=值&a=1";
        private static readonly Encoding Gbk = Encoding.GetEncoding("GBK");

        private static TestServer Server()
        {
            var server = new TestServer();
            server.On("/form", 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("已收到"));
            return server;
        }

        /// <summary>
        /// Content-Length must equal the encoded byte count, not the character count.
        /// </summary>
        private static void AssertBody(TestServer server, byte[] body)
        {
            Assert.Equal("POST", server.Last.Method);
            Assert.Equal(body, server.Last.Body);
            Assert.Equal(body.Length.ToString(), server.Last.Headers["Content-Length"]);
        }

        [Fact]
        public async Task EveryPostSendsTheBodyInItsEncoding()
        {
            using (var server = Server())
            {
                var http = new Http();
                string url = server.Url + "form";
                var cookies = new CookieContainer();
                cookies.Add(new Cookie("sid", "42", "/", "127.0.0.1"));
                Assert.Equal("已收到", http.Post(url, Form));
                AssertBody(server, Encoding.UTF8.GetBytes(Form));
                // The encoding is given by name here, and the sid cookie in the container must
                // reach the server.
                Assert.Equal("已收到", await http.PostAsync(url, Form, cookies, "gbk"));
                AssertBody(server, Gbk.GetBytes(Form));
                Assert.Equal("sid=42", server.Last.Headers["Cookie"]);
                Assert.Equal("已收到", http.PostEncoding(url, Form, new CookieContainer(), Gbk));
                AssertBody(server, Gbk.GetBytes(Form));
                Assert.Equal("已收到", await http.PostEncodingAsync(url, Form, new CookieContainer(), Encoding.UTF8));
                AssertBody(server, Encoding.UTF8.GetBytes(Form));
            }
        }

        [Fact]
        public async Task PostEncodingWithoutAnEncodingFails()
        {
            using (var server = Server())
            {
                var http = new Http();
                // Without an encoding, PostEncoding fails before sending anything; the empty
                // Requests list proves nothing reached the server.
                Assert.Null(http.PostEncoding(server.Url + "form", Form));
                Assert.False(string.IsNullOrEmpty(http.ErrorMsg));
                Assert.Null(await http.PostEncodingAsync(server.Url + "form", Form, new CookieContainer()));
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public async Task AFailedPostReturnsNull()
        {
            using (var server = Server())
            {
                var http = new Http();
                // /missing has no route, so the server answers 404.
                Assert.Null(http.Post(server.Url + "missing", Form));
                Assert.Null(await http.PostAsync(server.Url + "missing", Form));
                Assert.False(string.IsNullOrEmpty(http.ErrorMsg));
            }
        }
    }
}
