/*
 * Represents a page that is known only by id and title. Its state is fixed to Missing, it reports
 * itself as discovered, has no signature, cannot be cleared, holds no loaded image widths and
 * yields no download elements. Opening an image at any width gives an empty read-only stream
 * rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Draridex.AlsaliaDownloader.Business
{
    [Serializable]
    internal class MissingPage
        : IPage
    {
        public MissingPage(String id, String title, PageFlags flags)
        {
            Id = id;
            Title = title;
            State = PageState.Missing;
            Flags = flags;
        }

        #region IPage Members
        public String Id
        {
            get;
            private set;
        }
        public String Title
        {
            get;
            private set;
        }
        public PageState State
        {
            get;
            private set;
        }
        public PageFlags Flags
        {
            get;
            private set;
        }
        public Boolean CanBeCleared()
        {
            return false;
        }
        public Boolean HasSignature()
        {
            return false;
        }
        public Boolean IsDiscovered()
        {
            return true;
        }
        public Int32[] GetLoadedImagesWidths()
        {
            return new Int32[] {};
        }
        public Stream OpenImageStream(Int32 width)
        {
            return new MemoryStream(new Byte[] {}, false);
        }
        public IEnumerable<IDownloadElement> GetDownloadElements(Int32? resolution)
        {
            return Enumerable.Empty<IDownloadElement>();
        }
        public override Int32 GetHashCode()
        {
            return Id.GetHashCode();
        }
        /// <summary>
        /// Equality compares only Id against any IPage, so a MissingPage equals a page of another
        /// type with the same Id. GetHashCode also uses only Id, which must not be null or hashing
        /// throws.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            IPage page = obj as IPage;

            return (page != null) && (Id == page.Id);
        }
        #endregion
    }
}
