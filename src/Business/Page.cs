/*
 * Tracks one page of a book through its download: Created on construction, Signatured after
 * SetSignature or Clear, and Downloaded once a full image passes validation and is stored.
 * GetDownloadElements yields one PageImage only while Signatured, handing it OnPageImageComplete
 * as the callback that saves the received bytes in transient storage under their width, together
 * with a 30-pixel-wide GIF thumbnail. Readers then use GetLoadedImagesWidths and OpenImageStream.
 * The flag, state and image methods lock on the instance through MethodImplOptions.Synchronized,
 * so the download callback and readers don't interleave. Pages compare and hash by Id alone, and
 * serialization writes and restores every field by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Resources;
using Draridex.AlsaliaDownloader.Aspects;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Draridex.AlsaliaDownloader.Business.Retrievers;
using Draridex.AlsaliaDownloader.Business.Targets.Download;
using Draridex.AlsaliaDownloader.Infrastructure;
using log4net;
using PostSharp.Extensibility;
using System.Runtime.CompilerServices;

namespace Draridex.AlsaliaDownloader.Business
{
    /// <summary>
    /// GetObjectData and the private constructor must use the same key names, since restoring reads
    /// each value back by the key it was written under.
    /// </summary>
    [Serializable]
    [Bindable]
    [PropertyChanged.AddINotifyPropertyChangedInterface]
    public class Page : ISerializable, IPage
    {
        private readonly ITransientStorage transientStorage;
        private readonly Book book;
        /// <summary>
        /// Maps an image width in pixels to its stored entry; after one successful download it
        /// holds the full image under the requested width and the thumbnail under 30.
        /// </summary>
        private IDictionary<int, ITransientStorageEntry> images;

        /// <summary>
        /// Null or empty until SetSignature; it is handed to each PageImage that
        /// GetDownloadElements creates.
        /// </summary>
        private string signature;

        private string id;
        private string title;
        private PageState state;
        private PageFlags flags;

        /// <summary>
        /// A new page has no images or signature and sits in Created, so GetDownloadElements yields
        /// nothing until SetSignature.
        /// </summary>
        internal Page(ITransientStorage transientStorage, Book book, string id)
        {
            this.images = new Dictionary<int, ITransientStorageEntry>();
            
            this.transientStorage = transientStorage;
            
            this.book = book;
            
            this.Id = id;
            this.State = PageState.Created;
        }

        /// <summary>
        /// Reads back, by the same keys, what GetObjectData wrote; the storage and book come from
        /// the serialized data rather than from a caller.
        /// </summary>
        private Page(SerializationInfo info, StreamingContext context)
        {
            this.images = new Dictionary<int, ITransientStorageEntry>();
            
            this.transientStorage = (ITransientStorage)info.GetValue("storage", typeof(ITransientStorage));
            
            this.images = (IDictionary<int, ITransientStorageEntry>)info.GetValue("images", typeof(IDictionary<int, ITransientStorageEntry>));
            
            this.signature = info.GetString("signature");
            
            this.book = (Book)info.GetValue("book", typeof(Book));
            
            this.Id = info.GetString("id");
            this.Title = info.GetString("title");
            this.State = (PageState)info.GetValue("state", typeof(PageState));
            this.Flags = (PageFlags)info.GetValue("flags", typeof(PageFlags));
        }

        public string Id
        {
            get { return this.id; }
            private set { this.id = value; }
        }

        public string Title
        {
            get { return this.title; }
            internal set { this.title = value; }
        }

        public PageState State
        {
            get { return this.state; }
            private set { this.state = value; }
        }

        public PageFlags Flags
        {
            get { return this.flags; }
            private set { this.flags = value; }
        }

        /// <summary>
        /// Flags combine with OR, so each setter adds its bit, leaves the others set and changes
        /// nothing if called twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void SetTableOfContents()
        {
            this.Flags |= PageFlags.TableOfContents;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void SetContentPage()
        {
            this.Flags |= PageFlags.ContentPage;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void SetDiscovered()
        {
            this.Flags |= PageFlags.Discovered;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void SetSignature(string signature)
        {
            this.signature = signature;
            // State becomes Signatured whatever it was, so a Downloaded page given a signature
            // again is offered for download again.
            this.State = PageState.Signatured;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool HasSignature()
        {
            return !String.IsNullOrEmpty(this.signature);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsDiscovered()
        {
            return (this.Flags & PageFlags.Discovered) == PageFlags.Discovered;
        }

        #region Image things

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void Clear()
        {
            // Dropping the width mappings and returning to Signatured makes GetDownloadElements
            // offer the page again; CanBeCleared is true only while Downloaded.
            this.images.Clear();

            this.State = PageState.Signatured;
        }

        private void MakeThumbnail(byte[] data)
        {
            // The thumbnail keeps the aspect ratio at a fixed width of 30 with integer division:
            // an 800x1200 image gives 1200*30/800 = 45, so 30x45.
            using (var inputStream = new MemoryStream(data))
            using (var inputImage = System.Drawing.Image.FromStream(inputStream))
            using (var thumb = inputImage.GetThumbnailImage(30, inputImage.Height * 30 / inputImage.Width, null, IntPtr.Zero))
            using (var thumbStream = new MemoryStream())
            {
                var thumbNailEntry = this.transientStorage.GetAnonymousEntry();

                thumb.Save(thumbStream, ImageFormat.Gif);
                thumbNailEntry.SetData(thumbStream.ToArray());

                // Stored under key 30 whatever the width of the full image.
                this.images.Add(30, thumbNailEntry);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public Stream OpenImageStream(int width)
        {
            // Returns null when no image of exactly that width is stored.
            return (this.images.ContainsKey(width) ? this.images[width].OpenData() : null);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public int[] GetLoadedImagesWidths()
        {
            // Ascending, e.g. 30 and 800 after a download at the default width.
            return this.images.Keys.OrderBy(x => x).ToArray();
        }

        #endregion

        private static Uri GetPageLink(string bookCode, string pageCode, string signature, int width)
        {
            // Fills Constants.PageLink with, in order, a country from Constants.GetRandomCountry,
            // the book code, the page code, the signature and the width.
            return new Uri(String.Format(Constants.PageLink, Constants.GetRandomCountry(), bookCode, pageCode, signature, width));
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Any IPage with the same Id is equal, and GetHashCode uses Id too, so pages in sets
            // or dictionaries match by Id alone.
            var page = obj as IPage;

            return ((page != null) && (this.Id == page.Id));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("storage", this.transientStorage);
            info.AddValue("images", this.images);
            info.AddValue("signature", this.signature);

            info.AddValue("book", this.book);

            info.AddValue("id", this.Id);
            info.AddValue("title", this.Title);
            info.AddValue("state", this.State);
            info.AddValue("flags", this.Flags);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public IEnumerable<IDownloadElement> GetDownloadElements(int? resolution)
        {
            // As an iterator, this body, including the State check, runs when the sequence is
            // enumerated rather than when the method is called; outside Signatured the sequence is
            // empty.
            if (this.State == PageState.Signatured)
            {
                yield return new PageImage(this.book, this, this.signature, this.GetResolution(resolution), this.OnPageImageComplete);
            }
        }

        #region Image manipulation

        /// <summary>
        /// Undecodable bytes make FromStream throw, which OnPageImageComplete turns into a false
        /// result.
        /// </summary>
        private static bool ValidateImage(int width, byte[] data)
        {
            using(var stream = new MemoryStream(data))
            using (var image = System.Drawing.Image.FromStream(stream))
            {
                return image.Width == width;
            }
        }

        /// <summary>
        /// Returns false for empty data, a width mismatch or any exception. The full image is
        /// stored before the thumbnail, and State becomes Downloaded only after both. A retry
        /// replaces a full image stored by an attempt that failed afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private bool OnPageImageComplete(int width, byte[] data)
        {
            if ((data == null) || (data.Length == 0))
            {
                return false;
            }

            try
            {
                if (!ValidateImage(width, data))
                {
                    return false;
                }

                var pageEntry = this.transientStorage.GetAnonymousEntry();
                pageEntry.SetData(data);

                this.images[width] = pageEntry;

                this.MakeThumbnail(data);

                this.State = PageState.Downloaded;

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// A null proposal falls back to 800; any given value, such as 1024, is used unchanged.
        /// </summary>
        private int GetResolution(int? proposedResolution)
        {
            if (proposedResolution != null)
            {
                return proposedResolution.Value;
            }
        
            return 800;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool CanBeCleared()
        {
            return (this.State == PageState.Downloaded);
        }
    }
}
