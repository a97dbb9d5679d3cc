/*
 * A book named by its code that is filled in from the replies its download targets bring back. The
 * front-page reply sets the title, attribution, flags and the full page list. Each page-info reply
 * marks pages discovered, adds signatures, adds pages the book did not list, and can turn the
 * asked page into a missing one. Build binds these callbacks into a new BookTargets, and it runs
 * again after deserialization because the targets and counts are not saved. The page list is
 * swapped or edited only under the instance lock, and readers get a copy through GetPages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using Draridex.AlsaliaDownloader.Aspects;
using Draridex.AlsaliaDownloader.Business.Extensions;
using Draridex.AlsaliaDownloader.Business.Structures;
using Draridex.AlsaliaDownloader.Business.Targets.Download;
using Draridex.AlsaliaDownloader.Extensions;
using Draridex.AlsaliaDownloader.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Draridex.AlsaliaDownloader.Business
{
    /// <summary>
    /// A book's code, description and pages in book order. The replies its download targets bring
    /// are handed back to it, and fill it. Synchronized members lock on the instance.
    /// </summary>
    [Serializable]
    [Bindable]
    [PropertyChanged.AddINotifyPropertyChangedInterface]
    public class Book
    {
        /// <summary>
        /// Marker searched for in the front-page text; the JSON arguments read by OnBookComplete
        /// start right after it.
        /// </summary>
        private const String BookScriptCall = "_OC_Run(";

        /// <summary>
        /// Captures the first "sig" query parameter's value, up to the next "&amp;" or the end; for
        /// example "?id=1&amp;sig=a%2Bb&amp;w=2" gives "a%2Bb", which GetSignature unescapes to
        /// "a+b".
        /// </summary>
        private static readonly Regex SignatureExpression = new Regex(@"[?&]sig=([^&]*)");

        private readonly ITransientStorage transientStorage;
        /// <summary>
        /// For each download task id, the ids of pages whose info replies were handled.
        /// OnPageSignatureComplete fills it and IsCollected reads it, both under the instance lock;
        /// it is saved with the book.
        /// </summary>
        private readonly IDictionary<Guid, List<String>> collectedPages = new Dictionary<Guid, List<String>>();
        /// <summary>
        /// Replaced as a whole or edited in place only while the instance lock is held; GetPages
        /// hands out copies.
        /// </summary>
        private List<IPage> pages = new List<IPage>();

        /// <summary>
        /// Holds callbacks into this instance, so it is not saved and Build recreates it.
        /// </summary>
        [NonSerialized]
        private BookTargets targets;

        [NonSerialized]
        private BookInformations informations;

        /// <summary>
        /// Instances come only from FromCode or deserialization, and both paths end in Build.
        /// </summary>
        private Book(ITransientStorage transientStorage, String code)
        {
            this.transientStorage = transientStorage;
            this.Code = code;
            this.Build();
        }

        [field: NonSerialized]
        public event EventHandler NumberOfPagesChanged;

        public String Code { get; private set; }

        public String Title { get; private set; }

        public String Attribution { get; private set; }

        public BookFlags Flags { get; private set; }

        public BookTargets Targets
        {
            get { return this.targets; }
        }

        public BookInformations Informations
        {
            get { return this.informations; }
        }

        public static Book FromCode(ITransientStorage transientStorage, String code)
        {
            return new Book(transientStorage, code);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public IPage[] GetPages()
        {
            return this.pages.ToArray();
        }

        /// <summary>
        /// Pages whose outermost category code is listed, grouped in the order of the codes and in
        /// book order within a group.
        /// </summary>
        public IEnumerable<IPage> GetPages(IEnumerable<String> categoryCodes)
        {
            // One snapshot, so every code is matched against the same list even if a reply
            // replaces it meanwhile.
            var pages = this.GetPages();

            return categoryCodes
                .SelectMany(code => pages.Where(page => GetOutermostCategoryCode(page) == code))
                .ToArray();
        }

        public void ClearPage(IPage page)
        {
            // Matched by Equals against a snapshot; a matching page that is not a Page is left
            // untouched.
            var actualPage = this.GetPages().OfType<Page>().FirstOrDefault(x => x.Equals(page));

            if (actualPage != null)
            {
                actualPage.Clear();
            }
        }

        [PropertyChanged.SuppressPropertyChangedWarnings]
        protected virtual void OnNumberOfPagesChanged()
        {
            if (this.NumberOfPagesChanged != null)
            {
                this.NumberOfPagesChanged(this, EventArgs.Empty);
            }
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Deserialization skips the constructor, so without this call Targets and Informations
            // would stay null.
            this.Build();
        }

        private void Build()
        {
            // BookTargets calls these bound methods with reply bytes and page checks, so they act
            // on this instance's state.
            this.targets = new BookTargets(this, this.OnBookComplete, this.OnPageSignatureComplete, this.IsRequired, this.IsCollected);
            this.informations = new BookInformations(this);
        }

        private static String GetOutermostCategoryCode(IPage page)
        {
            var category = page.GetCategory();

            // Walks Owner links up to the root; a page in category "B" owned by "A" gives "A".
            while ((category != null) && (category.Owner != null))
            {
                category = category.Owner;
            }

            return (category == null) ? null : category.Code;
        }

        private static String GetSignature(JsonPage page)
        {
            // A page with no source has no signature.
            var match = (page.Source == null) ? Match.Empty : SignatureExpression.Match(page.Source);

            return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : null;
        }

        #region Callbacks

        /// <summary>
        /// Reads the first two arguments of the front page's script call: the page list and the
        /// book's description. Refuses data that holds neither or lists no page.
        /// </summary>
        private Boolean OnBookComplete(Byte[] data)
        {
            JsonBook book;
            JsonBookInfo info;

            try
            {
                var text = Encoding.UTF8.GetString(data);
                // The search is ordinal, and text without the marker is refused.
                var start = text.IndexOf(BookScriptCall, StringComparison.Ordinal);
                if (start < 0)
                {
                    return false;
                }

                // Prepending "[" makes the arguments after the marker read like a JSON array. The
                // first Read gives the array start and the second the first object, which
                // JObject.Load consumes; the next Read moves to the second object.
                using (var reader = new JsonTextReader(new StringReader("[" + text.Substring(start + BookScriptCall.Length))))
                {
                    reader.Read();
                    reader.Read();
                    book = JObject.Load(reader).ToObject<JsonBook>();
                    reader.Read();
                    info = JObject.Load(reader).ToObject<JsonBookInfo>();
                }
            }
            catch (Exception)
            {
                // Malformed JSON or fewer than two objects refuses the data without changing the
                // book.
                return false;
            }

            if ((book.Pages == null) || (!book.Pages.Any()))
            {
                return false;
            }

            // The description and page list are set under the same instance lock that the
            // synchronized GetPages and IsCollected take, so readers never see a half-filled book.
            lock (this)
            {
                this.Title = info.Title;
                this.Attribution = info.Attribution;
                this.Flags = info.FullView ? BookFlags.FullView : BookFlags.None;
                // Any earlier list is discarded; the pages keep the reply's order, and only the
                // page whose id equals the table-of-contents id gets that flag.
                this.pages = book.Pages
                    .Select(x => this.CreatePage(x, x.Id == info.TableOfContentsPage))
                    .Cast<IPage>()
                    .ToList();
            }

            // Raised after the lock is released.
            this.OnNumberOfPagesChanged();

            return true;
        }

        private Page CreatePage(JsonPage data, Boolean isTableOfContents)
        {
            var page = new Page(this.transientStorage, this, data.Id) { Title = data.Title };
            var signature = GetSignature(data);

            page.SetContentPage();
            if (isTableOfContents)
            {
                page.SetTableOfContents();
            }

            // A page that arrives signed is marked discovered at once, so the metadata check does
            // not ask for its info.
            if (signature != null)
            {
                page.SetSignature(signature);
                page.SetDiscovered();
            }

            return page;
        }

        /// <summary>
        /// Every page of the reply is discovered and signed unless it has a signature; pages the
        /// book did not list are added where the reply puts them. The asked page, unless it is
        /// already signed or downloaded, becomes missing when the reply gives it no image source.
        /// </summary>
        private Boolean OnPageSignatureComplete(PageSignature element, String pageId, Byte[] data)
        {
            JsonBook reply;

            try
            {
                reply = JsonConvert.DeserializeObject<JsonBook>(Encoding.UTF8.GetString(data));
            }
            catch (Exception)
            {
                return false;
            }

            if ((reply == null) || (reply.Pages == null))
            {
                return false;
            }

            var changed = false;

            lock (this)
            {
                // The first reply for a task creates that task's list.
                if (!this.collectedPages.ContainsKey(element.TaskId))
                {
                    this.collectedPages.Add(element.TaskId, new List<String>());
                }

                // The asked id is recorded even if the reply does not list it, so IsCollected
                // reports it as collected for this task.
                this.collectedPages[element.TaskId].Add(pageId);

                var replied = new List<IPage>();
                foreach (var item in reply.Pages.Where(x => x.Id != null))
                {
                    // Looked up by id in the current list; an unknown id becomes a new page and
                    // sets changed so the event is raised.
                    var page = this.pages.FirstOrDefault(x => x.Id == item.Id);
                    if (page == null)
                    {
                        page = new Page(this.transientStorage, this, item.Id) { Title = item.Title };
                        changed = true;
                    }

                    var actualPage = page as Page;
                    var signature = GetSignature(item);
                    if (actualPage != null)
                    {
                        actualPage.SetDiscovered();
                        // A signature already held is kept; only unsigned pages take the reply's
                        // signature.
                        if ((signature != null) && (!actualPage.HasSignature()))
                        {
                            actualPage.SetSignature(signature);
                        }
                    }

                    replied.Add(page);
                }

                this.pages = this.pages.Merge(replied).ToList();

                var askedIndex = this.pages.FindIndex(x => x.Id == pageId);
                var asked = reply.Pages.FirstOrDefault(x => x.Id == pageId);
                // The asked page turns missing when the reply omits it or lists it without a
                // source. For example, asking for "P5" and getting it without "sig" replaces it,
                // unless it is already missing, downloaded or signed.
                if ((askedIndex >= 0) && ((asked == null) || (GetSignature(asked) == null)))
                {
                    var askedPage = this.pages[askedIndex];
                    if ((askedPage.State != PageState.Missing) && (askedPage.State != PageState.Downloaded) && !askedPage.HasSignature())
                    {
                        // Replaced at the same index with the same id, title and flags, so book
                        // order holds.
                        this.pages[askedIndex] = new MissingPage(askedPage.Id, askedPage.Title, askedPage.Flags);
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                this.OnNumberOfPagesChanged();
            }

            return true;
        }

        private Boolean IsRequired(IPage page)
        {
            // Only pages neither downloaded nor missing still count as required.
            return (page.State != PageState.Downloaded) && (page.State != PageState.Missing);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private Boolean IsCollected(IPage page, Guid taskId)
        {
            // A task with no handled replies has no entry, so the key check comes first.
            return this.collectedPages.ContainsKey(taskId) && this.collectedPages[taskId].Contains(page.Id);
        }

        #endregion
    }
}
