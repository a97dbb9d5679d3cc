/*
 * Reads the configuration from a repository and raises ConfigurationChanged after each save.
 * Reading and saving both lock the same provider instance, so a read never overlaps a save.
 */
namespace Draridex.AlsaliaDownloader.Services
{
    using System;
    using System.Runtime.CompilerServices;

    using Draridex.AlsaliaDownloader.Business.Configurations;
    using Draridex.AlsaliaDownloader.Infrastructure;

    public class DefaultConfigurationProvider : IConfigurationProvider
    {
        private IConfigurationRepository repository;

        public DefaultConfigurationProvider(IConfigurationRepository repository)
        {
            this.repository = repository;
        }

        public event EventHandler ConfigurationChanged;

        protected virtual void OnConfigurationChanged()
        {
            if (this.ConfigurationChanged != null)
            {
                this.ConfigurationChanged(this, EventArgs.Empty);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public Configuration GetConfiguration()
        {
            return Configuration.From(this.repository);
        }

        public void PersistConfiguration(Configuration configuration)
        {
            lock (this)
            {
                configuration.Persist(this.repository);
            }

            // The event is raised after the lock is released, so handlers run without holding it.
            this.OnConfigurationChanged();
        }
    }
}
