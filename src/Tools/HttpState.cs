/*
 * Builds HttpWebRequest objects with a cookie container and an optional proxy, and returns
 * responses while recording their cookies. Cookies live in one container per managed thread.
 * Requests built from the bool overload share that container, while requests built from a
 * CookieCollection get a private copy. GetResponse adds the cookies of every successful response
 * to the calling thread's container, whichever container the request used. A static constructor
 * changes a process-wide header-parsing setting before the first instance is used.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Configuration;
using System.Reflection;
using System.Threading;
using YoutubeContentLinksExtractor.Exceptions;
using YoutubeContentLinksExtractor.Interfaces;
using YoutubeContentLinksExtractor.Models;

namespace YoutubeContentLinksExtractor.Tools
{
    internal class HttpState : IHttpGen
    {
        public HttpState(HttpInfo info)
        {
            HttpInfo = info;
            // This is a process-wide setting and is set again each time an instance is created.
            ServicePointManager.DefaultConnectionLimit = 100;
        }

        static HttpState()
        {
            // The static constructor runs once, before the type is first used, so every request in
            // the process gets the relaxed setting.
            ToggleAllowUnsafeHeaderParsing(true);
        }

        /// <summary>
        /// Uses reflection to reach the internal static Section property and its private
        /// useUnsafeHeaderParsing field, then writes enable into that field. It returns true only
        /// when every lookup succeeds and the value is written. It returns false as soon as any
        /// type, instance or field cannot be found.
        /// </summary>
        public static bool ToggleAllowUnsafeHeaderParsing(bool enable)
        {
            var assembly = Assembly.GetAssembly(typeof(SettingsSection));
            if (assembly != null)
            {
                var settingsSectionType = assembly.GetType("System.Net.Configuration.SettingsSectionInternal");
                if (settingsSectionType != null)
                {
                    var anInstance = settingsSectionType.InvokeMember("Section",
                        BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null,
                        new object[] { });
                    if (anInstance != null)
                    {
                        var aUseUnsafeHeaderParsing = settingsSectionType.GetField("useUnsafeHeaderParsing",
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        if (aUseUnsafeHeaderParsing != null)
                        {
                            aUseUnsafeHeaderParsing.SetValue(anInstance, enable);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        public HttpInfo HttpInfo { get; }


        /// <summary>
        /// Keyed by ManagedThreadId, so threads do not see each other's cookies. Entries are
        /// created on demand and never removed.
        /// </summary>
        private readonly Dictionary<int, CookieContainer> _cookieContainer = new Dictionary<int, CookieContainer>();


        private CookieContainer GetCookieContainerPerThread()
        {
            int key = Thread.CurrentThread.ManagedThreadId;
            // The lock is on the type, so it serializes access across every HttpState instance,
            // not just this one.
            lock (typeof(HttpState))
            {
                if (!_cookieContainer.ContainsKey(key))
                {
                    _cookieContainer.Add(key, new CookieContainer());
                }
                return _cookieContainer[key];
            }
        }

        public CookieContainer Cookie => GetCookieContainerPerThread();

        /// <summary>
        /// The container is replaced only if this thread already has one. Otherwise nothing
        /// happens, and the next access creates a fresh container anyway.
        /// </summary>
        public void ClearCookie()
        {
            int key = Thread.CurrentThread.ManagedThreadId;
            lock (typeof(HttpState))
            {
                if (_cookieContainer.ContainsKey(key))
                {
                    _cookieContainer.Remove(key);
                    _cookieContainer.Add(key, new CookieContainer());
                }
            }

        }

        public HttpWebRequest CreateRequest(string url, bool useThreadStaticCookies = true)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // With the flag false, the request gets its own empty container, and its cookies only
            // reach the shared container through GetResponse.
            SetupRequest(req, useThreadStaticCookies ? GetCookieContainerPerThread() : new CookieContainer());
            InitProxy(req);
            return req;
        }

        private void InitProxy(HttpWebRequest request)
        {
            if (!string.IsNullOrEmpty(HttpInfo.ProxyUri))
            {
                request.Proxy = new WebProxy(HttpInfo.ProxyUri);
                if (!string.IsNullOrEmpty(HttpInfo.ProxyUserName))
                {
                    request.Proxy.Credentials = new NetworkCredential(HttpInfo.ProxyUserName,
                        HttpInfo.ProxyPassword);
                }
            }
        }

        public HttpWebResponse GetResponse(HttpWebRequest req)
        {

            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
                // Cookies are copied only on success. The protocol-error path below returns before
                // this step, so cookies from error responses are not added.
                GetCookieContainerPerThread().Add(resp.Cookies);
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError)
            {
                // HTTP error statuses return the server's response so its body can still be read.
                // Other WebException statuses, such as timeouts, propagate to the caller.
                return e.Response as HttpWebResponse;
            }

            return resp;
        }


        public bool UseProxy => !string.IsNullOrEmpty(HttpInfo.ProxyUri);

        private void SetupRequest(HttpWebRequest request, CookieCollection cookieCollection)
        {
            // Copying into a new container keeps the caller's CookieCollection unchanged when the
            // response sets cookies.
            request.CookieContainer = new CookieContainer();
            request.CookieContainer.Add(cookieCollection);
            InitProxy(request);
        }

        private void SetupRequest(HttpWebRequest request, CookieContainer cookieContainer)
        {
            request.CookieContainer = cookieContainer;
            InitProxy(request);
        }

        public HttpWebRequest CreateRequest(string url, CookieCollection cookieCollection)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            SetupRequest(req, cookieCollection);
            return req;
        }
    }
}
