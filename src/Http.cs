/*
 * Wraps HttpWebRequest to send GET, HEAD and POST requests and returns decoded page text, raw
 * bytes, response headers or the final URL. Each request method builds a fresh HttpWebRequest and
 * lets AddRequest copy this instance's settings and handlers onto it. Most GET and HEAD methods
 * retry up to 20 times, following a Location header carried by an error response. Bodies are
 * buffered in memory, unwrapped when Content-Encoding is gzip, decoded with the header charset or
 * _Encoding, and decoded again when GetEncoding finds a different charset in the page. Results
 * land in shared instance properties such as StatusCode, ResponseUri, ResponseHeaders, RedictUrl,
 * ErrorMsg and ErrorHtmlResponse, so concurrent calls on one instance overwrite each other's
 * results, and several calls change process-wide ServicePointManager settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SpiderBase.Proxy;
namespace SpiderBase
{

    /// <summary>
    /// Holds per-instance request settings plus the metadata of the last response. Each request
    /// method reads the settings and writes its results back into the same properties, so a caller
    /// reads StatusCode, ResponseHeaders or ErrorMsg right after the call that produced them. The
    /// IDisposable implementation only sets a flag.
    /// </summary>
    public class Http : IDisposable
    {
        /// <summary>
        /// AddRequest invokes this with the HttpWebRequest as sender and null event args, after the
        /// plain settings and before the random user agent and SetRequest. A handler can assign
        /// request.Proxy here. A LocalProcy or a false userSystemProxy applied later by the calling
        /// method replaces what the handler set. The POST methods call it once more after
        /// AddRequest.
        /// </summary>
        public System.EventHandler SetProxy;//set IWebProxy
        /// <summary>
        /// Called last in AddRequest, with the HttpWebRequest as sender and null args, so it can
        /// change any of the request's settings.
        /// </summary>
        public System.EventHandler SetRequest;
        #region Property
        /// <summary>
        /// fill HttpWebRequest
        /// </summary>
        public HttpWebRequest request { get; set; }
        /// <summary>
        /// any httpRequestHeader
        /// </summary>
        public Dictionary<string, string> RequestHeaders { get; set; }//填写任意http请求头,键值对<HttpRequestHeader, String>

        /// <summary>
        /// AddRequest copies Accept, UserAgent, ContentType and Referer only when they are
        /// non-null. Setting one of them to null leaves the HttpWebRequest's own value in place
        /// instead of sending an empty header.
        /// </summary>
        public string Accept { get; set; }
        /// <summary>
        /// Replaced on each request by a generated value when RandomUserAgent is true, because
        /// AddRequest applies the random agent after this one.
        /// </summary>
        public string UserAgent { get; set; }
        /// <summary>
        /// Applied to every request by AddRequest, including GET and HEAD, so these also carry this
        /// Content-Type header unless SetRequest changes it.
        /// </summary>
        public string ContentType { get; set; }
        /// <summary>
        /// An encoding name, not an Encoding object. It is the fallback when a response gives no
        /// usable charset, and Post also encodes its request body with it, using UTF-8 when it is
        /// empty. An unknown name makes Encoding.GetEncoding throw, and the calling method then
        /// returns null or an empty string with the message in ErrorMsg.
        /// </summary>
        public string _Encoding { get; set; }
        /// <summary>
        /// Milliseconds, applied by AddRequest to both Timeout and ReadWriteTimeout. Zero skips
        /// both assignments and leaves the request's defaults. Zero is also the only value that
        /// keeps the fixed 20000 and 3000 timeouts set by the HEAD methods, because AddRequest runs
        /// after them.
        /// </summary>
        public int TimeOut { get; set; }
        public string Referer { get; set; }
        /// <summary>
        /// whether keepalive request
        /// </summary>
        public bool KeepAlive { get; set; }//保持一个keepalive会话
        /// <summary>
        /// request status code
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }
        /// <summary>
        /// cookieContainer
        /// </summary>
        public System.Net.CookieContainer CookieCon { get; set; }
        /// <summary>
        /// support gzip stream,set null if not want,default Deflate
        /// </summary>
        public DecompressionMethods? depzip { get; set; }
        /// <summary>
        /// get HttpWebResponse
        /// </summary>
        public HttpWebResponse response { get; set; }
        /// <summary>
        /// response header #Headers
        /// </summary>
        public WebHeaderCollection ResponseHeaders { get; set; }//响应Response头部
        /// <summary>
        /// response uri
        /// </summary>
        public Uri ResponseUri { get; set; }//套接字使用的实际资源URI
        /// <summary>
        /// throw ex Msg
        /// </summary>
        public string ErrorMsg { get; set; }//错误异常信息
        /// <summary>
        /// return errStatus Code HtmlSource 
        /// </summary>
        public string ErrorHtmlResponse { get; set; }
        /// <summary>
        /// Set from the Location header of an error response by the GET methods and by
        /// GetResponseUriAsync. No method clears it, so it can still hold a value from an earlier
        /// call.
        /// </summary>
        public string RedictUrl { get; set; }
        public int ResponseTime { get; set; }
        public string webProxy { get; set; }

        /// <summary>
        /// One-shot proxy. Get, GetAsync, GetAsyncKeep and GetFileAsync assign it to request.Proxy
        /// after AddRequest, which overrides a SetProxy handler. All of them except GetAsyncKeep
        /// reset it to null in their finally blocks, so it must be set again before each call. The
        /// HEAD and POST methods do not read it.
        /// </summary>
        public WebProxy LocalProcy { get; set; }
        /// <summary>
        /// When true, AddRequest replaces the user agent of each request with
        /// AgentData.GetRandomUserAgent(randomState), passing RandomState.PC when randomState is
        /// null.
        /// </summary>
        public bool RandomUserAgent { get; set; }
        public RandomState? randomState { get; set; }
        public ProxyType proxyType { get; set; }
        public ProxyModelConfig proxyConfig { get; set; }

        #endregion

        /// <summary>
        /// the httpWebRequest Https request,response 302 to http link 
        /// </summary>
        public bool AllowHttpsRedictToHttp = true;

        public bool AllowRedict = true;

        /// <summary>
        /// When false, Get(url), both GetAsync overloads and PostAsync set request.Proxy to null
        /// after every other proxy step. Those requests then connect directly and ignore both
        /// LocalProcy and a proxy assigned by SetProxy.
        /// </summary>
        public bool userSystemProxy = true;


        /// <summary>
        /// Sets browser-like defaults for headers, a 10-second timeout, utf-8 as the fallback
        /// charset and an empty header map. The ServicePointManager changes below are static, so
        /// they take effect for every HttpWebRequest in the process, not just for this instance.
        /// </summary>
        public Http()
        {
            Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            UserAgent = "Mozilla/5.0 (Windows NT 6.2; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/29.0.1547.66 Safari/537.36";
            ContentType = "application/x-www-form-urlencoded";
            _Encoding = "utf-8";
            // 10000 ms, applied by AddRequest to both the connect-and-response timeout and the
            // stream read/write timeout.
            this.TimeOut = 10000;
            RequestHeaders = new Dictionary<string, string>();
            // AutomaticDecompression receives Deflate only. The request methods handle a gzip body
            // themselves by wrapping the stream when Content-Encoding is gzip.
            this.depzip = DecompressionMethods.Deflate; //default support
            // With Expect: 100-continue turned off, POST bodies go out straight after the headers
            // instead of waiting for an interim 100 reply from the server.
            if (ServicePointManager.Expect100Continue)//.net 4.5 default true
            {
                ServicePointManager.Expect100Continue = false;
            }
            // Raises the concurrent connection cap per host for the whole process to 20000
            // connections.
            ServicePointManager.DefaultConnectionLimit = 20000;
        }


        /// <summary>
        /// Same defaults as the parameterless constructor, plus a SetProxy handler that AddRequest
        /// calls for every request built afterwards.
        /// </summary>
        public Http(System.EventHandler _SetProxy) : this()
        {
            this.SetProxy = _SetProxy;
        }



        /// <summary>
        /// 添加请求
        /// </summary>
        /// <param name="request"></param>
        public void AddRequest(HttpWebRequest request)
        {

            // The later steps of AddRequest win over the earlier ones: plain settings first, then
            // the SetProxy handler, then the random user agent, and SetRequest last, so a
            // SetRequest handler can override any value set here. The calling method may still
            // change the proxy after AddRequest returns.
            if (Accept != null)
                request.Accept = Accept;
            if (UserAgent != null)
                request.UserAgent = UserAgent;
            if (ContentType != null)
                request.ContentType = ContentType;

            // TimeOut = 0 is treated as "not set", so the request keeps the Timeout a caller such
            // as GetResponseHeader assigned before calling AddRequest.
            if (TimeOut != 0)
            {
                request.Timeout = TimeOut;
                request.ReadWriteTimeout = TimeOut;
            }

            if (Referer != null)
                request.Referer = Referer;
            // Only a true value is copied. A false KeepAlive leaves HttpWebRequest's own default
            // in place.
            if (KeepAlive)
                request.KeepAlive = KeepAlive;
            if (ContentType != null)
                request.ContentType = ContentType;
            // Because one container is shared across calls, cookies set by earlier responses are
            // sent with later requests made by this instance. Post and the other POST methods may
            // replace it per request with a container passed in param[2].
            if (CookieCon != null)
                request.CookieContainer = CookieCon;
            //
            if (null != depzip)

                request.AutomaticDecompression = (DecompressionMethods)depzip;
            // Headers such as Host, Content-Length or User-Agent are managed by HttpWebRequest,
            // and adding them through Headers.Add throws ArgumentException. The empty catch drops
            // only that header and keeps going, so the other entries are still sent.
            if (null != RequestHeaders)
            {
                foreach (KeyValuePair<string, string> kv in RequestHeaders)
                {
                    try
                    {
                        request.Headers.Add(kv.Key, kv.Value);
                    }
                    catch { }
                }
            }
            // Runs after the cookie container and headers are in place, so a handler sees a nearly
            // complete request and can still change any of it.
            if (this.SetProxy != null)
            {
                this.SetProxy(request, null);
            }
            // Overrides both the UserAgent property copied above and any user agent a SetProxy
            // handler set.
            if (this.RandomUserAgent)
            {
                request.UserAgent = AgentData.GetRandomUserAgent(this.randomState ?? RandomState.PC);
            }
            if (this.SetRequest != null)
            {
                this.SetRequest(request, null);
            }

        }

        /// <summary>
        /// Extracts a charset name from page text and returns it upper-cased, or null when none is
        /// found. Trace for &lt;meta charset="gb2312" /&gt;: the first pattern matches &lt;meta
        /// charset="gb2312", and the second narrows it to charset="gb2312". Removing the quotes and
        /// splitting on '=' then gives gb2312, which is returned as GB2312.
        /// </summary>
        public string GetEncoding(string html)
        {
            try
            {
                // The greedy .* lets this match a meta tag whose charset= comes after other
                // attributes, as in a Content-Type meta. It requires a closing quote, so unquoted
                // values are left to the fallback pattern.
                string charset = System.Text.RegularExpressions.Regex.Match(html, "<meta.*charset=[\"]{0,1}.{3,12}\"").Value;
                if (!string.IsNullOrEmpty(charset))
                {
                    // Trims the match down to charset= plus an optional quote, 3 to 12 non-quote
                    // characters and a closing quote. This drops the tag text before it.
                    charset = System.Text.RegularExpressions.Regex.Match(charset, "charset=[\"]{0,1}[^\"]{3,12}\"").Value;
                }
                // Only a result containing a quote is split. Any match here starts with charset=,
                // so index 1 exists. A miss leaves the empty string, which sends control to the
                // fallback below.
                charset = (null != charset && charset.Contains("\"")) ? charset.Replace("\"", "").Split(new char[] { '=' })[1] : "";
                // The quoted value must be 3 to 10 characters long. Anything else, or a miss, is
                // retried with a case-insensitive pattern that accepts an unquoted value, so <meta
                // charset=utf-8> yields utf-8.
                if (string.IsNullOrEmpty(charset) || charset.Length < 3 || charset.Length > 10)
                {
                    string pattern = @"(?i)\bcharset=(?<charset>[-a-zA-Z_0-9]+)";
                    charset = System.Text.RegularExpressions.Regex.Match(html, pattern).Groups["charset"].Value;
                }
                // An empty fallback match means the page names no charset, and the caller then
                // keeps its first decoding.
                if (charset.Trim() == "")
                {
                    return null;
                }
                else
                {
                    // The result is upper-cased, so callers comparing it with a lower-case header
                    // charset (utf-8 against UTF-8) see a difference and decode a second time with
                    // the same encoding, which yields the same text.
                    return charset.ToUpper();
                }
            }
            catch (ArgumentException)
            {
                // Regex.Match throws ArgumentNullException, a subclass of ArgumentException, when
                // html is null, so a null page yields null instead of an exception.
                return null;
            }
        }

        /// <summary>
        /// Decodes the body with EN first, then re-decodes with the page's meta charset when that
        /// differs from the header charset. Returns the body of an error response as well. Returns
        /// null when there is no response at all, or its body can't be read or decoded, with the
        /// message in ErrorMsg.
        /// </summary>
        public string Get(string url, Encoding EN)
        {
            // Declared outside the try so the finally block can close whichever response is held
            // here at the end, either the success response or one taken from a WebException.
            HttpWebResponse webresponse = null;
            try
            {
                int repeatTime = 0;
                // Allows up to 20 attempts. A WebException whose response carries a Location
                // header restarts the loop with that URL while AllowHttpsRedictToHttp is true;
                // other errors are rethrown to the outer catch. If all 20 attempts redirect,
                // webresponse stays null, the dereference after the loop throws, and the general
                // catch returns null with the message in ErrorMsg.
                while (repeatTime < 20)
                {
                    repeatTime++;
                    // A fresh request on every pass, because an HttpWebRequest is sent only once.
                    // The request property ends up holding the last attempt.
                    request = (HttpWebRequest)WebRequest.Create(url);
                    if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        // The callback is static on ServicePointManager, so from here on it
                        // applies to every connection in the process, not only this request.
                        // CheckValidationResult accepts a certificate only when no SslPolicyErrors
                        // were reported.
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    request.Method = "GET";
                    AddRequest(request);

                    // Assigned after AddRequest, so it replaces any proxy chosen by SetProxy or
                    // SetRequest for this attempt.
                    if (LocalProcy != null)
                    {
                        request.Proxy = LocalProcy;
                    }
                    try
                    {
                        webresponse = (HttpWebResponse)request.GetResponse();
                        break;
                    }
                    catch (WebException ex)
                    {
                        if (this.AllowHttpsRedictToHttp && ex.Response != null && ex.Response.Headers["Location"] != null)
                        {
                            url = ex.Response.Headers["Location"].ToString();
                            // Closing the redirect response releases its connection before the
                            // next attempt opens another.
                            ex.Response.Close();
                            continue;
                        }
                        else
                        {
                            // A bare throw keeps the original WebException, so the outer catch can
                            // still read its Response and error body.
                            throw;
                        }
                    }


                }

                // These properties are written before the body is read, so they stay set even if
                // decoding later throws and the method returns null.
                ResponseUri = webresponse.ResponseUri;
                ResponseHeaders = webresponse.Headers;
                StatusCode = webresponse.StatusCode;
                Stream responseStream = webresponse.GetResponseStream();
                // Worked case: for "text/html; charset=utf-8", "charset=" starts at index 11, so
                // removing 11 + 8 = 19 characters leaves utf-8. The split on ',' keeps only the
                // text before a comma. The search is case-sensitive, so a header written with
                // Charset= falls through to CharacterSet.
                string encoding = webresponse.ContentType;
                if (encoding.Contains("charset="))
                {
                    int index = encoding.IndexOf("charset=");
                    encoding = encoding.Remove(0, index + "charset=".Length).Trim().Split(new char[] { ',' })[0];
                }
                else
                {
                    encoding = webresponse.CharacterSet;
                }
                // A reported ISO-8859-1 is replaced by GBK for the comparison below.
                if (encoding.ToLower() == "iso-8859-1")
                    encoding = "GBK";
                // The ToLower call above has already run, so this fallback to _Encoding covers an
                // empty value. A null value has already thrown before reaching it.
                if (encoding == "" || encoding == null)
                {
                    encoding = _Encoding;
                }
                // Only an exact, case-sensitive "gzip" is unwrapped here. This method has no
                // deflate branch, so a deflate body depends on depzip including Deflate.
                if (webresponse.ContentEncoding != null && webresponse.ContentEncoding == "gzip")
                {
                    responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                }



                // decode byte to string
                MemoryStream ms = new MemoryStream();
                // Copies the body into memory in 1024-byte chunks. A 2500-byte body takes reads of
                // 1024, 1024 and 452 bytes, and the following read returns 0 and ends the loop.
                byte[] by = new byte[1024];
                int size;

                while ((size = responseStream.Read(by, 0, by.Length)) > 0)
                {
                    ms.Write(by, 0, size);
                }
                ms.Position = 0;
                // The array is sized from the buffered length after rewinding, so the single Read
                // call fills it with every copied byte.
                byte[] databyte = new byte[ms.Length];
                ms.Read(databyte, 0, databyte.Length);
                // The first decoding uses EN, not the header charset; the header value is used
                // only in the comparison below. With EN as UTF-8, a gbk header and no charset in
                // the page, the page is returned as UTF-8 text.
                string html = EN.GetString(databyte);
                string charset = GetEncoding(html);
                // Decodes the same bytes again only when the page names a charset of at least 3
                // characters that differs, case-sensitively, from the header value. A name
                // Encoding.GetEncoding does not know throws, and the method returns null.
                if (charset != null && charset != encoding && charset.Length >= 3)
                {
                    html = Encoding.GetEncoding(charset).GetString(databyte);
                }
                ms.Close();
                responseStream.Close();
                return html;
            }
            catch (WebException ex)
            {
                // Recorded before the error body is read, so ErrorMsg holds the exception message
                // even when the error page is returned as the result.
                this.ErrorMsg = ex.Message;
                try
                {
                    // A timeout or a name-resolution failure carries no Response. webresponse is
                    // then null, and the method falls through to return null.
                    webresponse = (System.Net.HttpWebResponse)ex.Response;

                    if (webresponse != null)
                    {
                        ResponseUri = webresponse.ResponseUri;
                        ResponseHeaders = webresponse.Headers;
                        // RedictUrl is set only when the error response carries a Location header,
                        // and is otherwise left as it was.
                        if (webresponse.Headers["Location"] != null)
                        {
                            RedictUrl = webresponse.Headers["Location"].ToString();
                        }
                        StatusCode = webresponse.StatusCode;
                        Stream responseStream = webresponse.GetResponseStream();
                        string encoding = webresponse.ContentType;
                        if (encoding.Contains("charset="))
                        {
                            int index = encoding.IndexOf("charset=");
                            encoding = encoding.Remove(0, index + "charset=".Length).Trim();
                        }
                        else
                        {
                            encoding = webresponse.CharacterSet;
                        }
                        if (encoding.ToLower() == "iso-8859-1")
                            encoding = "GBK";
                        if (encoding == "" || encoding == null)
                        {
                            encoding = _Encoding;
                        }
                        if (webresponse.ContentEncoding != null && webresponse.ContentEncoding == "gzip")
                        {
                            responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                        }
                        // decode byte to string
                        System.IO.MemoryStream ms = new System.IO.MemoryStream();
                        byte[] by = new byte[1024];
                        int size;

                        while ((size = responseStream.Read(by, 0, by.Length)) > 0)
                        {
                            ms.Write(by, 0, size);
                        }
                        ms.Position = 0;
                        byte[] databyte = new byte[ms.Length];
                        ms.Read(databyte, 0, databyte.Length);
                        string html = EN.GetString(databyte);
                        string charset = GetEncoding(html);
                        // As on the success path, the error page is decoded with EN first and
                        // re-decoded only if it names a different charset.
                        if (charset != null && charset != encoding)
                        {
                            html = Encoding.GetEncoding(charset).GetString(databyte);
                        }
                        ms.Close();
                        responseStream.Close();
                        // An HTTP error with a readable body returns that body just like a
                        // success, so callers tell the two apart by StatusCode or ErrorMsg.
                        return html;
                    }
                }
                catch
                {
                }
                // Reached when there is no response or reading the error body throws; the empty
                // inner catch discards that second exception.
                return null;
            }
            catch (Exception ex)
            {

                this.ErrorMsg = ex.Message;
                return null;
            }
            finally
            {
                // Runs after every return above as well, closing the response so its connection
                // goes back to the pool.
                if (webresponse != null)
                {
                    webresponse.Close();
                }

                // LocalProcy applies to this call only and must be set again for the next one.
                LocalProcy = null;
            }

        }

        /// <summary>
        /// Follows the same flow as Get(url, EN) with three differences. The body is decoded first
        /// with the header charset or _Encoding, a false userSystemProxy removes any proxy, and an
        /// error response's body goes into ErrorHtmlResponse while the method returns null.
        /// </summary>
        public string Get(string url)
        {
            HttpWebResponse webresponse = null;
            try
            {
                int repeatTime = 0;
                while (repeatTime < 20)
                {
                    repeatTime++;
                    request = (HttpWebRequest)WebRequest.Create(url);
                    if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    request.Method = "GET";
                    AddRequest(request);
                    if (LocalProcy != null)
                    {
                        request.Proxy = LocalProcy;
                    }
                    // Comes after the LocalProcy assignment, so a false userSystemProxy wins even
                    // over LocalProcy.
                    if (!userSystemProxy)
                    {
                        request.Proxy = null;
                    }
                    try
                    {
                        webresponse = (HttpWebResponse)request.GetResponse();
                        break;
                    }
                    catch (WebException ex)
                    {
                        if (this.AllowHttpsRedictToHttp && ex.Response != null && ex.Response.Headers["Location"] != null)
                        {
                            url = ex.Response.Headers["Location"].ToString();
                            ex.Response.Close();
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                // StatusCode is written first here, before ResponseUri and ResponseHeaders; the
                // order has no effect on the result.
                StatusCode = webresponse.StatusCode;
                ResponseUri = webresponse.ResponseUri;
                ResponseHeaders = webresponse.Headers;
                Stream responseStream = webresponse.GetResponseStream();
                string encoding = webresponse.ContentType;
                if (encoding.Contains("charset="))
                {
                    int index = encoding.IndexOf("charset=");
                    encoding = encoding.Remove(0, index + "charset=".Length).Trim().Split(new char[] { ',' })[0];
                }
                else
                {
                    encoding = webresponse.CharacterSet;
                }
                if (encoding.ToLower() == "iso-8859-1")
                    encoding = "GBK";
                if (encoding == "" || encoding == null)
                {
                    encoding = _Encoding;
                }
                if (webresponse.ContentEncoding != null && webresponse.ContentEncoding == "gzip")
                {
                    responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                }
                // decode byte to string
                MemoryStream ms = new MemoryStream();
                byte[] by = new byte[1024];
                int size;

                while ((size = responseStream.Read(by, 0, by.Length)) > 0)
                {
                    ms.Write(by, 0, size);
                }
                ms.Position = 0;
                byte[] databyte = new byte[ms.Length];
                ms.Read(databyte, 0, databyte.Length);
                // Decodes with the header charset. For Content-Type "text/html; charset=gbk" and a
                // page whose meta says gb2312, the text is decoded with gbk here and then again
                // below with GB2312.
                string html = Encoding.GetEncoding(encoding).GetString(databyte);
                string charset = GetEncoding(html);
                // Unlike Get(url, EN), there is no minimum length check, so any non-null name
                // GetEncoding returns is tried.
                if (charset != null && charset != encoding)
                {
                    html = Encoding.GetEncoding(charset).GetString(databyte);
                }
                ms.Close();
                responseStream.Close();
                return html;
            }
            catch (WebException ex)
            {
                try
                {
                    webresponse = (System.Net.HttpWebResponse)ex.Response;

                    if (webresponse != null)
                    {
                        ResponseUri = webresponse.ResponseUri;
                        ResponseHeaders = webresponse.Headers;
                        if (webresponse.Headers["Location"] != null)
                        {
                            RedictUrl = webresponse.Headers["Location"].ToString();
                        }
                        StatusCode = webresponse.StatusCode;
                        Stream responseStream = webresponse.GetResponseStream();
                        string encoding = webresponse.ContentType;
                        if (encoding.Contains("charset="))
                        {
                            int index = encoding.IndexOf("charset=");
                            encoding = encoding.Remove(0, index + "charset=".Length).Trim();
                        }
                        else
                        {
                            encoding = webresponse.CharacterSet;
                        }
                        if (encoding.ToLower() == "iso-8859-1")
                            encoding = "GBK";
                        if (encoding == "" || encoding == null)
                        {
                            encoding = _Encoding;
                        }
                        if (webresponse.ContentEncoding != null && webresponse.ContentEncoding == "gzip")
                        {
                            responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                        }
                        // decode byte to string
                        System.IO.MemoryStream ms = new System.IO.MemoryStream();
                        byte[] by = new byte[1024];
                        int size;

                        while ((size = responseStream.Read(by, 0, by.Length)) > 0)
                        {
                            ms.Write(by, 0, size);
                        }
                        ms.Position = 0;
                        byte[] databyte = new byte[ms.Length];
                        ms.Read(databyte, 0, databyte.Length);
                        string html = Encoding.GetEncoding(encoding).GetString(databyte);
                        string charset = GetEncoding(html);
                        if (charset != null && charset != encoding)
                        {
                            html = Encoding.GetEncoding(charset).GetString(databyte);
                        }
                        ms.Close();
                        responseStream.Close();
                        // The error page is kept here instead of being returned, so callers of
                        // this overload get null for every HTTP error status.
                        this.ErrorHtmlResponse = html;
                    }
                }
                catch
                {
                }
                // Set after the attempt to read the error body, so ErrorMsg is filled whether or
                // not that read succeeded.
                this.ErrorMsg = ex.Message;
                return null;
            }
            catch (Exception ex)
            {

                this.ErrorMsg = ex.Message;
                return null;
            }
            finally
            {
                if (webresponse != null)
                {
                    webresponse.Close();
                }
                LocalProcy = null;
            }

        }



        /// <summary>
        /// Asynchronous counterpart of Get(url, EN), with the userSystemProxy check added. Only the
        /// connection is awaited; the body is copied with synchronous reads. The local response
        /// shadows the response property, which is left untouched.
        /// </summary>
        public async Task<string> GetAsync(string url, Encoding EN)
        {
            HttpWebResponse response = null;
            try
            {
                int repeatTime = 0;
                while (repeatTime < 20)
                {
                    repeatTime++;
                    request = (HttpWebRequest)WebRequest.Create(url);
                    if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    request.Method = "GET";
                    AddRequest(request);
                    if (LocalProcy != null)
                    {
                        request.Proxy = LocalProcy;
                    }
                    if (!userSystemProxy)
                    {
                        request.Proxy = null;
                    }
                    try
                    {
                        // Awaiting GetResponseAsync raises the same WebException as the
                        // synchronous call, so the redirect handling below works unchanged.
                        response = (HttpWebResponse)await request.GetResponseAsync();
                        break;
                    }
                    catch (WebException ex)
                    {
                        if (this.AllowHttpsRedictToHttp && ex.Response != null && ex.Response.Headers["Location"] != null)
                        {
                            url = ex.Response.Headers["Location"].ToString();
                            ex.Response.Close();
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                ResponseUri = response.ResponseUri;
                ResponseHeaders = response.Headers;
                StatusCode = response.StatusCode;
                Stream responseStream = response.GetResponseStream();
                string encoding = response.ContentType;
                if (encoding.Contains("charset="))
                {
                    int index = encoding.IndexOf("charset=");
                    encoding = encoding.Remove(0, index + "charset=".Length).Trim().Split(new char[] { ',' })[0];
                }
                else
                {
                    encoding = response.CharacterSet;
                }

                if (encoding.ToLower() == "iso-8859-1")
                    encoding = "GBK";
                if (encoding == "" || encoding == null)
                {
                    encoding = _Encoding;
                }
                if (response.ContentEncoding != null && response.ContentEncoding == "gzip")
                {
                    responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                }



                // decode byte to string
                MemoryStream ms = new MemoryStream();
                byte[] buffer = new byte[1024];
                int readBytes = 0;

                while ((readBytes = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, readBytes);
                }
                ms.Position = 0;
                byte[] databyte = new byte[ms.Length];
                ms.Read(databyte, 0, databyte.Length);
                // The first decoding uses EN, as in Get(url, EN); the header charset is only
                // compared with the page charset.
                string html = EN.GetString(databyte);
                string charset = GetEncoding(html);
                if (charset != null && charset != encoding && charset.Length >= 3)
                {
                    html = Encoding.GetEncoding(charset).GetString(databyte);
                }
                ms.Close();
                responseStream.Close();
                return html;
            }
            catch (WebException ex)
            {
                this.ErrorMsg = ex.Message;
                try
                {
                    response = (System.Net.HttpWebResponse)ex.Response;

                    if (response != null)
                    {
                        ResponseUri = response.ResponseUri;
                        ResponseHeaders = response.Headers;
                        if (response.Headers["Location"] != null)
                        {
                            RedictUrl = response.Headers["Location"].ToString();
                        }
                        StatusCode = response.StatusCode;
                        Stream responseStream = response.GetResponseStream();
                        string encoding = response.ContentType;
                        if (encoding.Contains("charset="))
                        {
                            int index = encoding.IndexOf("charset=");
                            encoding = encoding.Remove(0, index + "charset=".Length).Trim();
                        }
                        else
                        {
                            encoding = response.CharacterSet;
                        }
                        if (encoding.ToLower() == "iso-8859-1")
                            encoding = "GBK";
                        if (encoding == "" || encoding == null)
                        {
                            encoding = _Encoding;
                        }
                        if (response.ContentEncoding != null && response.ContentEncoding == "gzip")
                        {
                            responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                        }
                        // decode byte to string
                        System.IO.MemoryStream ms = new System.IO.MemoryStream();
                        byte[] databuffer = new byte[1024];
                        int readBytes = 0;

                        while ((readBytes = responseStream.Read(databuffer, 0, databuffer.Length)) > 0)
                        {
                            ms.Write(databuffer, 0, readBytes);
                        }
                        ms.Position = 0;
                        byte[] databyte = new byte[ms.Length];
                        ms.Read(databyte, 0, databyte.Length);
                        string html = EN.GetString(databyte);
                        string charset = GetEncoding(html);
                        if (charset != null && charset != encoding)
                        {
                            html = Encoding.GetEncoding(charset).GetString(databyte);
                        }
                        ms.Close();
                        responseStream.Close();
                        // As in Get(url, EN), an error page is returned as the result, with
                        // ErrorMsg already set above.
                        return html;
                    }
                }
                catch
                {
                }
                // Null means there was no response, or its body could not be read or decoded.
                return null;
            }
            catch (Exception ex)
            {

                this.ErrorMsg = ex.Message;
                return null;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                LocalProcy = null;
            }
        }



        /// <summary>
        /// Returns an empty string rather than null on failure. A local request and response shadow
        /// the properties of the same name, so those stay untouched. This overload also unwraps
        /// deflate bodies, and on the success path it compares Content-Encoding case-insensitively.
        /// </summary>
        public async Task<string> GetAsync(string url)
        {
            HttpWebResponse response = null;
            HttpWebRequest request = null;
            try
            {
                // A fresh container per call. Cookies set by a redirect response carry into the
                // following attempts of this call but not into later calls. A CookieCon set on the
                // instance takes precedence, because AddRequest assigns it first and the null
                // check below then skips this one.
                var cookieContainer = new CookieContainer();
                int repeatTime = 0;
                while (repeatTime < 20)
                {
                    repeatTime++;
                    request = (HttpWebRequest)WebRequest.Create(url);
                    if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    request.Method = "GET";
                    AddRequest(request);
                    if (request.CookieContainer == null)
                    {
                        request.CookieContainer = cookieContainer;
                    }
                    if (LocalProcy != null)
                    {
                        request.Proxy = LocalProcy;
                    }
                    if (!userSystemProxy)
                    {
                        request.Proxy = null;
                    }
                    try
                    {
                        response = (HttpWebResponse)await request.GetResponseAsync();
                        break;
                    }
                    catch (WebException ex)
                    {
                        if (this.AllowHttpsRedictToHttp && ex.Response != null && ex.Response.Headers["Location"] != null)
                        {
                            url = ex.Response.Headers["Location"].ToString();
                            ex.Response.Close();
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                StatusCode = response.StatusCode;
                ResponseUri = response.ResponseUri;
                ResponseHeaders = response.Headers;
                Stream responseStream = response.GetResponseStream();
                string encoding = response.ContentType;
                // Lower-casing first lets "Charset=" in any letter case be found, and it also
                // makes the extracted name lower-case.
                if (null != encoding) encoding = encoding.ToLower();
                if (encoding.Contains("charset="))
                {
                    int index = encoding.IndexOf("charset=");
                    encoding = encoding.Remove(0, index + "charset=".Length).Trim().Split(new char[] { ',' })[0];
                }
                else
                {
                    encoding = response.CharacterSet;
                }
                // Written as lower-case gbk here, while the other methods use GBK;
                // Encoding.GetEncoding treats names case-insensitively.
                if (encoding.ToLower() == "iso-8859-1")
                    encoding = "gbk";
                // IsNullOrWhiteSpace also sends a blank charset to _Encoding, which the other
                // methods' == "" check would pass through.
                if (string.IsNullOrWhiteSpace(encoding))
                {
                    encoding = _Encoding;
                }
                // Normalized to lower case, with null mapped to "", so the two comparisons below
                // need no null checks and match GZIP or Deflate in any case.
                var ContentEncoding = response.ContentEncoding;
                if (null != ContentEncoding)
                {
                    ContentEncoding = ContentEncoding.ToLower();
                }
                else
                {
                    ContentEncoding = "";
                }
                if (ContentEncoding == "gzip")
                {
                    responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                }
                else if (ContentEncoding == "deflate")
                {
                    responseStream = new DeflateStream(responseStream, CompressionMode.Decompress);
                }

                // decode byte to string
                MemoryStream ms = new MemoryStream();
                byte[] buffer = new byte[1024];
                int readBytes = 0;

                while ((readBytes = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, readBytes);
                }
                ms.Position = 0;
                byte[] databyte = new byte[ms.Length];
                ms.Read(databyte, 0, databyte.Length);
                string html = Encoding.GetEncoding(encoding).GetString(databyte);
                string charset = GetEncoding(html);
                // The header charset is lower-case here and GetEncoding's result is upper-case, so
                // a page that agrees with its header (utf-8 and UTF-8) still gets a second
                // decoding with the same encoding and the same text.
                if (charset != null && charset != encoding)
                {
                    html = System.Text.Encoding.GetEncoding(charset).GetString(databyte);
                }
                ms.Close();
                responseStream.Close();
                return html;
            }
            catch (WebException ex)
            {
                try
                {
                    response = (HttpWebResponse)ex.Response;
                    if (response != null)
                    {
                        ResponseUri = response.ResponseUri;
                        ResponseHeaders = response.Headers;
                        if (response.Headers["Location"] != null)
                        {
                            RedictUrl = response.Headers["Location"].ToString();
                        }
                        StatusCode = response.StatusCode;
                        Stream responseStream = response.GetResponseStream();
                        // The ?? chain starts from Content-Type and falls to CharacterSet, then to
                        // "utf-8", only when the earlier values are null.
                        string encoding = response.ContentType ?? response.CharacterSet ?? "utf-8";
                        if (null != encoding) encoding = encoding.ToLower();
                        if (encoding.Contains("charset="))
                        {
                            int index = encoding.IndexOf("charset=");
                            encoding = encoding.Remove(0, index + "charset=".Length).Trim();
                        }
                        else
                        {
                            encoding = response.CharacterSet;
                        }
                        if (null != encoding && encoding.ToLower() == "iso-8859-1")
                            encoding = "GBK";
                        if (string.IsNullOrWhiteSpace(encoding))
                        {
                            encoding = _Encoding;
                        }
                        // On this error path the Content-Encoding comparison is case-sensitive,
                        // unlike on the success path above.
                        if (response.ContentEncoding != null && response.ContentEncoding == "gzip")
                        {
                            responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                        }
                        else if (response.ContentEncoding != null && response.ContentEncoding == "deflate")
                        {
                            responseStream = new System.IO.Compression.DeflateStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                        }

                        // decode byte to string
                        System.IO.MemoryStream ms = new System.IO.MemoryStream();
                        byte[] databuffer = new byte[1024];
                        int readBytes = 0;

                        while ((readBytes = responseStream.Read(databuffer, 0, databuffer.Length)) > 0)
                        {
                            ms.Write(databuffer, 0, readBytes);
                        }
                        ms.Position = 0;
                        byte[] databyte = new byte[ms.Length];
                        ms.Read(databyte, 0, databyte.Length);
                        string html = System.Text.Encoding.GetEncoding(encoding).GetString(databyte);
                        string charset = GetEncoding(html);
                        if (charset != null && charset != encoding)
                        {
                            html = System.Text.Encoding.GetEncoding(charset).GetString(databyte);
                        }
                        ms.Close();
                        responseStream.Close();
                        this.ErrorHtmlResponse = html;
                    }
                }
                catch
                {
                }
                this.ErrorMsg = ex.Message;
                // Callers of this overload test for an empty string, not null, and read
                // ErrorHtmlResponse for the page behind an HTTP error status.
                return "";
            }
            catch (Exception ex)
            {

                this.ErrorMsg = ex.Message;
                return "";
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                LocalProcy = null;
            }
        }

        /// <summary>
        /// Decodes the page like GetAsync(url) but keeps the response: it is stored in the response
        /// property and is not closed. Its stream is left open, and LocalProcy is not reset, since
        /// the method has no finally block. It uses the request property, gets cookies only from
        /// CookieCon via AddRequest, and has no userSystemProxy check.
        /// </summary>
        public async Task<string> GetAsyncKeep(string url)
        {
            try
            {
                int repeatTime = 0;
                while (repeatTime < 20)
                {
                    repeatTime++;
                    request = (HttpWebRequest)WebRequest.Create(url);
                    if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    request.Method = "GET";
                    AddRequest(request);
                    if (LocalProcy != null)
                    {
                        request.Proxy = LocalProcy;
                    }
                    try
                    {
                        // Assigns the response property, not a local, so a caller can still reach
                        // this response and its headers after the task completes.
                        response = (HttpWebResponse)await request.GetResponseAsync();
                        break;
                    }
                    catch (WebException ex)
                    {
                        if (this.AllowHttpsRedictToHttp && ex.Response != null && ex.Response.Headers["Location"] != null)
                        {
                            url = ex.Response.Headers["Location"].ToString();
                            ex.Response.Close();
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                StatusCode = response.StatusCode;
                ResponseUri = response.ResponseUri;
                ResponseHeaders = response.Headers;
                Stream responseStream = response.GetResponseStream();
                string encoding = response.ContentType; if (null != encoding) encoding = encoding.ToLower();

                if (encoding.Contains("charset="))
                {
                    int index = encoding.IndexOf("charset=");
                    encoding = encoding.Remove(0, index + "charset=".Length).Trim().Split(new char[] { ',' })[0];
                }
                else
                {
                    encoding = response.CharacterSet;
                }
                if (encoding.ToLower() == "iso-8859-1")
                    encoding = "gbk";
                if (string.IsNullOrWhiteSpace(encoding))
                {
                    encoding = _Encoding;
                }
                var ContentEncoding = response.ContentEncoding;
                if (null != ContentEncoding)
                {
                    ContentEncoding = ContentEncoding.ToLower();
                }
                else
                {
                    ContentEncoding = "";
                }
                if (ContentEncoding == "gzip")
                {
                    responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                }
                else if (ContentEncoding == "deflate")
                {
                    responseStream = new System.IO.Compression.DeflateStream(responseStream, System.IO.Compression.CompressionMode.Decompress);
                }

                // decode byte to string
                MemoryStream ms = new MemoryStream();
                byte[] buffer = new byte[1024];
                int readBytes = 0;

                while ((readBytes = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, readBytes);
                }
                ms.Position = 0;
                byte[] databyte = new byte[ms.Length];
                ms.Read(databyte, 0, databyte.Length);
                string html = Encoding.GetEncoding(encoding).GetString(databyte);
                string charset = GetEncoding(html);
                if (charset != null && charset != encoding)
                {
                    html = Encoding.GetEncoding(charset).GetString(databyte);
                }
                // Only the memory buffer is closed; the response stream stays open along with the
                // response.
                ms.Close();
                return html;
            }
            catch (WebException ex)
            {
                try
                {
                    // The error response also goes into the response property, so it too stays
                    // reachable after the call.
                    response = (HttpWebResponse)ex.Response;
                    if (response != null)
                    {
                        ResponseUri = response.ResponseUri;
                        ResponseHeaders = response.Headers;
                        if (response.Headers["Location"] != null)
                        {
                            RedictUrl = response.Headers["Location"].ToString();
                        }
                        StatusCode = response.StatusCode;
                        Stream responseStream = response.GetResponseStream();
                        string encoding = response.ContentType; if (null != encoding) encoding = encoding.ToLower();
                        if (encoding.Contains("charset="))
                        {
                            int index = encoding.IndexOf("charset=");
                            encoding = encoding.Remove(0, index + "charset=".Length).Trim();
                        }
                        else
                        {
                            encoding = response.CharacterSet;
                        }
                        if (encoding.ToLower() == "iso-8859-1")
                            encoding = "GBK";
                        if (string.IsNullOrWhiteSpace(encoding))
                        {
                            encoding = _Encoding;
                        }
                        if (response.ContentEncoding != null && response.ContentEncoding == "gzip")
                        {
                            responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                        }
                        else if (response.ContentEncoding != null && response.ContentEncoding == "deflate")
                        {
                            responseStream = new System.IO.Compression.DeflateStream(responseStream, System.IO.Compression.CompressionMode.Decompress);

                        }

                        // decode byte to string
                        System.IO.MemoryStream ms = new System.IO.MemoryStream();
                        byte[] databuffer = new byte[1024];
                        int readBytes = 0;

                        while ((readBytes = responseStream.Read(databuffer, 0, databuffer.Length)) > 0)
                        {
                            ms.Write(databuffer, 0, readBytes);
                        }
                        ms.Position = 0;
                        byte[] databyte = new byte[ms.Length];
                        ms.Read(databyte, 0, databyte.Length);
                        string html = Encoding.GetEncoding(encoding).GetString(databyte);
                        string charset = GetEncoding(html);
                        if (charset != null && charset != encoding)
                        {
                            html = Encoding.GetEncoding(charset).GetString(databyte);
                        }
                        ms.Close();
                        this.ErrorHtmlResponse = html;
                    }
                }
                catch
                {
                }
                this.ErrorMsg = ex.Message;
                // An empty string on failure, with the error page, if it could be read, in
                // ErrorHtmlResponse.
                return "";
            }
            catch (Exception ex)
            {

                this.ErrorMsg = ex.Message;
                return "";
            }

        }

        /// <summary>
        /// Downloads a body as raw bytes in a single attempt. There is no redirect retry loop, no
        /// charset handling and no gzip unwrapping beyond what AutomaticDecompression does. An HTTP
        /// error with a body returns that body's bytes without setting ErrorMsg, so callers must
        /// check StatusCode.
        /// </summary>
        public async Task<byte[]> GetFileAsync(string url)
        {
            HttpWebResponse response = null;
            HttpWebRequest request = null;
            try
            {
                // response.ResponseUri get actual url,not param url
                try
                {
                    request = (HttpWebRequest)WebRequest.Create(url);
                    if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    request.Method = "GET";
                    AddRequest(request);
                    if (LocalProcy != null)
                    {
                        request.Proxy = LocalProcy;
                    }
                    response = (HttpWebResponse)await request.GetResponseAsync();
                    StatusCode = response.StatusCode;
                    ResponseUri = response.ResponseUri;
                    ResponseHeaders = response.Headers;
                    Stream responseStream = response.GetResponseStream();

                    // decode byte to string
                    MemoryStream ms = new MemoryStream();
                    // 8192-byte chunks read asynchronously. A 20000-byte file takes reads of 8192,
                    // 8192 and 3616 bytes, and the next read returns 0.
                    byte[] buffer = new byte[8192];
                    int readBytes = 0;

                    while ((readBytes = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, readBytes);
                    }
                    ms.Position = 0;
                    byte[] databyte = new byte[ms.Length];
                    ms.Read(databyte, 0, databyte.Length);
                    ms.Close();
                    responseStream.Close();
                    return databyte;
                }
                catch (System.Net.WebException webex)
                {
                    try
                    {
                        // The error response's bytes are read the same way and returned as if the
                        // download had succeeded.
                        response = (System.Net.HttpWebResponse)webex.Response;
                        if (response != null)
                        {
                            ResponseUri = response.ResponseUri;
                            ResponseHeaders = response.Headers;
                            StatusCode = response.StatusCode;

                            Stream responseStream = response.GetResponseStream();


                            // decode byte to string
                            System.IO.MemoryStream ms = new System.IO.MemoryStream();
                            byte[] databuffer = new byte[8192];
                            int readBytes = 0;

                            while ((readBytes = await responseStream.ReadAsync(databuffer, 0, databuffer.Length)) > 0)
                            {
                                ms.Write(databuffer, 0, readBytes);
                            }
                            ms.Position = 0;
                            byte[] databyte = new byte[ms.Length];
                            ms.Read(databyte, 0, databyte.Length);
                            ms.Close();
                            responseStream.Close();
                            return databyte;
                        }
                    }
                    catch
                    {
                    }
                    this.ErrorMsg = webex.Message;
                    // Null only when there is no error response or reading it fails.
                    return null;
                }
                catch (Exception ex)
                {

                    this.ErrorMsg = ex.Message;
                    return null;
                }
            }
            finally
            {
                // The outer try-finally closes whichever response the inner blocks left in the
                // local, both on success and on error.
                if (null != response)
                {
                    response.Close();
                }

                // Resets LocalProcy, as the GET methods do, so the proxy is not reused by the next
                // call.
                LocalProcy = null;
            }
        }


        /// <summary>
        /// Reads a compressed response body as text in the given encoding. "deflate" and "gzip"
        /// select the decompressor. Any other type returns the literal "notype" without touching
        /// the stream, and any exception returns an empty string, so callers cannot tell a failure
        /// from an empty body.
        /// </summary>
        public string DecodeResponse(string type, HttpWebResponse res, System.Text.Encoding en)
        {
            try
            {
                if (type == "deflate")
                {
                    // Wraps the response's own stream, so this consumes the body; the caller must
                    // not have read from it already.
                    System.IO.Compression.DeflateStream gzip = new System.IO.Compression.DeflateStream(res.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress);
                    System.IO.StreamReader reader = new System.IO.StreamReader(gzip, en);
                    string content = reader.ReadToEnd();
                    // Closing the decompressor also closes the response stream it wraps.
                    gzip.Close();
                    reader.Close();
                    return content;
                }
                if (type == "gzip")
                {
                    System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(res.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress);
                    System.IO.StreamReader reader = new System.IO.StreamReader(gzip, en);
                    string content = reader.ReadToEnd();
                    gzip.Close();
                    reader.Close();
                    return content;
                }
                return "notype";
            }
            catch (System.Exception)
            {
                return "";
            }

        }

        /// <summary>
        /// Asynchronous counterpart of DecodeResponse with the same "notype" and empty-string
        /// results. The using blocks dispose the reader and the decompressor even if ReadToEndAsync
        /// throws; on success the explicit Close calls run first and the later disposal does
        /// nothing further.
        /// </summary>
        public async Task<string> DecodeResponseAsync(string type, HttpWebResponse res, System.Text.Encoding en)
        {
            try
            {
                if (type == "deflate")
                {
                    using (System.IO.Compression.DeflateStream responseStream = new System.IO.Compression.DeflateStream(res.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress))
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(responseStream, en))
                    {
                        string content = await streamReader.ReadToEndAsync();
                        responseStream.Close();
                        streamReader.Close();
                        return content;
                    }
                }
                if (type == "gzip")
                {
                    using (System.IO.Compression.GZipStream responseStream = new System.IO.Compression.GZipStream(res.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress))
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(responseStream, en))
                    {
                        string content = await streamReader.ReadToEndAsync();
                        responseStream.Close();
                        streamReader.Close();
                        return content;
                    }
                }
                return "notype";
            }
            catch (System.Exception)
            {
                return "";
            }

        }

        /// <summary>
        /// Sends param[1] as the body to the URL in param[0]. An optional param[2] must be a
        /// CookieContainer and replaces CookieCon for this request; further items are ignored. The
        /// body is encoded with _Encoding, or UTF-8 when it is empty. There is no redirect loop and
        /// no userSystemProxy check, and an HTTP error status ends in the catch with null and no
        /// error body kept.
        /// </summary>
        public string Post(params object[] param)
        {
            HttpWebResponse webresponse = null;
            try
            {
                // With fewer than two items this throws IndexOutOfRangeException, which the catch
                // below turns into null. Both items are converted with ToString, so any object
                // type is accepted.
                string postData = param[1].ToString();
                HttpWebRequest request = (HttpWebRequest)WebRequest.CreateDefault(new Uri(param[0].ToString()));

                request.Method = "POST";

                // Provisional length in characters, replaced further down by the encoded byte
                // count once the body is encoded.
                request.ContentLength = postData.Length;
                if (param[0].ToString().StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                }
                AddRequest(request);
                if (param.Length > 2)
                {
                    // An item that is not a CookieContainer makes this cast throw, and the call
                    // returns null. Assigned after AddRequest, so it replaces CookieCon.
                    request.CookieContainer = (CookieContainer)param[2];
                }
                if (this.SetProxy != null)
                {
                    this.SetProxy(request, null);
                }
                // An unknown _Encoding name throws here, before anything is sent.
                byte[] byteArray = !string.IsNullOrEmpty(_Encoding) ?
                    Encoding.GetEncoding(_Encoding).GetBytes(postData) :
                    Encoding.UTF8.GetBytes(postData);

                // The byte count can differ from the character count for multi-byte text: name=张三
                // is 7 characters but 11 bytes in UTF-8 (5 + 2 × 3).
                request.ContentLength = byteArray.Length;
                // Writing the body sends the request. GetResponse below then waits for the reply,
                // and an HTTP error status throws a WebException that ends in the catch.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(byteArray, 0, byteArray.Length);
                    stream.Flush();
                    stream.Close();
                }
                webresponse = (HttpWebResponse)request.GetResponse(); //HttpWebResponse
                ResponseUri = webresponse.ResponseUri;
                ResponseHeaders = webresponse.Headers;
                StatusCode = webresponse.StatusCode;
                Stream myResponseStream = webresponse.GetResponseStream();
                string encoding = webresponse.ContentType;
                if (encoding.Contains("charset="))
                {
                    int index = encoding.IndexOf("charset=");
                    encoding = encoding.Remove(0, index + "charset=".Length).Trim().Split(new char[] { ',' })[0];
                }
                else
                {
                    encoding = webresponse.CharacterSet;
                }
                if (encoding.ToLower() == "iso-8859-1")
                    encoding = "GBK";
                if (encoding == "" || encoding == null)
                {
                    encoding = _Encoding;
                }
                if (webresponse.ContentEncoding != null && webresponse.ContentEncoding == "gzip")
                {
                    myResponseStream = new System.IO.Compression.GZipStream(myResponseStream, System.IO.Compression.CompressionMode.Decompress);

                }
                MemoryStream ms = new MemoryStream();
                byte[] by = new byte[1024];
                int size;

                while ((size = myResponseStream.Read(by, 0, by.Length)) > 0)
                {
                    ms.Write(by, 0, size);
                }
                ms.Position = 0;
                byte[] databyte = new byte[ms.Length];
                ms.Read(databyte, 0, databyte.Length);
                // The header charset is lower-cased before lookup. A spelling containing utf8
                // becomes UTF-8, while utf-8 passes through unchanged.
                encoding = encoding.ToLower();
                if (encoding.Contains("utf8"))
                {
                    encoding = "UTF-8";
                }
                string html = Encoding.GetEncoding(encoding).GetString(databyte);
                var charset = GetEncoding(html);
                // Because charset is upper-case and encoding lower-case, a matching page charset
                // still triggers a second decoding with the same encoding.
                if (charset != null && charset != encoding)
                {
                    html = System.Text.Encoding.GetEncoding(charset).GetString(databyte);
                }
                ms.Close();
                myResponseStream.Close();
                return html;
            }
            catch (Exception ex)
            {
                this.ErrorMsg = ex.Message;
                // Unlike the GET methods, an HTTP error status is not read here, so StatusCode and
                // ResponseHeaders keep the values of an earlier call.
                return null;
            }
            finally
            {
                if (webresponse != null)
                {
                    webresponse.Close();
                }

            }

        }

        /// <summary>
        /// Asynchronous POST with the same param[0] to param[2] layout as Post. An optional
        /// param[3] is an encoding name for the body; an unknown name is ignored and
        /// Encoding.Default is used, as it is when param[3] is absent. _Encoding does not affect
        /// the body here, and a false userSystemProxy removes the proxy.
        /// </summary>
        public async Task<string> PostAsync(params object[] param)
        {
            HttpWebResponse response = null;
            try
            {
                string postData = param[1].ToString();
                var request = (HttpWebRequest)WebRequest.CreateDefault(new Uri(param[0].ToString()));
                request.Method = "POST";
                request.ContentLength = postData.Length;
                if (param[0].ToString().StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                }
                AddRequest(request);
                if (param.Length > 2)
                {
                    request.CookieContainer = (CookieContainer)param[2];
                }
                if (this.SetProxy != null)
                {
                    this.SetProxy(request, null);
                }
                //add cancel proxy
                if (!userSystemProxy)
                {
                    // Applied after both SetProxy calls, so a false userSystemProxy wins over any
                    // proxy the handler set.
                    request.Proxy = null;
                }
                var postEncoding = Encoding.Default;
                if (param.Length > 3)
                {
                    try
                    {
                        // A name Encoding.GetEncoding does not recognize throws; the empty catch
                        // keeps Encoding.Default.
                        postEncoding = Encoding.GetEncoding(param[3].ToString());
                    }
                    catch { }
                }
                postEncoding = postEncoding ?? Encoding.Default;

                byte[] bytes = postEncoding.GetBytes(postData);
                // Replaces the provisional character count set earlier with the encoded byte
                // length.
                request.ContentLength = bytes.Length;
                using (Stream stream = await request.GetRequestStreamAsync())
                {
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                    await stream.FlushAsync();
                    stream.Close();
                }

                response = (HttpWebResponse)await request.GetResponseAsync();
                ResponseUri = response.ResponseUri;
                ResponseHeaders = response.Headers;
                StatusCode = response.StatusCode;

                Stream myResponseStream = response.GetResponseStream();
                string encoding = response.ContentType;
                if (encoding.Contains("charset="))
                {
                    int index = encoding.IndexOf("charset=");
                    encoding = encoding.Remove(0, index + "charset=".Length).Trim().Split(new char[] { ',' })[0];
                }
                else
                {
                    encoding = response.CharacterSet;
                }
                if (encoding.ToLower() == "iso-8859-1")
                    encoding = "GBK";
                if (encoding == "" || encoding == null)
                {
                    encoding = _Encoding;
                }

                if (response.ContentEncoding != null && response.ContentEncoding == "gzip")
                {
                    myResponseStream = new System.IO.Compression.GZipStream(myResponseStream, System.IO.Compression.CompressionMode.Decompress);

                }

                MemoryStream ms = new MemoryStream();
                byte[] buffer = new byte[1024];
                int readBytes = 0;

                // Both the network reads and the memory writes are awaited here, unlike the
                // synchronous copies in the GET methods.
                while ((readBytes = await myResponseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await ms.WriteAsync(buffer, 0, readBytes);
                }
                ms.Position = 0;
                byte[] databyte = new byte[ms.Length];
                await ms.ReadAsync(databyte, 0, databyte.Length);
                encoding = encoding.ToLower();
                // Same utf8 to UTF-8 mapping as in Post, applied after lower-casing.
                if (encoding.Contains("utf8"))
                {
                    encoding = "UTF-8";
                }
                string html = Encoding.GetEncoding(encoding).GetString(databyte);
                var charset = GetEncoding(html);
                if (charset != null && charset != encoding)
                {
                    html = System.Text.Encoding.GetEncoding(charset).GetString(databyte);
                }

                ms.Close();
                myResponseStream.Close();
                return html;
            }
            catch (Exception ex)
            {
                this.ErrorMsg = ex.Message;
                return null;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }

            }

        }

        /// <summary>
        /// Synchronous POST whose param[3] must be an Encoding object used for the body. It is read
        /// before the param.Length check, so the call needs all four items. With fewer, the index
        /// fails and the method returns null with the message in ErrorMsg.
        /// </summary>
        public string PostEncoding(params object[] param)
        {
            HttpWebResponse webresponse = null;
            try
            {
                string postData = param[1].ToString();
                HttpWebRequest request = (HttpWebRequest)WebRequest.CreateDefault(new Uri(param[0].ToString()));
                request.Method = "POST";
                request.ContentLength = postData.Length;
                if (param[0].ToString().StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                }
                AddRequest(request);
                // A non-Encoding item in param[3] makes this cast throw, which ends the call with
                // null before anything is sent.
                Encoding postEncoding = (Encoding)param[3];
                if (param.Length > 2)
                {
                    request.CookieContainer = (CookieContainer)param[2];
                }
                if (this.SetProxy != null)
                {
                    this.SetProxy(request, null);
                }
                byte[] byteArray = postEncoding.GetBytes(postData);
                request.ContentLength = byteArray.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(byteArray, 0, byteArray.Length);
                    stream.Flush();
                    stream.Close();
                }
                webresponse = (HttpWebResponse)request.GetResponse(); //HttpWebResponse
                ResponseUri = webresponse.ResponseUri;
                ResponseHeaders = webresponse.Headers;
                StatusCode = webresponse.StatusCode;
                Stream myResponseStream = webresponse.GetResponseStream();
                string encoding = webresponse.ContentType;
                if (encoding.Contains("charset="))
                {
                    int index = encoding.IndexOf("charset=");
                    encoding = encoding.Remove(0, index + "charset=".Length).Trim().Split(new char[] { ',' })[0];
                }
                else
                {
                    encoding = webresponse.CharacterSet;
                }
                if (encoding.ToLower() == "iso-8859-1")
                    encoding = "GBK";
                if (encoding == "" || encoding == null)
                {
                    encoding = _Encoding;
                } 
                if (webresponse.ContentEncoding != null && webresponse.ContentEncoding == "gzip")
                {
                    myResponseStream = new System.IO.Compression.GZipStream(myResponseStream, System.IO.Compression.CompressionMode.Decompress);

                }
                MemoryStream ms = new MemoryStream();
                byte[] by = new byte[1024];
                int size;

                while ((size = myResponseStream.Read(by, 0, by.Length)) > 0)
                {
                    ms.Write(by, 0, size);
                }
                ms.Position = 0;
                byte[] databyte = new byte[ms.Length];
                ms.Read(databyte, 0, databyte.Length);
                // Decodes with the header charset, falling back to _Encoding. Unlike Post, there
                // is no utf8 mapping, so the raw header spelling is passed to
                // Encoding.GetEncoding.
                string html = Encoding.GetEncoding(encoding).GetString(databyte);
                string charset = GetEncoding(html);
                if (charset != null && charset != encoding)
                {
                    html = Encoding.GetEncoding(charset).GetString(databyte);
                }
                ms.Close();
                myResponseStream.Close();
                return html;
            }
            catch (Exception ex)
            {
                this.ErrorMsg = ex.Message;
                return null;
            }
            finally
            {
                if (webresponse != null)
                {
                    webresponse.Close();
                }

            }

        }


        /// <summary>
        /// Asynchronous counterpart of PostEncoding. It has the same four-item requirement and
        /// Encoding object in param[3], and the same null result with ErrorMsg on any failure,
        /// including an HTTP error status.
        /// </summary>
        public async Task<string> PostEncodingAsync(params object[] param)
        {
            HttpWebResponse response = null;
            try
            {
                string postData = param[1].ToString();
                HttpWebRequest request = (HttpWebRequest)WebRequest.CreateDefault(new Uri(param[0].ToString()));
                request.Method = "POST";
                request.ContentLength = postData.Length;
                if (param[0].ToString().StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                }
                AddRequest(request);
                // param[3] is read before the length check, so a call with only three items fails
                // here.
                Encoding postEncoding = (Encoding)param[3];
                if (param.Length > 2)
                {
                    request.CookieContainer = (CookieContainer)param[2];
                }
                if (this.SetProxy != null)
                {
                    this.SetProxy(request, null);
                }
                // The caller's encoding controls the body bytes; the response is decoded
                // independently from its own charset.
                byte[] bytes = postEncoding.GetBytes(postData);

                request.ContentLength = bytes.Length;
                using (Stream stream = await request.GetRequestStreamAsync())
                {
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                    await stream.FlushAsync();
                    stream.Close();
                }

                response = (HttpWebResponse)await request.GetResponseAsync();

                ResponseUri = response.ResponseUri;
                ResponseHeaders = response.Headers;
                StatusCode = response.StatusCode;

                Stream myResponseStream = response.GetResponseStream();
                string encoding = response.ContentType;
                if (encoding.Contains("charset="))
                {
                    int index = encoding.IndexOf("charset=");
                    encoding = encoding.Remove(0, index + "charset=".Length).Trim().Split(new char[] { ',' })[0];
                }
                else
                {
                    encoding = response.CharacterSet;
                }
                if (encoding.ToLower() == "iso-8859-1")
                    encoding = "GBK";
                if (encoding == "" || encoding == null)
                {
                    encoding = _Encoding;
                }

                if (response.ContentEncoding != null && response.ContentEncoding == "gzip")
                {
                    myResponseStream = new System.IO.Compression.GZipStream(myResponseStream, System.IO.Compression.CompressionMode.Decompress);
                }

                MemoryStream ms = new MemoryStream();
                byte[] buffer = new byte[1024];
                int readBytes = 0;

                while ((readBytes = await myResponseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await ms.WriteAsync(buffer, 0, readBytes);
                }
                ms.Position = 0;
                byte[] databyte = new byte[ms.Length];
                await ms.ReadAsync(databyte, 0, databyte.Length);
                string html = Encoding.GetEncoding(encoding).GetString(databyte);
                var charset = GetEncoding(html);
                if (charset != null && charset != encoding)
                {
                    html = System.Text.Encoding.GetEncoding(charset).GetString(databyte);
                }

                ms.Close();
                myResponseStream.Close();
                return html;
            }
            catch (Exception ex)
            {
                this.ErrorMsg = ex.Message;
                return null;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }

            }

        }

        /// <summary>
        /// Sends HEAD requests and returns the response headers, with StatusCode and ResponseUri
        /// recorded as well. An error response's headers are returned too, so a 404 still yields a
        /// collection. Null comes back only when no response arrived, with the message in ErrorMsg.
        /// </summary>
        public WebHeaderCollection GetResponseHeader(string url, bool AutoRedict = true)
        {
            HttpWebResponse webresponse = null;
            try
            {
                int repeatTime = 0;
                while (repeatTime < 20)
                {

                    repeatTime++;
                    request = (HttpWebRequest)WebRequest.Create(url);
                    // With AutoRedict false, a 3xx is returned as the response itself, with its
                    // Location header, and the loop does not follow it.
                    request.AllowAutoRedirect = AutoRedict;
                    if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    // HEAD asks for headers only, so no body is read or decoded.
                    request.Method = "HEAD";
                    // Takes effect only when TimeOut is 0, because AddRequest runs next and
                    // overwrites Timeout with TimeOut, which is 10000 by default.
                    request.Timeout = 20000;
                    AddRequest(request);
                    try
                    {
                        webresponse = (HttpWebResponse)request.GetResponse();
                        break;
                    }
                    catch (WebException ex)
                    {
                        if (this.AllowHttpsRedictToHttp && ex.Response != null && ex.Response.Headers["Location"] != null)
                        {
                            url = ex.Response.Headers["Location"].ToString();
                            ex.Response.Close();
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }

                }
                ResponseHeaders = webresponse.Headers;
                ResponseUri = webresponse.ResponseUri;
                StatusCode = webresponse.StatusCode;
                // The same collection is also stored in ResponseHeaders before the finally block
                // closes the response.
                return webresponse.Headers;

            }
            catch (WebException ex)
            {
                // This catch also receives non-redirect errors rethrown from the loop, and uses
                // their response when one exists.
                webresponse = (HttpWebResponse)ex.Response;

                if (webresponse != null)
                {
                    ResponseHeaders = webresponse.Headers;
                    ResponseUri = webresponse.ResponseUri;
                    StatusCode = webresponse.StatusCode;
                    return ResponseHeaders;
                }
                this.ErrorMsg = ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                this.ErrorMsg = ex.Message;
                return null;
            }
            finally
            {
                if (webresponse != null)
                {
                    webresponse.Close();
                }
            }
        }

        /// <summary>
        /// Asynchronous counterpart of GetResponseHeader with the same HEAD request, the same
        /// timeout rule, which applies only when TimeOut is 0, and the same handling of error
        /// responses.
        /// </summary>
        public async Task<WebHeaderCollection> GetResponseHeaderAsync(string url, bool AutoRedict = true)
        {
            HttpWebResponse response = null;
            try
            {
                int repeatTime = 0;
                while (repeatTime < 20)
                {

                    repeatTime++;
                    request = (HttpWebRequest)WebRequest.Create(url);
                    request.AllowAutoRedirect = AutoRedict;
                    if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    request.Method = "HEAD";
                    request.Timeout = 20000;
                    AddRequest(request);
                    try
                    {
                        response = (HttpWebResponse)await request.GetResponseAsync();
                        break;
                    }
                    catch (WebException ex)
                    {
                        if (this.AllowHttpsRedictToHttp && ex.Response != null && ex.Response.Headers["Location"] != null)
                        {
                            url = ex.Response.Headers["Location"].ToString();
                            ex.Response.Close();
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }

                }
                ResponseHeaders = response.Headers;
                ResponseUri = response.ResponseUri;
                StatusCode = response.StatusCode;
                return response.Headers;

            }
            catch (WebException ex)
            {
                response = (HttpWebResponse)ex.Response;

                if (response != null)
                {
                    ResponseHeaders = response.Headers;
                    ResponseUri = response.ResponseUri;
                    StatusCode = response.StatusCode;
                    return ResponseHeaders;
                }
                this.ErrorMsg = ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                this.ErrorMsg = ex.Message;
                return null;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Returns the URL the final response came from after the framework's automatic redirects,
        /// using HEAD so no body is transferred. The fixed 3000 ms timeout applies only when
        /// TimeOut is 0. On an error response it returns that response's URI instead of null.
        /// </summary>
        public string GetResponseUri(string url)
        {
            HttpWebResponse response = null;
            try
            {
                int repeatTime = 0;
                while (repeatTime < 20)
                {
                    repeatTime++;
                    request = (HttpWebRequest)WebRequest.Create(url);
                    if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    request.Method = "HEAD";
                    // Overwritten by AddRequest unless TimeOut is 0, so with the defaults the
                    // request uses 10000 ms.
                    request.Timeout = 3000;
                    AddRequest(request);
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();

                        break;
                    }
                    catch (WebException ex)
                    {
                        if (this.AllowHttpsRedictToHttp && ex.Response != null && ex.Response.Headers["Location"] != null)
                        {
                            url = ex.Response.Headers["Location"].ToString();
                            ex.Response.Close();
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }

                }
                ResponseHeaders = response.Headers;
                StatusCode = response.StatusCode;
                // On this path the URL is only returned; ResponseUri keeps its previous value,
                // while ResponseHeaders and StatusCode are updated.
                return response.ResponseUri.ToString();
            }
            catch (WebException ex)
            {
                response = (System.Net.HttpWebResponse)ex.Response;

                if (response != null)
                {
                    ResponseHeaders = response.Headers;
                    ResponseUri = response.ResponseUri;
                    StatusCode = response.StatusCode;
                    // Records ResponseUri for the error response and returns it, so a redirect
                    // that failed still yields the URL that answered.
                    return ResponseUri.ToString();
                }
                this.ErrorMsg = ex.Message;
                return null;
            }
            catch (Exception ex)
            {

                this.ErrorMsg = ex.Message;
                return null;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }

            }

        }


        /// <summary>
        /// Asynchronous counterpart of GetResponseUri. Its error path also records RedictUrl from a
        /// Location header.
        /// </summary>
        public async Task<string> GetResponseUriAsync(string url)
        {
            HttpWebResponse response = null;
            try
            {
                int repeatTime = 0;
                while (repeatTime < 20)
                {
                    repeatTime++;
                    request = (HttpWebRequest)WebRequest.Create(url);
                    if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    }
                    request.Method = "HEAD";
                    request.Timeout = 3000;
                    AddRequest(request);
                    try
                    {
                        response = (HttpWebResponse)await request.GetResponseAsync();
                        break;
                    }
                    catch (WebException ex)
                    {
                        if (this.AllowHttpsRedictToHttp && ex.Response != null && ex.Response.Headers["Location"] != null)
                        {
                            url = ex.Response.Headers["Location"].ToString();
                            ex.Response.Close();
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }

                }
                ResponseHeaders = response.Headers;
                StatusCode = response.StatusCode;
                return response.ResponseUri.ToString();
            }
            catch (WebException ex)
            {
                response = (HttpWebResponse)ex.Response;

                if (response != null)
                {
                    ResponseHeaders = response.Headers;
                    ResponseUri = response.ResponseUri;
                    if (response.Headers["Location"] != null)
                    {
                        // Lets a caller see where a failed response pointed, even though the
                        // method returns the URI of the response itself.
                        RedictUrl = response.Headers["Location"].ToString();
                    }
                    StatusCode = response.StatusCode;
                    return ResponseUri.ToString();
                }
                this.ErrorMsg = ex.Message;
                return null;
            }
            catch (Exception ex)
            {

                this.ErrorMsg = ex.Message;
                return null;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }

            }

        }


        /// <summary>
        /// Installed as the process-wide ServicePointManager callback whenever a request URL starts
        /// with https. A certificate passes only when no SslPolicyErrors were reported, so a name
        /// mismatch, an untrusted chain or a missing certificate fails the request with a
        /// WebException.
        /// </summary>
        public static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Set on the first Dispose call so later calls do nothing.
        /// </summary>
        private bool disposedValue = false;        // To detect redundant calls
        /// <summary>
        /// Only sets the flag. No response, stream or handler is released here, and the disposing
        /// argument is not consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// Calls the virtual overload with disposing true, so an override in a subclass runs its
        /// own cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
