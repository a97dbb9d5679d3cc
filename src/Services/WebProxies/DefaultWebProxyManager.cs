namespace Draridex.AlsaliaDownloader.Services.WebProxies
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Xml.Linq;

    using Draridex.AlsaliaDownloader.Business.Configurations;
    using Draridex.AlsaliaDownloader.Extensions;
    using Draridex.AlsaliaDownloader.Infrastructure;

    /// <summary>
    /// Keeps the proxy pool in the XML file at filename and rewrites the whole file after each
    /// change. The cache of recently successful proxies and the suppression deadlines live only in
    /// memory.
    /// </summary>
    public class DefaultWebProxyManager : WebProxyManagerBase
    {
        /// <summary>
        /// A cached proxy is preferred only while its success count is below this value. When the
        /// cache grows past 30, entries at or above it are dropped.
        /// </summary>
        private const int MaxUsageCount = 5;

        /// <summary>
        /// A cached proxy is offered again only if it was last checked at least this many seconds
        /// ago.
        /// </summary>
        private const int LastCheckedInSecondsConstraint = 5;

        /// <summary>
        /// Negative ranks are divided by this before weighting, so a poor rank costs less weight.
        /// Integer division truncates toward zero: -25 gives -2 and -9 gives 0.
        /// </summary>
        private const int RankSavingDivider = 10;

        /// <summary>
        /// New proxies enter the cache only while fewer than this many entries are still below
        /// MaxUsageCount.
        /// </summary>
        private const int LimitCount = 20;

        private readonly string filename;

        private bool loaded;

        private IWhoIsService whoIsService;

        private IConnectivityConfiguration connectivityConfiguration;

        /// <summary>
        /// Counts successful tests per proxy since it entered the cache, starting at 1.
        /// </summary>
        private readonly IDictionary<WebProxyImpl, int> lastSuccessfullyUsed = new Dictionary<WebProxyImpl, int>();

        /// <summary>
        /// Holds the deadline until which a proxy is skipped. Entries stay after they expire and
        /// are overwritten by a new suppression.
        /// </summary>
        private readonly IDictionary<IWebProxy, DateTime> suppressions = new Dictionary<IWebProxy, DateTime>();

        public DefaultWebProxyManager(string filename)
        {
            this.filename = filename;
        }

        public IWhoIsService WhoIsService
        {
            [MethodImpl(MethodImplOptions.Synchronized)] get { return this.whoIsService; }
            [MethodImpl(MethodImplOptions.Synchronized)] set { this.whoIsService = value; }
        }

        public IConnectivityConfiguration ConnectivityConfiguration
        {
            [MethodImpl(MethodImplOptions.Synchronized)] get { return this.connectivityConfiguration; }
            [MethodImpl(MethodImplOptions.Synchronized)] set { this.connectivityConfiguration = value; }
        }

        /// <summary>
        /// Loaded once, on first access. A missing file is created with an empty WebProxies root,
        /// so later saves always have a file to overwrite.
        /// </summary>
        protected override XDocument Document
        {
            get
            {
                if (!this.loaded)
                {
                    if (File.Exists(this.filename))
                    {
                        base.Document = XDocument.Load(this.filename, LoadOptions.PreserveWhitespace);
                    }
                    else
                    {
                        base.Document = new XDocument(new XElement(XName.Get("WebProxies")));
                        File.WriteAllText(this.filename, base.Document.ToString());
                    }

                    this.loaded = true;
                }

                return base.Document;
            }
        }

        /// <summary>
        /// Gets a undefined web proxy matching the given specification by random.
        /// </summary>
        /// <param name="specification">The specification of the web proxy.</param>
        /// <returns>The proxy, or null if the manager could not produce one.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override IWebProxy GetRandomWebProxy(WebProxySpecification specification)
        {
            // This query is deferred and runs when the selection below enumerates it. Every cached
            // proxy needs a LastChecked value here, because .Value throws without one.
            IEnumerable<WebProxyImpl> recentlyUsed = from entry in this.lastSuccessfullyUsed
                                                     where
                                                         entry.Value < DefaultWebProxyManager.MaxUsageCount
                                                         &&
                                                         (DateTime.Now - entry.Key.LastChecked.Value).TotalSeconds
                                                         >= DefaultWebProxyManager.LastCheckedInSecondsConstraint
                                                     select entry.Key;

            // The first pass never waits and only looks at cached proxies. It returns null when
            // none of them is eligible right now.
            WebProxyImpl webProxyImpl = this.GetRandomWebProxy(specification, false, recentlyUsed);

            // in case no recently used is available, we check it right away
            if (webProxyImpl == null)
            {
                // if there is still no webproxy, there is absolutely no one which is capable.
                webProxyImpl = this.GetRandomWebProxy(specification, true, this.GetAllWebProxies().OfType<WebProxyImpl>());
            }

            return webProxyImpl;
        }

        /// <summary>
        /// A proxy without a location gets it from the WhoIs service and is saved, so later calls
        /// skip the lookup. If the lookup stays empty, the proxy is rejected whenever locations are
        /// restricted.
        /// </summary>
        private bool MeetsSpecificationRequirements(WebProxySpecification specification, WebProxyImpl proxy)
        {
            // if the types don't match let's skip this one.
            if ((specification.Type & proxy.Type) == 0)
            {
                return false;
            }

            // no location? sounds reasonable to let it pass.
            if (!specification.HasAllowedLocations())
            {
                return true;
            }

            // the proxy provides no info about its whereabouts...
            if (string.IsNullOrEmpty(proxy.Location))
            {
                // we can do the job for it
                proxy.Location = this.WhoIsService.GetCountryCode(proxy.Address);
                this.UpdateWebProxy(proxy);
            }

            // check the location with regards to the specification.
            return !string.IsNullOrEmpty(proxy.Location) && specification.GetAllowedLocations().Contains(proxy.Location);
        }

        private WebProxyImpl GetRandomWebProxy(WebProxySpecification specification, bool waitForOne, IEnumerable<WebProxyImpl> from)
        {
            List<WebProxyImpl> checkedProxies = new List<WebProxyImpl>();
            // Proxies with a known location are fully checked here, which needs no lookup. Those
            // without one pass, so the WhoIs lookup runs only for the proxy actually picked.
            Func<WebProxyImpl, bool> locationCheckedFilter = x => string.IsNullOrEmpty(x.Location) || this.MeetsSpecificationRequirements(specification, x);
            WebProxyImpl webProxyImpl;

            // Each round returns, breaks, waits, or adds the pick to checkedProxies, which
            // shrinks the candidate set. With waitForOne the wait can repeat for as long as every
            // candidate is resting or suppressed.
            while (true)
            {
                // obviously we skip banned proxies.
                WebProxyImpl[] candidates = from.Where(x => !x.IsBanned)
                                                // as well as already checked ones
                                              .Except(checkedProxies)
                                              .Where(locationCheckedFilter)
                                              .ToArray();

                // if there is no candidate at all, we'll have to put this whole thing down.
                if (!candidates.Any())
                {
                    return null;
                }

                // seems where are still some candidates, let's take the best rank ...
                int minRank = candidates.Min(x => GetRank(x)) - 1;

                // .. unsupressed ...
                // .. and rested for a while ...
                webProxyImpl = candidates.Where(x => !IsSuppressed(x)).Except(checkedProxies).Where(x => (DateTime.Now - x.LastUsed).TotalSeconds > 10).SelectMany(
                    x =>
                    {
                        // add it multiple times, depending on the rank, because the times he has not been selected. This way the better rank is, the higher his chances to get selected.
                        return Enumerable.Repeat(x, GetRank(x) - minRank);
                    })
                                               .Random();

                // hmm ... this might happen often, wait a little bit to avoid a forever loop telling that the user needs more proxies.
                if (webProxyImpl == null && waitForOne)
                {
                    // The caller holds this instance's lock; waiting on it releases the lock, so
                    // its other synchronized members can run meanwhile.
                    Monitor.Wait(this, 1000);
                }
                else if (webProxyImpl == null)
                {
                    return null;
                }
                else if (this.MeetsSpecificationRequirements(specification, webProxyImpl))
                {
                    break;
                }
                else
                {
                    // A rejected pick is excluded from later rounds.
                    checkedProxies.Add(webProxyImpl);
                }
            }

            // Stamping LastUsed makes this proxy rest 10 seconds before it can be picked again.
            webProxyImpl.LastUsed = DateTime.Now;
            return webProxyImpl;
        }

        private static int GetRank(WebProxyImpl webProxyImpl)
        {
            return (webProxyImpl.Rank < 0) ? webProxyImpl.Rank / DefaultWebProxyManager.RankSavingDivider
                : webProxyImpl.Rank;
        }

        /// <summary>
        /// The test itself runs without this instance's lock. The cache update and the save each
        /// take it separately, and saving can auto-ban.
        /// </summary>
        public override bool TestWebProxy(IWebProxy webProxy, IWebProxyTester webProxyTester)
        {
            bool result = base.TestWebProxy(webProxy, webProxyTester);
            this.ActualizeCache(result, webProxy);
            this.Persist();

            return result;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ActualizeCache(bool success, IWebProxy webProxy)
        {
            // Throws InvalidCastException for any other IWebProxy implementation.
            WebProxyImpl webProxyImpl = (WebProxyImpl)webProxy;

            // after successful check increase counter
            if (success && this.lastSuccessfullyUsed.ContainsKey(webProxyImpl))
            {
                // The count starts at 1. After the fifth success it reaches 5 and stops being
                // preferred. At 11 the entry is removed.
                this.lastSuccessfullyUsed[webProxyImpl]++;

                // remove if counter is too high
                if (this.lastSuccessfullyUsed[webProxyImpl] > 10)
                {
                    this.lastSuccessfullyUsed.Remove(webProxyImpl);
                }
            }
            else if (success && !this.lastSuccessfullyUsed.ContainsKey(webProxyImpl))
            {
                // only if below a limit we'll add a new proxy.
                if (this.lastSuccessfullyUsed.Count(x => x.Value < MaxUsageCount) < LimitCount)
                {
                    this.lastSuccessfullyUsed.Add(webProxyImpl, 1);
                }
            }
            else if (!success && this.lastSuccessfullyUsed.ContainsKey(webProxyImpl))
            {
                this.lastSuccessfullyUsed.Remove(webProxyImpl);
            }

            // remove old values
            if (this.lastSuccessfullyUsed.Count > 30)
            {
                // these are proxies which have been found to be good.
                foreach (KeyValuePair<WebProxyImpl, int> entry in this.lastSuccessfullyUsed.ToArray())
                {
                    if (entry.Value >= MaxUsageCount)
                    {
                        this.lastSuccessfullyUsed.Remove(entry.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a web proxy to the manager.
        /// </summary>
        /// <param name="webProxy">The web proxy to be added.</param>
        /// <param name="type">The type of the web proxy.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void AddWebProxy(string webProxy, WebProxyType type)
        {
            base.AddWebProxy(webProxy, type);
            // Every change rewrites the whole file, including any auto-bans.
            this.Persist();
        }

        /// <summary>
        /// Adds web proxies to the manager.
        /// </summary>
        /// <param name="webProxies">The web proxies to be added.</param>
        /// <param name="type">The type of the web proxy.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void AddWebProxies(string[] webProxies, WebProxyType type)
        {
            base.AddWebProxies(webProxies, type);
            this.Persist();
        }

        /// <summary>
        /// Removes a given web proxy.
        /// </summary>
        /// <param name="webProxy">The web proxy to be removed.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void RemoveWebProxy(IWebProxy webProxy)
        {
            base.RemoveWebProxy(webProxy);
            this.lastSuccessfullyUsed.Remove((WebProxyImpl)webProxy);
            this.Persist();
        }

        /// <summary>
        /// Complains about the given web proxy. The manager might remove or ban it.
        /// </summary>
        /// <param name="webProxy">The web proxy.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void ComplainAbout(IWebProxy webProxy)
        {
            base.ComplainAbout(webProxy);
            // A complaint drops the proxy from the cache, so it is no longer preferred.
            this.ActualizeCache(false, webProxy);
            this.Persist();
        }

        private bool IsSuppressed(IWebProxy webProxy)
        {
            if (!this.suppressions.ContainsKey(webProxy))
            {
                return false;
            }

            // The proxy counts as suppressed up to and including its deadline.
            return this.suppressions[webProxy] >= DateTime.Now;
        }

        /// <summary>
        /// Removes given web proxy from a selection for a given duration.
        /// </summary>
        /// <param name="webProxy">The web proxy to be supressed.</param>
        /// <param name="duration">Time span determining the duration of suppression.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void Suppress(IWebProxy webProxy, TimeSpan duration)
        {
            if (webProxy == null)
            {
                return;
            }

            if (!this.suppressions.ContainsKey(webProxy))
            {
                this.suppressions.Add(webProxy, DateTime.Now);
            }

            // Each call replaces the deadline with now plus duration. A shorter duration shortens
            // an existing suppression, and zero or a negative duration lifts it.
            this.suppressions[webProxy] = DateTime.Now.Add(duration);
        }

        /// <summary>
        /// Copies this WebProxyManager.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override IWebProxyManager Copy()
        {
            // The copy is built from the document only. The success cache and suppressions are not
            // carried over.
            return new ClonedWebProxyManager(this.Document);
        }

        /// <summary>
        /// Merges another WebProxyManager into this one.
        /// </summary>
        /// <remarks>
        /// This method is a little bit aggressive on merging however. This way it is ensured that unbanned/pardoned web proxies are still recognized on merging back.
        /// </remarks>
        /// <param name="clonedManager">The cloned web proxy manager.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void Merge(IWebProxyManager clonedManager)
        {
            // This instance's monitor is already held, so the clone's is taken second. Locking the
            // two in the other order elsewhere can deadlock.
            lock (clonedManager)
            {
                // known web proxies which this manager does not have go to this array ...
                IWebProxy[] notKnowns =
                    clonedManager.GetAllWebProxies().Except(this.GetAllWebProxies()).ToArray();

                // ... while we explicitly affect only webproxies which are missing in the the
                // clone manager.
                IWebProxy[] missingProxies = this.GetAllWebProxies().Except(clonedManager.GetAllWebProxies()).ToArray();

                // these web proxies have been changed and are updated.
                var updates = from clone in clonedManager.GetAllWebProxies()
                              join model in this.GetAllWebProxies() on
                                  new { clone.Address, clone.Port } equals new { model.Address, model.Port }
                              where model.LastChecked == clone.LastChecked
                              where model.IsBanned != clone.IsBanned
                              select new { Model = model, Clone = clone };

                // remove the ones missing in the clone ...
                foreach (IWebProxy missingWebProxy in missingProxies)
                {
                    base.RemoveWebProxy(missingWebProxy);
                    this.lastSuccessfullyUsed.Remove((WebProxyImpl)missingWebProxy);
                }

                // ... and add the not yet known :)
                foreach (IWebProxy notKnown in notKnowns)
                {
                    // Only address, port and type come over, so the clone's rank, ban state and
                    // location are not copied here.
                    base.AddWebProxy(string.Format("{0}:{1}", notKnown.Address, notKnown.Port), notKnown.Type);
                }

                foreach (var update in updates)
                {
                    // The clone's object is passed, so its state is what gets written.
                    this.UpdateWebProxy(update.Clone);
                }

                // The file is saved before the cache is cleared.
                this.Persist();

                // this is an unclean thing to do, a good solution would be something like state.
                this.ClearCache();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Persist()
        {
            // ConnectivityConfiguration must be set before any save. A null threshold turns
            // auto-banning off.
            int? threshold = this.ConnectivityConfiguration.GetAutoBanThreshold();

            if (threshold.HasValue)
            {
                IWebProxy[] allWebProxies = this.GetAllWebProxies();

                IEnumerable<IWebProxy> toBeBanned = allWebProxies.Where(
                    webProxy => webProxy.Rank < threshold && threshold.HasValue);

                // Bans are applied on every save, so any change can ban proxies whose rank has
                // fallen below the threshold.
                foreach (IWebProxy webProxy in toBeBanned)
                {
                    this.BanWebProxy(webProxy);
                }
            }

            File.WriteAllText(this.filename, this.Document.ToString());
        }
    }
}
