/*
 * Runs one video extraction and always answers with indented JSON. It creates a new HttpState and
 * HttpOperations for each call, so cookies and proxy settings are not shared between the HttpState
 * objects of separate calls. On success the JSON holds the parsed video info plus the parser's
 * decipher timestamp and JS code. On failure it holds an error with a message, a code and an
 * issue. Exceptions thrown while parsing are turned into that error instead of being rethrown.
 */
using System;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Toolbox.DecipherExtractor.Tools;
using YoutubeContentLinksExtractor.Exceptions;
using YoutubeContentLinksExtractor.Models;
using YoutubeContentLinksExtractor.Models.AbstractSite;
using YoutubeContentLinksExtractor.Tools;

namespace YoutubeContentLinksExtractor
{
    public class UltimateYoutubeParserWrapper : IUltimateYoutubeParserWrapper
    {
        public string ExtractJson(string videoUrl, string proxyUri, string proxyUserName, string proxyPassword, string youtubeUserName, string youtubePassword)
        {

            // Login info is created only when a user name is given. The password is passed as it
            // is, even when null.
            LoginInfo loginInfo = string.IsNullOrEmpty(youtubeUserName) ? null : new LoginInfo(youtubeUserName, youtubePassword);

            var httpState = new HttpState(new HttpInfo(proxyUri, proxyUserName, proxyPassword, loginInfo));

            var parser = new UltimateYoutubeParser(new HttpOperations(httpState), httpState);
            var data = new PageData { Data = null, Url = videoUrl };
            YoutubeIssue issue = null;
            // Each raised issue overwrites the previous one, so an error reports only the last
            // issue raised before the failure.
            parser.IssueOccurred += (item) =>
            {
                issue = item;
            };
            UltimateYoutubeParserExtract.Result result;
            try
            {
                // The decipher properties are read after Parse returns.
                var videoInfo = parser.Parse(data);
                result = new UltimateYoutubeParserExtract.Result
                {
                    SingleVideoInfo = videoInfo,
                    DecipherInfo = new UltimateYoutubeParserExtract.DecipherInfo()
                    {
                        Timestamp = parser.DecipherTimestamp,
                        JsCode = parser.DecipherJsCode
                    }
                };
            }
            catch (ParserException parserException)
            {
                // Parser exceptions supply their own error code. If no issue was raised, a
                // ParsingError issue is used.
                result = new UltimateYoutubeParserExtract.Result
                {
                    Error = new UltimateYoutubeParserExtract.Error(
                        parserException.Message,
                        parserException.Error,
                        issue ?? new YoutubeIssue{
                            Type = YoutubeIssueTypes.ParsingError
                        }
                    )
                };
            }
            catch (Exception e)
            {
                // Any other exception gets the fixed code 76 and the same ParsingError fallback
                // issue.
                result = new UltimateYoutubeParserExtract.Result
                {
                    Error = new UltimateYoutubeParserExtract.Error(
                        e.Message,
                        76,
                        issue ?? new YoutubeIssue{
                            Type = YoutubeIssueTypes.ParsingError
                        }
                    )
                };
            }

            return JToken.FromObject(result).ToString(Formatting.Indented);
        }

        public string ExtractJson(string videoUrl)
        {
            // Runs without a proxy and without login.
            return ExtractJson(videoUrl, null, null, null, null, null);
        }
    }
}
