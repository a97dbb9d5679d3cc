/*
 * Keeps transient storage entries in memory. Anonymous entries are appended to a list, while named
 * entries are kept in a dictionary by key, so asking for the same key again returns the same
 * entry. Each entry holds a byte array that is wrapped in a fresh MemoryStream every time it is
 * opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Draridex.AlsaliaDownloader.Infrastructure;

namespace Draridex.AlsaliaDownloader.Services
{
    /// <summary>
    /// Memory storage
    /// </summary>
    [Serializable]
    [Service(typeof(ITransientStorage), "Memory storage")]
    public class MemoryTransientStorage : ITransientStorage
    {
        #region ITransientStorage Members

        /// <summary>
        /// Each call creates and keeps a new entry; nothing here ever removes anonymous entries.
        /// </summary>
        public ITransientStorageEntry GetAnonymousEntry()
        {
            var entry = new Entry();

            this.anonymousEntries
                .Add(entry);

            return entry;
        }

        /// <summary>
        /// Returns the stored entry for a known key, otherwise creates and registers one; a null
        /// key throws from Dictionary.
        /// </summary>
        public ITransientStorageEntry GetOrCreateEntry(string key)
        {
            ITransientStorageEntry existing;
            if (this.namedEntries.TryGetValue(key, out existing))
                return existing;

            var entry = new Entry(key);

            this.namedEntries
                .Add(key, entry);

            return entry;
        }

        /// <summary>
        /// Unknown keys are ignored, and anonymous entries cannot be removed through this method.
        /// </summary>
        public void DeleteEntry(string key)
        {
            if (this.namedEntries.ContainsKey(key))
                this.namedEntries.Remove(key);
        }

        #endregion

        private IList<ITransientStorageEntry> anonymousEntries =
            new List<ITransientStorageEntry>();
        private IDictionary<string, ITransientStorageEntry> namedEntries =
            new Dictionary<string, ITransientStorageEntry>();

        /// <summary>
        /// Holds a key and a byte array; SetData replaces the array reference and does not copy it.
        /// </summary>
        [Serializable]
        private class Entry : ITransientStorageEntry
        {
            public Entry()
            {
                this.key = String.Empty;
            }

            public Entry(string key)
            {
                this.key = key;
            }

            public Entry(byte[] data)
            {
                this.key = String.Empty;
                this.data = data;
            }

            public Entry(string key, byte[] data)
            {
                this.key = key;
                this.data = data;
            }

            #region ITransientStorageEntry Members

            /// <summary>
            /// Wraps the current array in a new non-resizable MemoryStream; if no data has been
            /// set, the array is null and MemoryStream throws ArgumentNullException.
            /// </summary>
            public Stream OpenData()
            {
                return new MemoryStream(this.data);
            }

            public void SetData(
                byte[] data)
            {
                this.data = data;
            }

            #endregion

            private string key;
            private byte[] data;
        }
    }
}
