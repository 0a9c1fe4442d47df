/*
 * Tests the view models against pages from the loopback site: board pages sorted into hot and
 * normal lists, a failed or repeated refresh, a thread page turned into an HTML document, how page
 * URLs are built, and favourites saved and loaded. The constructor resets the app and loads data
 * on the UI thread, so the boards exist before each test. Encode builds expected content the way
 * the app stores it, with non-ASCII characters as numeric entities.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows.Media;
using Xunit;

namespace MopReader.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// The first item of each list gets this grey background and the next gets white.
        /// </summary>
        private static readonly Color Grey = Color.FromArgb(255, 232, 232, 232);

        public ViewModelTests()
        {
            Site.Reset();
            Site.OnUI(() => App.ViewModel.LoadData());
        }

        /// <summary>
        /// Any character above 0x7F becomes a decimal entity, so "é" becomes "&amp;#233;"; ASCII is
        /// left alone.
        /// </summary>
        private static string Encode(string html) => string.Concat(html.Select(c => c > 0x7F ? "&#" + (int)c + ";" : c.ToString()));

        [Fact]
        public void BoardPageItemsLandInTheHotAndNormalLists()
        {
            ForumViewModel forum = App.ViewModel.ForumItems[1];
            // Items: a (jdwz, _blank) and b (target "right") are hot; c (single-quoted href) and f
            // (href with a leading space) are normal; d (blank title) and e (no target) land in
            // neither list.
            Site.Serve(forum.Url, "<ul>"
                + "<li class=\"a\"><div class=\"jdwz\"><a href=\"/t/1/0/p.html\" target=\"_blank\" style=\"color:#FF0000;\"><b>One</b> &amp; Two</a></div></li>"
                + "<li class=\"b\"><a href=\"/t/2/0/p.html\" target=\"right\" style=\"color:#f00\">热帖</a></li>"
                + "<li class=\"c\"><a href='/t/3/0/p.html' target=\"rightframe\">Normal</a> <span class=\"fontH\">12</span></li>"
                + "<li class=\"d\"><a href=\"/t/4/0/p.html\" target=\"rightframe\"> <span></span> </a></li>"
                + "<li class=\"e\"><a href=\"/t/5/0/p.html\" >No style</a></li>"
                + "<li class=\"f\"><a href=\" /t/6/0/p.html\" target=\"rightframe\">Quiet</a></li></ul>");
            Site.OnUI(() => forum.RefreshData());

            // Inner tags are stripped and &amp; is decoded in titles.
            Assert.Equal(new[] { "One & Two", "热帖" }, forum.HotPostItems.Select(p => p.Title));
            Assert.Equal(new[] { "http://dzh.mop.com/t/1/0/p.html", "http://dzh.mop.com/t/2/0/p.html" }, forum.HotPostItems.Select(p => p.Url));
            // #FF0000 gives red; the short #f00 form gives the default black.
            Assert.Equal(new[] { Color.FromArgb(255, 255, 0, 0), Colors.Black }, forum.HotPostItems.Select(p => p.ForegroundColor));
            Assert.Equal(new[] { Grey, Colors.White }, forum.HotPostItems.Select(p => p.BkColor));
            Assert.Equal(new[] { "Normal", "Quiet" }, forum.NormalPostItems.Select(p => p.Title));
            Assert.Equal(new[] { "http://dzh.mop.com/t/3/0/p.html", "http://dzh.mop.com/t/6/0/p.html" }, forum.NormalPostItems.Select(p => p.Url));
            // A normal item without a count span gets an empty count.
            Assert.Equal(new[] { "12", "" }, forum.NormalPostItems.Select(p => p.PostCount));
            Assert.Equal(new[] { Grey, Colors.White }, forum.NormalPostItems.Select(p => p.BkColor));

            var hot = forum.HotPostItems;
            Site.Serve(forum.Url, "<p>nothing here</p>");
            Site.OnUI(() => forum.RefreshData());
            // A page with no items leaves the same list instance in place.
            Assert.Same(hot, forum.HotPostItems);
            Assert.False(forum.IsLoading);
        }

        [Fact]
        public void FailedBoardDownloadSetsTheErrorAndARefreshWhileLoadingIsDropped()
        {
            ForumViewModel forum = App.ViewModel.ForumItems[2];
            Site.OnUI(() =>
            {
                forum.RefreshData();
                // The second refresh comes while the first is still loading, so it is dropped and
                // only one request is made.
                forum.RefreshData();
            });
            Assert.Single(Site.Requests, forum.Url);
            // The board's URL is never served, so the 404 sets the error flag.
            Assert.True(forum.IsLoadError);
            Assert.False(forum.IsLoading);
        }

        [Fact]
        public void ThreadPageBecomesTheHtmlWithStyleAuthorPostAndReplies()
        {
            string author = "<div class=\"inner\"><div>楼主: 甲</div></div>";
            string main = "<div class=\"tznrP\"><div>主楼</div></div>";
            string replies = "<div class=\"tzhfP\"><div>2楼</div><div>回复</div></div><div class=\"tzhfP\">再回复</div>";
            var post = new PostViewModel { Url = "http://dzh.mop.com/topic/9/0/post.html" };
            Site.Serve(post.Url, "<div class=\"xxL\">" + author + "</div>" + main + replies
                + "<div class=\"page\"><a href=\"/topic/9/4/post.html\">尾页</a></div>");
            Site.OnUI(() => post.LoadPost());

            // The content is a fixed wrapper (480-wide viewport, PostStyle, an nrarea div) holding
            // the author block, main post and every reply in page order, then entity-encoded.
            Assert.Equal(Encode("<html><meta name=\"viewport\" content=\"width=480, user-scalable=no\"/><style>" + App.ViewModel.PostStyle
                + "</style><body><div class=\"nrarea\">" + author + main + replies + "</div></body></html>"), post.PostContent);
            Assert.Contains(".tzhfP", App.ViewModel.PostStyle);
            // The last-page link's page index 4 is zero-based, so the thread has 5 pages.
            Assert.Equal(5, post.PageCount);

            // A second load without arguments makes no new request.
            Site.OnUI(() => post.LoadPost());
            Assert.Single(Site.Requests, post.Url);
        }

        [Fact]
        public void PagesAreAskedByTheSecondToLastSegmentAndAuthorOnly()
        {
            var post = new PostViewModel { Url = "http://dzh.mop.com/topic/9/0/post.html", PageCount = 5, CurrentPageIndex = 2, IsAuthorOnly = true };
            Site.Serve("http://dzh.mop.com/topic/9/2/post.html?only=1", "<div class=\"tzhfP\">only</div>");
            Site.OnUI(() => post.LoadPost());
            // CurrentPageIndex 2 replaces the "0" segment, and author-only adds ?only=1.
            Assert.Equal("http://dzh.mop.com/topic/9/2/post.html?only=1", Site.LastRequest);
            Assert.Contains("only", post.PostContent);
            // The served page has no last-page link, so the page count keeps its earlier value.
            Assert.Equal(5, post.PageCount);

            Site.Serve("http://dzh.mop.com/topic/9/2/post.html?only=1", "<p>no post</p>");
            // Passing true forces a reload; a page with no reply div gives the parse-failure
            // message as content.
            Site.OnUI(() => post.LoadPost(true));
            Assert.Contains(Encode("Parse网页失败 :( 请通知程序作者"), post.PostContent);
        }

        [Fact]
        public void FavouritesRefuseTheSameTitleAndUrlAndSurviveSaveAndLoad()
        {
            FavoritesViewModel favourites = App.ViewModel.FavoritesItems;
            var post = new PostViewModel
            {
                Title = "标题", Url = "http://dzh.mop.com/topic/1/0/post.html", ForegroundColor = Color.FromArgb(255, 204, 0, 51),
                PostCount = "7", IsAuthorOnly = true, PageCount = 3, CurrentPageIndex = 2
            };
            Assert.True(favourites.AddItem(post));
            // The same title and URL are refused; a URL that differs only by its query is
            // accepted.
            Assert.False(favourites.AddItem(new PostViewModel { Title = post.Title, Url = post.Url }));
            Assert.True(favourites.AddItem(new PostViewModel { Title = post.Title, Url = post.Url + "?x" }));
            favourites.SaveFavorites();

            var loaded = new FavoritesViewModel();
            // A new instance reads from the store, so all seven fields of the first item must
            // survive the round trip.
            loaded.LoadFavorites();
            Assert.Equal(2, loaded.FavoritesItems.Count);
            PostViewModel back = loaded.FavoritesItems[0];
            Assert.Equal((post.Title, post.Url, post.ForegroundColor, post.PostCount, post.IsAuthorOnly, post.PageCount, post.CurrentPageIndex),
                (back.Title, back.Url, back.ForegroundColor, back.PostCount, back.IsAuthorOnly, back.PageCount, back.CurrentPageIndex));
        }

        [Theory]
        [InlineData("")]
        [InlineData("<ArrayOfPostItemForSave><PostItemForSave>")]
        public void AnEmptyOrBrokenFavouritesFileLoadsAsAnEmptyList(string file)
        {
            // Writes the favourites file directly under the name the view model reads.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var writer = new StreamWriter(store.OpenFile("FavoritesPost.xml", FileMode.Create)))
                writer.Write(file);
            var favourites = new FavoritesViewModel();
            favourites.LoadFavorites();
            // An empty or truncated file loads as an empty list rather than throwing.
            Assert.Empty(favourites.FavoritesItems);
        }
    }
}
