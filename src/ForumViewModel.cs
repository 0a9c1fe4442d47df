/*
 * Downloads one forum's listing page and turns its HTML into two bound lists of posts. RefreshData
 * starts an asynchronous request to Url; ResponseCallback, running off the UI thread, reads the
 * body and hands it to ParsePosts, which cuts it into <li> chunks and tries three markup patterns
 * on each, the first two filling the hot list and the third the normal list. Results are built
 * into fresh collections and swapped in through the dispatcher, along with the final IsLoading and
 * IsLoadError values. IsLoading also keeps a second refresh from starting while one is in flight.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace MopReader
{
    public class ForumViewModel : INotifyPropertyChanged
    {
        public string Name { get; set; }
        /// <summary>
        /// Address of the listing page that RefreshData requests; it has to be set before the first
        /// refresh.
        /// </summary>
        public string Url { get; set; }
        public Color BkColor { get; set; }
        #region HotPostItems model

        /// <summary>
        /// Holds the items matched by the first two markup patterns; a successful refresh replaces
        /// the whole collection.
        /// </summary>
        private ObservableCollection<PostViewModel> _HotPostItems;
        /// <summary>
        /// 热门的帖子列表
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<PostViewModel> HotPostItems
        {
            get
            {
                return _HotPostItems;
            }
            set
            {
                if (value != _HotPostItems)
                {
                    _HotPostItems = value;
                    NotifyPropertyChanged("HotPostItems");
                }
            }
        }
        #endregion

        #region NormalPostItems model
        /// <summary>
        /// Holds the items matched by the third pattern, which also carry a post count.
        /// </summary>
        private ObservableCollection<PostViewModel> _NormalPostItems;
        /// <summary>
        /// 热门论坛的帖子列表
        /// </summary>
        public ObservableCollection<PostViewModel> NormalPostItems
        {
            get
            {
                return _NormalPostItems;
            }
            set
            {
                if (value != _NormalPostItems)
                {
                    _NormalPostItems = value;
                    NotifyPropertyChanged("NormalPostItems");
                }
            }
        }
        #endregion

        /// <summary>
        /// Shading for items at even positions (0, 2, 4...) in each list; items at odd positions
        /// get white.
        /// </summary>
        private Color HighlightItemColor = Color.FromArgb(255, 232, 232, 232);
        public ForumViewModel()
        {
            // Both lists start empty rather than null, so bindings and Count checks have a
            // collection before the first load.
            this.HotPostItems = new ObservableCollection<PostViewModel>();
            this.NormalPostItems = new ObservableCollection<PostViewModel>();
        }

        /// <summary>
        /// True from RefreshData until the callback's dispatched update runs; RefreshData returns
        /// early while it is set, so at most one request is in flight.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return _IsLoading;
            }
            set
            {
                if (value != _IsLoading)
                {
                    _IsLoading = value;
                    NotifyPropertyChanged("IsLoading");
                }
            }
        }

        /// <summary>
        /// Set when getting the response or parsing it fails; cleared when a refresh starts and
        /// when one succeeds.
        /// </summary>
        public bool IsLoadError
        {
            get
            {
                return _IsLoadError;
            }
            set
            {
                if (value != _IsLoadError)
                {
                    _IsLoadError = value;
                    NotifyPropertyChanged("IsLoadError");
                }
            }
        }

        #region Private Methods

        /// <summary>
        /// Returns at once, and the outcome arrives later through ResponseCallback. IsLoading is
        /// set on the caller's thread before the request starts.
        /// </summary>
        public void RefreshData()
        {
            if (IsLoading)
            {
                return;
            }
            IsLoading = true;
            IsLoadError = false;
            WebRequest webRequest = WebRequest.Create(this.Url);
            WebHeaderCollection webHeaders = new WebHeaderCollection();
            // Each request carries this mobile browser user-agent string; the header collection is
            // replaced, not merged.
            webHeaders[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (compatible; MSIE 9.0; Windows Phone OS 7.5; Trident/5.0; IEMobile/9.0;)";
            webRequest.Headers = webHeaders;
            // The request itself is passed as state so the callback can end the same request.
            webRequest.BeginGetResponse(new AsyncCallback(ResponseCallback), webRequest);
        }

        /// <summary>
        /// Runs on a background thread, so each property change is posted to the UI dispatcher
        /// instead of being made here.
        /// </summary>
        private void ResponseCallback(IAsyncResult result)
        {
            WebResponse response = null;
            try
            {
                // The cast expects Url to yield an HTTP request; a failure here, or any error from
                // EndGetResponse such as an HTTP error status, lands in the catch below.
                HttpWebRequest request = (HttpWebRequest)result.AsyncState;
                response = request.EndGetResponse(result);
            }
            catch 
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        IsLoadError = true;
                        IsLoading = false;
                    });
                return;
            }
            Stream streamNews = response.GetResponseStream();
            try
            {
                // Parsing fills new collections off the UI thread; the bound collections are only
                // replaced inside the dispatched callback.
                ObservableCollection<PostViewModel> hotPostItems = new ObservableCollection<PostViewModel>();
                ObservableCollection<PostViewModel> normalPostItems = new ObservableCollection<PostViewModel>();
                ParsePosts(streamNews, ref hotPostItems, ref normalPostItems);
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    IsLoading = false;
                    IsLoadError = false;
                    // A page that yields no items leaves the previous list in place instead of
                    // clearing it, and still counts as success.
                    if (hotPostItems.Count > 0)
                    {
                        this.HotPostItems = hotPostItems;
                    }

                    if (normalPostItems.Count > 0)
                    {
                        this.NormalPostItems = normalPostItems;
                    }
                });
            }
            catch
            {
                // A page that fails to parse ends the load as a failed download does, so a later
                // RefreshData may retry.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        IsLoadError = true;
                        IsLoading = false;
                    });
            }
            finally
            {
                if (streamNews != null)
                {
                    streamNews.Dispose();
                }
            }
        }

        /// <summary>
        /// 解析帖子列表
        /// </summary>
        /// <param name="streamNews"></param>
        private void ParsePosts(Stream streamNews, ref ObservableCollection<PostViewModel> hotPostItems, ref ObservableCollection<PostViewModel> normalPostItems)
        {
            // Rewinds before reading; a stream that cannot seek throws here, and the caller's
            // catch turns that into IsLoadError.
            streamNews.Seek(0, SeekOrigin.Begin);
            using (StreamReader reader = new StreamReader(streamNews))
            {
                string body = reader.ReadToEnd();
                int startIndex = 0;
                int endIndex = 0;
                // Cuts the body into chunks, each running from a "<li " to the first "</li>" after
                // it, and resumes the search at that "</li>". "<li a>x</li><li b>y</li>" gives two
                // chunks, and a nested list ends its outer chunk at the inner "</li>". The loop
                // stops once either marker is missing.
                do
                {
                    startIndex = body.IndexOf("<li ", endIndex);
                    if (startIndex != -1)
                    { 
                        endIndex = body.IndexOf("</li>", startIndex);
                        if (endIndex != -1)
                        {
                            string postItem = body.Substring(startIndex, endIndex + "</li>".Length - startIndex);
                            TryParsePostItem(ref hotPostItems, ref normalPostItems, postItem);
                        }
                    }
                } while (startIndex != -1 && endIndex != -1);
            }
        }

        /// <summary>
        /// The first pattern that matches wins, so no chunk is added to both lists, and only the
        /// third pattern feeds the normal list.
        /// </summary>
        private void TryParsePostItem(ref ObservableCollection<PostViewModel> hotPostItems,ref ObservableCollection<PostViewModel> normalPostItems, string postItem)
        {
            if (TryParsePostItemStyle1(hotPostItems, postItem))
                return;
            if (TryParsePostItemStyle2(hotPostItems, postItem))
                return;
            TryParsePostItemStyle3(normalPostItems, postItem);
        }

        private bool TryParsePostItemStyle1(ObservableCollection<PostViewModel> newItems, string postItem)
        {
            // Only the text from this div onward is searched, so the link and the color must
            // follow it within the chunk.
            int startIndex = postItem.IndexOf("<div class=\"jdwz\">");
            if (startIndex == -1)
                return false;
            postItem = postItem.Substring(startIndex);
            string url = null;
            string title = null;
            
            if (ParseAHref(ref url, ref title, postItem))
            {
                Color foreColor = ParseForegroundColor(postItem);
                // Uses the count before adding, so in a fresh list the first hot item gets the
                // highlight and the next one white.
                Color bkColor = (newItems.Count % 2 == 0 ? HighlightItemColor : Colors.White);
                newItems.Add(new PostViewModel()
                {
                    Title = title,
                    Url = url,
                    BkColor = bkColor,
                    ForegroundColor = foreColor
                });
            }
            else
            {
                return false;
            }
            return true;
        }

        private Color ParseForegroundColor(string postItem)
        {
            Color foreColor = Colors.Black;
            // Only the first inline color style in the chunk counts; without one the text stays
            // black.
            int ColorIndex = postItem.IndexOf("style=\"color:");
            if (ColorIndex != -1)
            {
                int ColorEndIndex = postItem.IndexOf("\"", ColorIndex + "style=\"color:".Length);
                if (ColorEndIndex != -1)
                {
                    string foreColorStr = postItem.Substring(ColorIndex + "style=\"color:".Length, ColorEndIndex - ColorIndex - "style=\"color:".Length);
                    // The last six characters before any trailing ';' are read as RRGGBB, so
                    // "#FF0000", "FF0000" and "#FF0000;" all give red. "#f00" is shorter than six
                    // and stays black, and so do non-hex characters.
                    foreColorStr = foreColorStr.TrimEnd(';', ' ');
                    if (foreColorStr.Length >= 6)
                    {
                        string r = foreColorStr.Substring(foreColorStr.Length - 6, 2);
                        string g = foreColorStr.Substring(foreColorStr.Length - 4, 2);
                        string b = foreColorStr.Substring(foreColorStr.Length - 2, 2);
                        byte rb, gb, bb;
                        if (byte.TryParse(r, System.Globalization.NumberStyles.HexNumber, null, out rb) &&
                            byte.TryParse(g, System.Globalization.NumberStyles.HexNumber, null, out gb) &&
                            byte.TryParse(b, System.Globalization.NumberStyles.HexNumber, null, out bb))
                        {
                            foreColor = Color.FromArgb(255, rb, gb, bb);
                        }
                    }
                }
            }
            return foreColor;
        }

        /// <summary>
        /// Reads the first href attribute, trying the double-quoted form before the single-quoted
        /// one. The value runs to the next matching quote that is followed by a space; if there is
        /// none, the item is rejected.
        /// </summary>
        private bool ParseAHref(ref string url, ref string title, string postItem)
        {
            int urlEndIndex = -1;
            int urlIndex = postItem.IndexOf(" href=\"");
            if (urlIndex == -1)
            {
                urlIndex = postItem.IndexOf(" href='");
                if (urlIndex == -1)
                    return false;
                else
                {
                    urlEndIndex = postItem.IndexOf("' ", urlIndex + " href='".Length);
                    if (urlEndIndex == -1)
                        return false;
                }
            }
            else
            {
                urlEndIndex = postItem.IndexOf("\" ", urlIndex + " href=\"".Length);
                if (urlEndIndex == -1)
                    return false;
            }
            // Both quote forms have the same 7-character prefix, so one length serves. The value
            // is treated as a path: "/p/1.html" becomes the fixed site prefix followed by
            // "/p/1.html".
            url = postItem.Substring(urlIndex + " href=\"".Length, urlEndIndex - urlIndex - " href=\"".Length);
            url = "http://dzh.mop.com" + url.Trim();

            // The title is the text from the first '>' after the href up to the next "</a>", with
            // inner tags stripped and entities decoded. "<span>A &amp; B</span>" becomes "A & B".
            int titleStartIndex = postItem.IndexOf(">", urlIndex);
            if (titleStartIndex == -1)
                return false;
            int titleEndIndex = postItem.IndexOf("</a>", titleStartIndex);
            if (titleEndIndex == -1)
                return false;
            title = postItem.Substring(titleStartIndex + ">".Length, titleEndIndex - titleStartIndex - ">".Length);
            title = System.Net.HttpUtility.HtmlDecode(Regex.Replace(title, "<[^>]+?>", "")).Trim(); //剔除<span>等tag
            // An item whose title is empty after tags are stripped is rejected.
            if (title.Length == 0 || url.Length == 0)
                return false;
            return true;
        }

        private bool TryParsePostItemStyle2(ObservableCollection<PostViewModel> newItems, string postItem)
        {
            // The pattern includes the closing quote, so links targeting "rightframe", which the
            // third pattern handles, do not match here.
            int startIndex = postItem.IndexOf("target=\"right\"");
            if (startIndex == -1)
                return false;
            string url = null;
            string title = null;

            if (ParseAHref(ref url, ref title, postItem))
            {
                Color foreColor = ParseForegroundColor(postItem);
                Color bkColor = (newItems.Count % 2 == 0 ? HighlightItemColor : Colors.White);
                newItems.Add(new PostViewModel()
                {
                    Title = title,
                    Url = url,
                    BkColor = bkColor,
                    ForegroundColor = foreColor
                });
            }
            else
            {
                return false;
            }
            return true;
        }

        private bool TryParsePostItemStyle3(ObservableCollection<PostViewModel> newItems, string postItem)
        {
            // Chunks that match none of the three patterns are dropped without notice.
            int startIndex = postItem.IndexOf("target=\"rightframe\"");
            if (startIndex == -1)
                return false;
            string url = null;
            string title = null;

            if (ParseAHref(ref url, ref title, postItem))
            {
                string postCount = "";
                // The post count is the raw text between the fontH span's '>' and the next
                // "</span>", neither trimmed nor decoded, and it stays empty when either marker is
                // absent.
                int postCountStartIndex = postItem.IndexOf("class=\"fontH\">");
                if (postCountStartIndex != -1)
                {
                    int postCountEndIndex = postItem.IndexOf("</span>", postCountStartIndex);
                    if (postCountEndIndex != -1)
                    {
                        postCount = postItem.Substring(postCountStartIndex + "class=\"fontH\">".Length, postCountEndIndex - postCountStartIndex - "class=\"fontH\">".Length);
                    }
                }

                Color foreColor = ParseForegroundColor(postItem);
                Color bkColor = (newItems.Count % 2 == 0 ? HighlightItemColor : Colors.White);
                newItems.Add(new PostViewModel()
                {
                    Title = title,
                    Url = url,
                    BkColor = bkColor,
                    ForegroundColor = foreColor,
                    PostCount = postCount
                });
            }
            else
            {
                return false;
            }
            return true;
        }
        
        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        // Used to notify the data context that a data context property has changed
        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying to a local means a handler removed on another thread between the check and
            // the call cannot lead to a call through null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private bool _IsLoading;
        private bool _IsLoadError;
        #endregion
    }
}
