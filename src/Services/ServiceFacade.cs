/*
 * A static registry that creates one instance per service interface on first access and caches it
 * in a dictionary keyed by that interface type. Configuration is read from config.xml and proxies
 * from WebProxies.xml, both resolved in the current directory on first access. The proxy manager
 * is built with the WHOIS service and the current configuration. It receives a fresh configuration
 * whenever the configuration provider raises ConfigurationChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Draridex.AlsaliaDownloader.Services.Network.WhoIsResponseReaders;

namespace Draridex.AlsaliaDownloader.Services
{
    using System.Diagnostics;
    using Infrastructure;

    [DebuggerStepThrough]
    public static class ServiceFacade
    {
        /// <summary>
        /// Every property shares this dictionary. Nothing removes entries, so each key keeps the
        /// same instance for the rest of the process.
        /// </summary>
        private static IDictionary<Type, object> instances = new Dictionary<Type, object>();

        public static IServiceLocator ServiceLocator
        {
            get
            {
                return GetService<IServiceLocator, AttributingServiceLocator>();
            }
        }

        public static IWebProxyManager WebProxyManager
        {
            get
            {
                if (!instances.ContainsKey(typeof(IWebProxyManager)))
                {
                    // The path is fixed at first access, so a later change of the current
                    // directory does not move the file.
                    var fileName = Path.Combine(Environment.CurrentDirectory, "WebProxies.xml");
                    // Reading WhoIsService and ConfigurationProvider here creates and registers
                    // those services as well if they do not exist yet.
                    var service
                        = new Services.WebProxies.DefaultWebProxyManager(fileName)
                        {
                            WhoIsService = WhoIsService,
                            ConnectivityConfiguration = ConfigurationProvider.GetConfiguration()
                        };

                    instances.Add(typeof(IWebProxyManager), service);

                    // This subscription happens once, because the block only runs on first access.
                    // The handler captures the cached manager, so later configuration changes
                    // reach the instance that callers already hold.
                    ConfigurationProvider.ConfigurationChanged += (s, e) =>
                    {
                        service.ConnectivityConfiguration = ConfigurationProvider.GetConfiguration();
                    };
                }

                return (IWebProxyManager)instances[typeof(IWebProxyManager)];
            }
        }

        public static IConfigurationProvider ConfigurationProvider
        {
            get
            {
                if (!instances.ContainsKey(typeof(IConfigurationProvider)))
                {
                    var fileName = Path.Combine(Environment.CurrentDirectory, "config.xml");
                    var repository = new XmlConfigurationRepository(fileName);
                    var service = new DefaultConfigurationProvider(repository);

                    instances.Add(typeof(IConfigurationProvider), service);
                }

                return (IConfigurationProvider)instances[typeof(IConfigurationProvider)];
            }
        }

        public static IWhoIsService WhoIsService
        {
            get
            {
                if (!instances.ContainsKey(typeof(IWhoIsService)))
                {
                    // Each of the five WHOIS hosts is registered with its own reader object before
                    // the service is cached.
                    var service = new Services.Network.DefaultWhoIsService();
                    service.RegisterServer(
                        "whois.afrinic.net",
                        new AfrinicReader());
                    service.RegisterServer(
                        "whois.arin.net",
                        new ArinReader());
                    service.RegisterServer(
                        "whois.ripe.net",
                        new RipeNccReader());
                    service.RegisterServer(
                        "whois.apnic.net",
                        new ApnicReader());
                    service.RegisterServer(
                        "whois.lacnic.net",
                        new LacnicReader());

                    instances.Add(typeof(IWhoIsService), service);
                }

                return (IWhoIsService)instances[typeof(IWhoIsService)];
            }
        }

        public static IWebProxyTester WebProxyTester
        {
            get
            {
                return GetService<IWebProxyTester, DefaultWebProxyTester>();
            }
        }

        /// <summary>
        /// The first call fixes the implementation for TService. Later calls return the cached
        /// instance, whatever TImplementation they name.
        /// </summary>
        private static TService GetService<TService, TImplementation>()
            where TImplementation : class, TService, new()
        {
            if (!instances.ContainsKey(typeof(TService)))
            {
                var service = new TImplementation();
                instances.Add(typeof(TService), service);
            }

            return (TService)instances[typeof(TService)];
        }
    }
}
