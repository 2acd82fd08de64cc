/*
 * Fetches a URL and returns its body as text, using the cookie, proxy and request setup from
 * HttpState. Each public method gets a request from HttpState and passes it to GetHtmlDocument.
 * GetHtmlDocument applies either the caller's headers or a default browser-like set, then adds
 * authorization. It reads the response through HttpState.GetResponse, a decompressing stream and
 * the charset from Content-Type. RequestSourceWithCookies also hands the cookies left after the
 * exchange back through its ref parameter.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using YoutubeContentLinksExtractor.Interfaces;

namespace YoutubeContentLinksExtractor.Tools
{
    internal class HttpOperations : IHttpOperations
    {
        private readonly HttpState _httpState;

        public HttpOperations(HttpState httpState)
        {
            _httpState = httpState;
        }



        /// <summary>
        /// The request gets a new container filled from collection, so the caller's collection is
        /// not changed during the call. Afterwards collection is replaced with whatever that
        /// container holds for this URL, including cookies set by the response.
        /// </summary>
        public string RequestSourceWithCookies(string url, ref CookieCollection collection, WebHeaderCollection headers = null, string authKey = null)
        {
            var req = _httpState.CreateRequest(url, collection);

            var result = GetHtmlDocument(headers, authKey, req);

            collection = req.CookieContainer.GetCookies(new Uri(url));

            return result;
        }

        /// <summary>
        /// With withCookies true, the request uses the container for the calling thread, so cookies
        /// carry over between calls on that thread. With false, it starts from an empty container.
        /// </summary>
        public string RequestSource(string url, WebHeaderCollection headers = null, string authKey = null, bool withCookies = true)
        {
            var req = _httpState.CreateRequest(url, withCookies);
            return GetHtmlDocument(headers, authKey, req);
        }

        private string GetHtmlDocument(WebHeaderCollection headers, string authKey, HttpWebRequest req)
        {
            // Caller headers replace the defaults completely, so a caller who still wants
            // compression or a user agent must include them.
            if (headers != null)
            {
                SetHeadersToWebRequest(req, headers);
            }
            else
            {
                req.UserAgent =
                    "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Chrome/65.0.3325.181 DravotoVideoDownloader";
                req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                // Only these two codings are requested, matching the two that GetRespStream can
                // decode.
                req.Headers[HttpRequestHeader.AcceptEncoding] =
                    "gzip, deflate";
            }

            // Authorization is added after any caller headers and is left out when authKey is null
            // or empty.
            if (!string.IsNullOrEmpty(authKey))
            {
                req.Headers.Add(HttpRequestHeader.Authorization, authKey);
            }

            string result;
            // For HTTP error statuses HttpState returns the error response instead of throwing, so
            // the body of an error page is returned here too.
            using (var r = _httpState.GetResponse(req))
            {
                Encoding enc = GetEncoding(r);
                using (var reader = new StreamReader(GetRespStream(r), enc))
                {
                    result = reader.ReadToEnd();
                }
            }

            return result;
        }

        private static Stream GetRespStream(HttpWebResponse resp)
        {
            var stream = resp.GetResponseStream();
            // The header is lowercased before the check and gzip is tested first. For "GZIP", the
            // raw stream is wrapped in a GZipStream. Any other coding returns the raw stream.
            if (resp.ContentEncoding.ToLower().Contains("gzip"))
            {
                stream = new GZipStream(stream, CompressionMode.Decompress);
            }
            else if (resp.ContentEncoding.ToLower().Contains("deflate"))
            {
                stream = new DeflateStream(stream, CompressionMode.Decompress);
            }

            return stream;
        }

        private static Encoding GetEncoding(HttpWebResponse resp)
        {
            // UTF-8 is used when Content-Type has no charset. For "text/html; charset=ISO-8859-1",
            // the captured name "ISO-8859-1" is passed to Encoding.GetEncoding, which throws if
            // the name is unknown.
            Encoding enc = Encoding.UTF8;
            var match = Regex.Match(resp.ContentType, @"charset=([a-zA-Z0-9-]+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                enc = Encoding.GetEncoding(match.Groups[1].ToString());
            }

            return enc;
        }

        private static void SetHeadersToWebRequest(HttpWebRequest request, WebHeaderCollection collection)
        {
            // HttpWebRequest throws when restricted headers are set through its Headers
            // collection, so those headers are mapped to their properties. Matching is
            // case-sensitive, so only these exact spellings take the property path.
            foreach (string key in collection)
            {
                switch (key)
                {
                    case "Accept":
                        request.Accept = collection[key];
                        break;
                    case "Connection":
                        request.Connection = collection[key];
                        break;
                    case "Content-Length":
                        // long.Parse and DateTime.Parse below throw on values they cannot read,
                        // which stops the request before it is sent.
                        request.ContentLength = long.Parse(collection[key]);
                        break;
                    case "Content-Type":
                        request.ContentType = collection[key];
                        break;
                    case "Date":
                        request.Date = DateTime.Parse(collection[key]);
                        break;
                    case "Expect":
                        request.Expect = collection[key];
                        break;
                    case "Host":
                        request.Host = collection[key];
                        break;
                    case "If-Modified-Since":
                        request.IfModifiedSince = DateTime.Parse(collection[key]);
                        break;
                    case "Referer":
                        request.Referer = collection[key];
                        break;
                    case "Transfer-Encoding":
                        request.TransferEncoding = collection[key];
                        break;
                    case "User-Agent":
                        request.UserAgent = collection[key];
                        break;
                    default:
                        request.Headers[key] = collection[key];
                        break;
                }
            }
        }
    }
}
