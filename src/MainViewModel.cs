/*
 * Holds the data behind the reader screens. MainViewModel, reached through App.ViewModel, reads a
 * stylesheet from a resource. On LoadData it also adds a fixed forum list and the saved favorites.
 * PostViewModel fetches one thread page over HTTP, rewriting its URL for the current page index
 * and the author-only filter. It then cuts the post and reply blocks out of the returned HTML by
 * matching div tags, wraps them with that stylesheet into a standalone page, and publishes the
 * result and page count through bound properties on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Net;

namespace MopReader
{
    public class PostViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// An empty PostContent marks a post not yet loaded, which LoadPost checks. Pages start at
        /// index 0 with a count of 1 until a page count is parsed.
        /// </summary>
        public PostViewModel()
        {
            PostContent = string.Empty;
            PostCount = string.Empty;
            IsAuthorOnly = false;
            CurrentPageIndex = 0;
            PageCount = 1;
        }

        /// <summary>
        /// Address of the thread's first page; LoadPost derives other pages' addresses from it.
        /// </summary>
        public string Url { get; set; }

        public Color BkColor { get; set; }
        public Color ForegroundColor { get; set; }

        public string PostCount { get; set; }

        /// <summary>
        /// When set, LoadPost appends ?only=1 to the request address.
        /// </summary>
        public bool IsAuthorOnly { get; set; }

        private string _Title;
        public string Title
        {
            get { return _Title; }
            set
            {
                if (value != _Title)
                {
                    _Title = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }

        private int _PageCount;
        public int PageCount
        {
            get { return _PageCount; }
            set
            {
                if (value != _PageCount)
                {
                    _PageCount = value;
                    NotifyPropertyChanged("PageCount");
                }
            }
        }

        private int _CurrentPageIndex;
        public int CurrentPageIndex
        {
            get { return _CurrentPageIndex; }
            set
            {
                if (value != _CurrentPageIndex)
                {
                    _CurrentPageIndex = value;
                    NotifyPropertyChanged("CurrentPageIndex");
                }
            }
        }

        private string _PostContent;
        public string PostContent
        {
            get { return _PostContent; }
            set
            {
                if (value != _PostContent)
                {
                    _PostContent = value;
                    NotifyPropertyChanged("PostContent");
                }
            }
        }

        private bool _IsLoading = false;
        public bool IsLoading
        {
            get { return _IsLoading; }
            set
            {
                if (value != _IsLoading)
                {
                    _IsLoading = value;
                    NotifyPropertyChanged("IsLoading");
                }
            }
        }

        private bool _IsLoadError;
        public bool IsLoadError
        {
            get { return _IsLoadError; }
            set
            {
                if (value != _IsLoadError)
                {
                    _IsLoadError = value;
                    NotifyPropertyChanged("IsLoadError");
                }
            }
        }

        /// <summary>
        /// Starts an asynchronous fetch of the current page; the result arrives later in
        /// ResponseCallback. Without isForceLoad, the call does nothing if content is already
        /// loaded or a fetch is in flight, so repeated calls are cheap; pass true to fetch again
        /// regardless.
        /// </summary>
        public void LoadPost(bool isForceLoad = false)
        {
            if (PostContent != string.Empty && isForceLoad == false)
                return;

            if (IsLoading == true && isForceLoad == false)
                return;

            IsLoading = true;
            IsLoadError = false;

            string urlPage = Url;
            // Page 0 uses Url as is. For other pages the segment between the last two slashes is
            // replaced by the page index. With Url a/b/0/55.html and CurrentPageIndex 3, part2 is
            // the slash before 55.html and part1 the slash before 0, giving a/b/3/55.html. A Url
            // with fewer than two slashes is used unchanged.
            if (CurrentPageIndex != 0)
            {
                int part1 = -1;
                int part2 = -1;
                for (int i = Url.Length - 1; i >= 0; i--)
                {
                    if (Url[i] == '/')
                    {
                        if (part2 == -1)
                            part2 = i;
                        else if (part1 == -1)
                        {
                            part1 = i;
                            break;
                        }
                    }
                }

                if (part1 != -1 && part2 != -1)
                {
                    urlPage = Url.Substring(0, part1 + 1) + CurrentPageIndex + Url.Substring(part2);
                }
            }

            // The filter is appended after the page rewrite, so the slash search never sees the
            // query string.
            urlPage = this.IsAuthorOnly ? urlPage + "?only=1" : urlPage;
            var ro = WebRequest.Create(urlPage);
            // To appear our app is a real IE
            WebHeaderCollection webheaders = new WebHeaderCollection();
            webheaders[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (compatible; MSIE 9.0; Windows Phone OS 7.5; Trident/5.0; IEMobile/9.0;)";
            ro.Headers = webheaders;

            // The request itself is passed as state so the callback can finish it.
            ro.BeginGetResponse(new AsyncCallback(ResponseCallback), ro);
        }

        /// <summary>
        /// Runs on a background thread. Parsing happens here, and every change to a bound property
        /// is marshalled to the dispatcher, so the UI thread only assigns results.
        /// </summary>
        private void ResponseCallback(IAsyncResult result)
        {

            WebResponse response = null;
            try
            {
                var req = (HttpWebRequest)result.AsyncState;
                response = req.EndGetResponse(result);
            }
            catch
            {
                // Any failure to get a response ends the load with IsLoadError set and nothing
                // else changed. This includes the WebException thrown for HTTP error statuses.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        IsLoadError = true;
                        IsLoading = false;
                        return;
                    });

                return;
            }

            using (var stream = response.GetResponseStream())
            {
                stream.Seek(0, System.IO.SeekOrigin.Begin);

                string content = null;
                using (StreamReader reader = new StreamReader(stream))
                {
                    content = reader.ReadToEnd();
                }
                // Both parsers work on the whole raw page. The page count keeps its default of 1
                // when nothing is parsed.
                string postContent = ParsePost(content);
                int nPageCount = 1;
                bool fFoundPageCount = ParsePageCount(content, ref nPageCount);

                var uiThread = Deployment.Current.Dispatcher;
                uiThread.BeginInvoke(() =>
                    {
                        IsLoading = false;
                        IsLoadError = false;

                        if (postContent != null)
                        {
                            PostContent = postContent;

                            // PageCount changes only together with new content.
                            if (fFoundPageCount)
                                PageCount = nPageCount;
                        }
                    });
            }
        }

        /// <summary>
        /// Finds the marker text ending in &lt;/a&gt;, walks backwards to the two nearest slashes
        /// before it, and reads the number between them as the last page index. The count is that
        /// plus one because indices start at 0. For .../t/7/55.html followed by the marker, part2
        /// is the slash before 55.html and part1 the slash before 7, so nPageCount becomes 8.
        /// Returns false only when the marker is absent; if the number can't be parsed, nPageCount
        /// keeps the caller's value.
        /// </summary>
        bool ParsePageCount(string content, ref int nPageCount)
        {
            var indexOfBlockEnd = content.IndexOf("尾页</a>");
            if (indexOfBlockEnd == -1)
                return false;

            int part1 = -1;
            int part2 = -1;
            for (int i = indexOfBlockEnd - 1; i >= 0; i--)
            {
                if (content[i] == '/')
                {
                    if (part2 == -1)
                        part2 = i;
                    else if (part1 == -1)
                    {
                        part1 = i;
                        break;
                    }
                }
            }

            if (part1 != -1 && part2 != -1)
            {
                string pageNum = content.Substring(part1 + 1, part2 - part1 - 1);
                int nLastPageIndex;
                if (int.TryParse(pageNum, out nLastPageIndex))
                    nPageCount = nLastPageIndex + 1;
            }

            return true;
        }

        /// <summary>
        /// Builds a complete HTML document: a viewport meta tag, the shared stylesheet inline, then
        /// the author block, main post and replies inside one wrapper div. A null block adds
        /// nothing, since concatenating null yields empty text. Only when the main post and the
        /// replies are both missing is a failure message written instead.
        /// </summary>
        string ParsePost(string content)
        {
            string header = "<html><meta name=\"viewport\" content=\"width=480, user-scalable=no\"/>";
            header += "<style>" + App.ViewModel.PostStyle + "</style>";

            header += "<body><div class=\"nrarea\">";
            var title = ParsePostAuthor(content);
            var body = ParsePostMain(content);
            var reply = ParsePostReply(content);

            if (body == null && reply == null)
            {
                // 哎，解析失败;
                header += "Parse网页失败 :( 请通知程序作者";
            }
            else
            {
                header = header + title + body + reply;
            }

            header += "</div></body></html>";
            return ConvertExtendedASCII(header);
        }

        /// <summary>
        /// Replaces each character above 0x7F with a decimal character reference, so the result is
        /// plain ASCII that reads the same whatever encoding is assumed. For example U+4E2D becomes
        /// &amp;#20013;.
        /// </summary>
        static string ConvertExtendedASCII(string HTML)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            char[] chars = HTML.ToCharArray();
            // Eight characters is the longest replacement, &#65535;, so this capacity always
            // suffices.
            builder.EnsureCapacity(chars.Length * 8);
            foreach (var c in chars)
            {
                if (Convert.ToInt32(c) > 0x7F)
                {
                    builder.Append("&#");
                    builder.Append(Convert.ToInt32(c));
                    builder.Append(";");
                }
                else
                {
                    builder.Append(c);
                }
            }

            string result = builder.ToString();
            
            return result;
        }

        /// <summary>
        /// Cuts out the main post, from the div whose class starts with tznrP through its matching
        /// close tag. Returns null if that div is not found.
        /// </summary>
        private string ParsePostMain(string postContent)
        {
            var indexOfTZNRDivBlock = postContent.IndexOf("<div class=\"tznrP\"");
            if (indexOfTZNRDivBlock == -1)
                return null;

            int nEndOfThisDiv = 0;
            return GetOnePost(indexOfTZNRDivBlock, postContent, ref nEndOfThisDiv);
        }

        /// <summary>
        /// Cuts out the inner div that follows the first xxL div. Searching from the xxL position
        /// means an earlier inner div is ignored.
        /// </summary>
        private string ParsePostAuthor(string postContent)
        {
            var indexOfTZNRDivBlock = postContent.IndexOf("<div class=\"xxL\">");
            if (indexOfTZNRDivBlock == -1)
                return null;


            var indexOfInnerDiv = postContent.IndexOf("<div class=\"inner\">", indexOfTZNRDivBlock);
            if (indexOfInnerDiv == -1)
                return null;

            int nEndOfThisDiv = 0;
            return GetOnePost(indexOfInnerDiv, postContent, ref nEndOfThisDiv);
        }

        //
        // return the post from the start of the "div" for post, 
        //
        private string GetOnePost(int nStartIndex, string postContent, ref int nEndOfPost)
        {
            // Matches div tags by counting: each closing tag found is paired with the next opening
            // tag after the start. When no further opening tag comes before the current closing
            // tag, that closing tag ends the block. For <div a><div b></div></div> starting at 0,
            // the first close at 14 has the inner open at 7 before it, so the search goes on. The
            // close at 20 has no open before it, so the block is characters 0 to 25.
            int indexOfOpenDiv = -1;
            int indexOfCloseDiv = -1;

            int nPartOfClosingTag = nStartIndex;
            int nPartOfOpeningTag = nStartIndex;
            while (true)
            {
                // Both tag prefixes are matched ignoring case, so upper-case DIV tags count too.
                indexOfOpenDiv = postContent.IndexOf("</di", nPartOfClosingTag, StringComparison.CurrentCultureIgnoreCase);
                if (indexOfOpenDiv == -1)
                {
                    break;
                }

                // The index now points at the d of div; adding four later spans div>, so the whole
                // closing tag is included.
                indexOfOpenDiv += 2;
                indexOfCloseDiv = indexOfOpenDiv;
                var nPartOfAnotherOpeningTag = postContent.IndexOf("<di", nPartOfOpeningTag + "<di".Length, StringComparison.CurrentCultureIgnoreCase);
                if (nPartOfAnotherOpeningTag == -1 || nPartOfAnotherOpeningTag > indexOfOpenDiv)
                {
                    break;
                }

                nPartOfClosingTag = indexOfOpenDiv + "</di".Length;
                nPartOfOpeningTag = nPartOfAnotherOpeningTag + "<di".Length;
            }

            // Stays -1 only when no closing tag exists after the start.
            if (indexOfCloseDiv == -1)
            {
                // cannot find the close div
                return null;
            }

            // Reports where the block ends so callers can resume searching after it.
            nEndOfPost = indexOfCloseDiv + "</di".Length;
            return postContent.Substring(nStartIndex, indexOfCloseDiv + "</di".Length - nStartIndex);
        }

        //
        // Find all replies, and return the string which compose all of those replies
        // 
        private string ParsePostReply(string postContent)
        {
            System.Text.StringBuilder funcString = new System.Text.StringBuilder();
            // The joined replies are disjoint pieces of the page, so the page's length bounds
            // their total.
            funcString.EnsureCapacity(postContent.Length);

            var indexOfTZHFPDivBlock = postContent.IndexOf("\"tzhfP");
            if (indexOfTZHFPDivBlock == -1)
                return null;


            int nCurrentPart = 0;
            // Stepping back 11 characters, the length of <div class=, puts the start on the
            // opening <div of the reply block. This relies on the tag being written exactly that
            // way.
            string findString = GetOnePost(indexOfTZHFPDivBlock - 11, postContent, ref nCurrentPart);
            if (findString == null)
                return null;

            funcString.Append(findString);

            // Each search resumes at the end of the previous reply, so replies are appended in
            // page order and none twice. The loop stops at the first reply without a closing tag.
            while (true)
            {
                indexOfTZHFPDivBlock = postContent.IndexOf("\"tzhfP", nCurrentPart);
                if (indexOfTZHFPDivBlock == -1)
                    break;

                findString = GetOnePost(indexOfTZHFPDivBlock - 11, postContent, ref nCurrentPart);
                if (findString == null)
                    break;

                funcString.Append(findString);

            }

            return funcString.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)

        {
            // Copying to a local keeps the handler from turning null between the check and the
            // call if a subscriber leaves on another thread.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Model behind the front page, reached as App.ViewModel. PostViewModel also reads its
    /// stylesheet from here.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        public string PostStyle
        {
            get;
            private set;
        }

        public CacheManager Cache
        {
            get;
            private set;
        }

        public FavoritesViewModel FavoritesItems
        {
            get;
            private set;
        }

        /// <summary>
        /// Background for alternating rows: the first, third, fifth and seventh forums use it, the
        /// others white.
        /// </summary>
        Color HighlightItemColor = Color.FromArgb(255, 232, 232, 232);

        public MainViewModel()
        {
            this.ForumItems = new ObservableCollection<ForumViewModel>();
            // The stylesheet is read once here and then inlined into every page ParsePost builds.
            this.PostStyle = LoadStyle();
            this.Cache = new CacheManager();
            this.FavoritesItems = new FavoritesViewModel();
        }

        private string LoadStyle()
        {
            Uri uri = new Uri("MopReader;component/Res/readsub-min.css", UriKind.Relative);
            using (StreamReader sr = new StreamReader(Application.GetResourceStream(uri).Stream))
            {
                string style = sr.ReadToEnd();
                return style;
            }
        }

        public ObservableCollection<ForumViewModel> ForumItems
        {
            get;
            private set;
        }

        public bool IsDataLoaded
        {
            get;
            private set;
        }

        /// <summary>
        /// Adds the forums on every call, so callers check IsDataLoaded first.
        /// </summary>
        public void LoadData()
        {
            this.ForumItems.Add(new ForumViewModel() { Name = "大杂烩", Url = "http://dzh.mop.com/index.do", BkColor = HighlightItemColor });
            this.ForumItems.Add(new ForumViewModel() { Name = "大小姐", Url = "http://dzh.mop.com/ladyclub", BkColor = Colors.White });
            this.ForumItems.Add(new ForumViewModel() { Name = "汽车烩", Url = "http://dzh.mop.com/autoclub", BkColor = HighlightItemColor });
            this.ForumItems.Add(new ForumViewModel() { Name = "贴图区", Url = "http://dzh.mop.com/picarea", BkColor = Colors.White });
            this.ForumItems.Add(new ForumViewModel() { Name = "原创区", Url = "http://dzh.mop.com/book", BkColor = HighlightItemColor });
            this.ForumItems.Add(new ForumViewModel() { Name = "小白区", Url = "http://dzh.mop.com/newbie", BkColor = Colors.White });
            this.ForumItems.Add(new ForumViewModel() { Name = "人肉搜索", Url = "http://dzh.mop.com/renrou", BkColor = HighlightItemColor});

            this.FavoritesItems.LoadFavorites();

            this.IsDataLoaded = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
