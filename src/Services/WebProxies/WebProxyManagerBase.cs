/*
 * Keeps a list of proxies in an XML document and caches it as WebProxyImpl objects. Each proxy is
 * a WebProxy element with Address and Port children and optional LastCheck, Rank, Type, Location
 * and Banned children. Adding or removing proxies edits the XML and drops the cache, so the next
 * GetAllWebProxies rebuilds it through EnsureLoaded. Testing, complaining, banning and unbanning
 * change a cached object and then rewrite its matching element through UpdateWebProxy. Derived
 * classes supply the document through Document and implement Suppress, Copy and Merge.
 * Synchronized methods lock on the instance, the same monitor TestWebProxy takes before writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

using Draridex.AlsaliaDownloader.Aspects;
using Draridex.AlsaliaDownloader.Infrastructure;

using PostSharp.Laos;

namespace Draridex.AlsaliaDownloader.Services.WebProxies {
    public abstract class WebProxyManagerBase : IWebProxyManager {
        private XDocument document;
        /// <summary>
        /// Cache of proxies read from Document; null means not yet built or invalidated by an edit.
        /// </summary>
        protected List<WebProxyImpl> webProxies;

        [Bindable]
        [PropertyChanged.AddINotifyPropertyChangedInterface]
        protected class WebProxyImpl : IWebProxy {
            public string Address {
                get; set;
            }


            public ushort Port {
                get; set;
            }


            public DateTime? LastChecked {
                get; set;
            }


            public int Rank {
                get; set;
            }


            public WebProxyType Type {
                get; set;
            }


            public DateTime LastUsed {
                get; set;
            }


            public string Location {
                get; set;
            }


            public bool IsBanned {
                get; set;
            }


            public WebProxyImpl() {
                // LastUsed is neither read from nor written to the XML, so it starts at MinValue
                // after every reload.
                LastUsed = DateTime.MinValue;
            }


            public override int GetHashCode() {
                // Only Address is hashed while Equals also compares Port, so equal proxies still
                // share a hash and proxies on one host with different ports share a bucket.
                return Address.GetHashCode();
            }


            public override bool Equals(object obj) {
                IWebProxy webProxy = obj as IWebProxy;
                return webProxy != null && webProxy.Address == Address && webProxy.Port == Port;
            }
        }
        protected virtual XDocument Document {
            get {
                return document;
            }
            set {
                document = value;
            }
        }


        public abstract void Suppress(IWebProxy webProxy, TimeSpan duration);


        public abstract IWebProxyManager Copy();


        public abstract void Merge(IWebProxyManager clonedManager);


        public virtual IWebProxy GetRandomWebProxy(WebProxySpecification specification) {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Missing optional children fall back to defaults: LastCheck to DateTime.MinValue, Rank 0,
        /// Type Binary|Text, Location empty, Banned false. Address and Port must be present, since
        /// Element returns null for a missing child and its Value is then read.
        /// </summary>
        private void EnsureLoaded() {
            if (webProxies == null) {
                webProxies = (from webProxy in Document.Descendants(XName.Get("WebProxy"))
                              select new WebProxyImpl {
                                  Address = webProxy.Element(XName.Get("Address")).Value,
                                  Port = ushort.Parse(webProxy.Element(XName.Get("Port")).Value),
                                  LastChecked = DateTime.Parse((webProxy.Element(XName.Get("LastCheck")) ?? new XElement(XName.Get("LastCheck"), DateTime.MinValue)).Value),
                                  Rank = int.Parse((webProxy.Element(XName.Get("Rank")) ?? new XElement(XName.Get("Rank"), 0)).Value),
                                  Type = (WebProxyType)Enum.Parse(typeof(WebProxyType), (webProxy.Element(XName.Get("Type")) ?? new XElement(XName.Get("Type"), (WebProxyType.Binary | WebProxyType.Text).ToString())).Value),
                                  Location = (webProxy.Element(XName.Get("Location")) ?? new XElement(XName.Get("Location"), string.Empty)).Value,
                                  IsBanned = bool.Parse((webProxy.Element(XName.Get("Banned")) ?? new XElement(XName.Get("Banned"), false)).Value)
                              }).ToList();
            }
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public IWebProxy[] GetAllWebProxies() {
            EnsureLoaded();
            // The array is new but holds the cached objects themselves, so changes made through it
            // affect the cache.
            return webProxies.ToArray();
        }


        /// <summary>
        /// Casts to WebProxyImpl, so the proxy must come from a manager of this type. A proxy
        /// checked within the last 15 minutes returns true without testing.
        /// </summary>
        public virtual bool TestWebProxy(IWebProxy webProxy, IWebProxyTester webProxyTester) {
            WebProxyImpl webProxyImpl = (WebProxyImpl)webProxy;
            bool webProxyAccepted;
            lock (webProxyImpl) {
                DateTime? lastChecked = webProxyImpl.LastChecked;
                if (lastChecked.HasValue) {
                    if (lastChecked.Value.AddMinutes(15.0) >= DateTime.Now) {
                        return true;
                    }
                }
                WebProxyTestResult testResult = webProxyTester.Test(webProxy);
                webProxyAccepted = (testResult & WebProxyTestResult.Accepted) == WebProxyTestResult.Accepted;
                // Worked example: accepted with FastResponse gives 5*2 = +10; not accepted with
                // Rejected gives -1*2 = -2; both flags on an accepted result give +20.
                int rankDelta = webProxyAccepted ? 5 : (-1);
                if ((testResult & WebProxyTestResult.FastResponse) == WebProxyTestResult.FastResponse) {
                    rankDelta *= 2;
                }
                if ((testResult & WebProxyTestResult.Rejected) == WebProxyTestResult.Rejected) {
                    rankDelta *= 2;
                }
                lock (this) {
                    // A failed test keeps the old LastChecked, so the 15-minute shortcut never
                    // starts from a failure.
                    webProxyImpl.LastChecked = (webProxyAccepted ? DateTime.Now : webProxyImpl.LastChecked);
                    webProxyImpl.Rank += rankDelta;
                    // Rank is kept within -100 to 100.
                    if (webProxyImpl.Rank > 100) {
                        webProxyImpl.Rank = 100;
                    }
                    if (webProxyImpl.Rank < -100) {
                        webProxyImpl.Rank = -100;
                    }
                    UpdateWebProxy(webProxyImpl);
                }
            }
            return webProxyAccepted;
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void AddWebProxy(string webProxy, WebProxyType type) {
            // The string must be in "address:port" form, as Exists and BuildWebProxyNode split it
            // on ':'.
            if (!Exists(webProxy)) {
                Document.Root.Add(BuildWebProxyNode(webProxy, type));
                // Objects handed out earlier stay valid but are no longer the cached instances
                // after the rebuild.
                webProxies = null;
            }
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void AddWebProxies(string[] webProxies, WebProxyType type) {
            // The filter runs lazily per item after earlier items were added, so a duplicate
            // within the same array is added only once.
            foreach (string item in from x in webProxies
                                    where !Exists(x)
                                    select x) {
                Document.Root.Add(BuildWebProxyNode(item, type));
                this.webProxies = null;
            }
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void RemoveWebProxy(IWebProxy webProxy) {
            // Port is compared as text against the ushort's ToString form.
            IEnumerable<XElement> existing = from wp in Document.Descendants(XName.Get("WebProxy"))
                                             where wp.Element(XName.Get("Address")).Value == webProxy.Address
                                             where wp.Element(XName.Get("Port")).Value == webProxy.Port.ToString()
                                             select wp;
            if (existing.Any()) {
                // Only the first matching element is removed.
                existing.First().Remove();
            }
            // The cache is cleared even when nothing matched.
            webProxies = null;
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void ComplainAbout(IWebProxy webProxy) {
            WebProxyImpl impl = (WebProxyImpl)webProxy;
            // A null LastChecked also counts as not MinValue. Example: a complaint after a
            // successful check costs 15, and a second complaint before the next test costs 5
            // because LastChecked is now MinValue.
            if (impl.LastChecked != DateTime.MinValue) {
                impl.Rank -= 15;
            } else {
                impl.Rank -= 5;
            }
            // Resetting to MinValue forces TestWebProxy to run a real test next time.
            impl.LastChecked = DateTime.MinValue;
            UpdateWebProxy(impl);
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void BanWebProxy(IWebProxy webProxy) {
            WebProxyImpl webProxyImpl = (WebProxyImpl)webProxy;
            webProxyImpl.IsBanned = true;
            // Banning also resets the rank, and so does unbanning.
            webProxyImpl.Rank = 0;
            UpdateWebProxy(webProxyImpl);
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void UnbanWebProxy(IWebProxy webProxy) {
            WebProxyImpl webProxyImpl = (WebProxyImpl)webProxy;
            webProxyImpl.IsBanned = false;
            webProxyImpl.Rank = 0;
            UpdateWebProxy(webProxyImpl);
        }


        /// <summary>
        /// Lets derived classes force a rebuild, for example after changing Document.
        /// </summary>
        protected void ClearCache() {
            webProxies = null;
        }


        /// <summary>
        /// Rebuilds the first matching element from all the proxy's persisted properties. When no
        /// element matches, nothing is written.
        /// </summary>
        protected void UpdateWebProxy(IWebProxy webProxy) {
            IEnumerable<XElement> existing = from w in Document.Descendants(XName.Get("WebProxy"))
                                             where w.Element(XName.Get("Address")).Value == webProxy.Address
                                             where w.Element(XName.Get("Port")).Value == webProxy.Port.ToString()
                                             select w;
            if (existing.Any()) {
                existing.First().ReplaceWith(BuildWebProxyNode(webProxy));
            }
        }


        /// <summary>
        /// Splits on ':' and compares the first part with Address and the second with Port as text,
        /// so "80" and "080" do not match. A string with no ':' makes ElementAt(1) throw.
        /// </summary>
        private bool Exists(string webProxy) {
            return (from wp in Document.Descendants(XName.Get("WebProxy"))
                    where wp.Element(XName.Get("Address")).Value == webProxy.Split(':').ElementAt(0)
                    where wp.Element(XName.Get("Port")).Value == webProxy.Split(':').ElementAt(1)
                    select webProxy).Any();
        }


        private static XElement BuildWebProxyNode(IWebProxy webProxy) {
            // Writes every persisted field in the order EnsureLoaded reads them back.
            return new XElement(XName.Get("WebProxy"), new XElement(XName.Get("Address"), webProxy.Address), new XElement(XName.Get("Port"), webProxy.Port), new XElement(XName.Get("LastCheck"), webProxy.LastChecked), new XElement(XName.Get("Rank"), webProxy.Rank), new XElement(XName.Get("Type"), webProxy.Type), new XElement(XName.Get("Location"), webProxy.Location), new XElement(XName.Get("Banned"), webProxy.IsBanned));
        }


        private static XElement BuildWebProxyNode(string webProxy, WebProxyType type) {
            // Only Address, Port and Type are written. The other fields are filled in with
            // defaults by EnsureLoaded.
            return new XElement(XName.Get("WebProxy"), new XElement(XName.Get("Address"), webProxy.Split(':').ElementAt(0)), new XElement(XName.Get("Port"), webProxy.Split(':').ElementAt(1)), new XElement(XName.Get("Type"), type));
        }
    }
}
