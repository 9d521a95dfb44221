// Stand-in for the Chromium engine's cookie store (Xilium.CefGlue): one store a storage path,
// held in memory for the life of the process.
using System.Collections.Generic;

namespace Xilium.CefGlue
{
    public sealed class CefCookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
    }

    public abstract class CefCookieVisitor
    {
        /// <summary>
        /// count is zero-based; returning false stops the visit.
        /// </summary>
        protected abstract bool Visit(CefCookie cookie, int count, int total, out bool delete);

        internal bool InvokeVisit(CefCookie cookie, int count, int total, out bool delete)
        {
            return Visit(cookie, count, total, out delete);
        }

        /// <summary>
        /// Called when the engine lets go of the visitor, once the visit is over.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        internal void Release()
        {
            Dispose(true);
        }
    }

    public abstract class CefCompletionCallback
    {
    }

    public sealed class CefCookieManager
    {
        private static readonly Dictionary<string, List<CefCookie>> Stores = new Dictionary<string, List<CefCookie>>();
        private readonly List<CefCookie> _cookies;

        private CefCookieManager(List<CefCookie> cookies)
        {
            _cookies = cookies;
        }

        public static CefCookieManager Create(string path, bool persistSessionCookies, CefCompletionCallback callback)
        {
            lock (Stores)
            {
                List<CefCookie> cookies;
                if (!Stores.TryGetValue(path, out cookies))
                {
                    Stores[path] = cookies = new List<CefCookie>();
                }
                return new CefCookieManager(cookies);
            }
        }

        /// <summary>
        /// The domain is the address's host; a cookie of the same name and domain is replaced.
        /// </summary>
        public bool SetCookie(string url, CefCookie cookie)
        {
            cookie.Domain = new System.Uri(url).Host;
            lock (Stores)
            {
                _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain);
                _cookies.Add(cookie);
            }
            return true;
        }

        /// <summary>
        /// The visitor is not called at all when the store is empty; it is released at the end.
        /// </summary>
        public bool VisitAllCookies(CefCookieVisitor visitor)
        {
            CefCookie[] cookies;
            lock (Stores)
            {
                cookies = _cookies.ToArray();
            }
            for (int i = 0; i < cookies.Length; i++)
            {
                bool delete;
                var goOn = visitor.InvokeVisit(cookies[i], i, cookies.Length, out delete);
                if (delete)
                {
                    lock (Stores)
                    {
                        _cookies.Remove(cookies[i]);
                    }
                }
                if (!goOn)
                {
                    break;
                }
            }
            visitor.Release();
            return true;
        }
    }
}
