/*
 * Drives the whole app on the in-process phone host with text commands (tap, bar, menu, picker,
 * back, deactivate, activate, click), then checks the page shown, its data context, its named
 * controls and which application-bar entries are enabled. Each test gets a new instance, so the
 * constructor first drops the app's view model and clears the store. It then serves one board page
 * and three pages of one thread from the loopback site, and starts the phone. The helpers read
 * named elements and enabled flags of the current page, and open the first hot thread of the first
 * board. The restart tests check only what the isolated store carries across.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using MopReader.Views;
using PhoneHost;
using Xunit;

namespace MopReader.Tests
{
    /// <summary>
    /// The app on the stand-in phone, started and tapped as the start command does it.
    /// </summary>
    public class PhoneTests
    {
        /// <summary>
        /// Keys into the site's page table must match the absolute URLs the app requests, query
        /// included.
        /// </summary>
        private const string Board = "http://dzh.mop.com/index.do";
        /// <summary>
        /// The "/0/" segment is the zero-based page number, so other pages of this thread are made
        /// by replacing it.
        /// </summary>
        private const string Thread = "http://dzh.mop.com/topic/5/0/post.html";
        /// <summary>
        /// Host log output is thrown away.
        /// </summary>
        private readonly Phone _Phone = new Phone(TextWriter.Null);

        public PhoneTests()
        {
            // Reset runs before serving, so no view model or saved favourites from an earlier test
            // leak into this one.
            Site.Reset();
            // One link sits in a jdwz div with target _blank and one has target rightframe with a
            // count span, giving one hot and one normal thread, as the tap test asserts.
            Site.Serve(Board, "<li class=\"a\"><div class=\"jdwz\"><a href=\"/topic/5/0/post.html\" target=\"_blank\">热</a></div></li>"
                + "<li class=\"b\"><a href=\"/topic/6/0/post.html\" target=\"rightframe\">主</a><span class=\"fontH\">3</span></li>");
            // Serves pages 0, 1 and 2; for page 1 the key becomes .../topic/5/1/post.html. Each
            // page's last-page link points at page index 2, so the thread reports three pages.
            for (int page = 0; page < 3; page++)
            {
                Site.Serve(Thread.Replace("/0/", "/" + page + "/"), "<div class=\"tzhfP\">第" + page + "页</div><a href=\"/topic/5/2/post.html\">尾页</a>");
            }
            // The author-only page's last-page link points at page index 0, which is why
            // author-only mode ends up with a page count of 1.
            Site.Serve(Thread + "?only=1", "<div class=\"tzhfP\">楼主</div><a href=\"/topic/5/0/post.html?only=1\">尾页</a>");
            // Start comes after the pages are registered, so any request the app makes on start
            // finds them.
            _Phone.Start();
        }

        /// <summary>
        /// Looks the name up on whatever page is current now, so call it only after navigating.
        /// </summary>
        private T Find<T>(string name) => (T)_Phone.Page.FindName(name);

        /// <summary>
        /// Index order is bar buttons first, then menu items, matching the label order given in the
        /// paging test.
        /// </summary>
        private bool[] Enabled() => _Phone.Page.ApplicationBar.Buttons.Cast<ApplicationBarMenuItem>()
            .Concat(_Phone.Page.ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>()).Select(b => b.IsEnabled).ToArray();

        /// <summary>
        /// Opens the first board, then its first hot thread (the jdwz link), and returns the
        /// thread's view model bound to the page.
        /// </summary>
        private PostViewModel OpenThread()
        {
            _Phone.Execute("tap 0");
            _Phone.Execute("tap LB_HotPost 0");
            return (PostViewModel)_Phone.Page.DataContext;
        }

        [Fact]
        public void StartListsTheSevenBoards()
        {
            Assert.IsType<MainPage>(_Phone.Page);
            Assert.Equal(new[] { "大杂烩", "大小姐", "汽车烩", "贴图区", "原创区", "小白区", "人肉搜索" }, App.ViewModel.ForumItems.Select(f => f.Name));
            // One list container per board.
            Assert.Equal(7, Find<ListBox>("MainListBox").Containers.Count);
        }

        [Fact]
        public void TappingABoardAndThenAThreadBindsTheirPages()
        {
            _Phone.Execute("tap 0");
            ForumViewModel forum = App.ViewModel.ForumItems[0];
            Assert.IsType<PostListPage>(_Phone.Page);
            Assert.Same(forum, _Phone.Page.DataContext);
            // Only the rightframe link lands in the normal list.
            Assert.Single(Find<ListBox>("LB_NormalPost").Containers);

            _Phone.Execute("tap LB_HotPost 0");
            Assert.IsType<PostPage>(_Phone.Page);
            Assert.Same(forum.HotPostItems[0], _Phone.Page.DataContext);
            // Going back restores the board page, so LB_NormalPost can be found for the second
            // tap.
            _Phone.Execute("back");
            _Phone.Execute("tap LB_NormalPost 0");
            Assert.Same(forum.NormalPostItems[0], _Phone.Page.DataContext);
        }

        [Fact]
        public void PagingButtonsFollowThePageAndThePickerLoadsTheChosenPage()
        {
            PostViewModel post = OpenThread();
            // Buttons 收藏, 只看楼主, 上一页, 下一页; menu items 首页, 尾页, 跳转到任意页.
            Assert.Equal(new[] { true, true, false, true, false, true, true }, Enabled());
            Assert.Equal("1", Find<Run>("TB_CurrentIndex").Text);
            _Phone.Execute("bar 下一页");
            // On the middle page every entry is enabled.
            Assert.Equal(new[] { true, true, true, true, true, true, true }, Enabled());
            _Phone.Execute("menu 尾页");
            // On the last page next and last-page are off; the shown index is one-based, so
            // CurrentPageIndex 2 displays as 3.
            Assert.Equal(new[] { true, true, true, false, true, false, true }, Enabled());
            Assert.Equal("3", Find<Run>("TB_CurrentIndex").Text);

            _Phone.Execute("menu 跳转到任意页");
            Assert.True(Find<Popup>("POP_PageChooser").IsOpen);
            // The picker starts at page 3, the top of 1..3, so next wraps to 1, giving index 0 and
            // a request for the unnumbered thread URL.
            _Phone.Execute("picker next");
            _Phone.Execute("bar 确定");
            Assert.Equal(0, post.CurrentPageIndex);
            Assert.Equal(Thread, Site.LastRequest);
            Assert.False(Find<Popup>("POP_PageChooser").IsOpen);
            // Once the popup closes, the bar again has the thread page's seven entries.
            Assert.Equal(7, Enabled().Length);
        }

        [Fact]
        public void AuthorOnlyResetsPagingAndReloads()
        {
            PostViewModel post = OpenThread();
            _Phone.Execute("bar 下一页");
            // Moving to page 2 first shows that author-only mode resets the index to 0; the page
            // count of 1 comes from the author-only page's last-page link.
            _Phone.Execute("bar 只看楼主");
            Assert.True(post.IsAuthorOnly);
            Assert.Equal((0, 1), (post.CurrentPageIndex, post.PageCount));
            Assert.Equal(Thread + "?only=1", Site.LastRequest);
            // The second bar button's text switches while author-only mode is on.
            Assert.Equal("查看全部", ((ApplicationBarIconButton)_Phone.Page.ApplicationBar.Buttons[1]).Text);
        }

        [Fact]
        public void AddingToFavouritesTwiceGivesBothMessages()
        {
            OpenThread();
            _Phone.Execute("bar 收藏");
            Assert.Equal("已保存本帖到收藏夹", Find<TextBlock>("TB_ErrorMessage").Text);
            Assert.Equal(1, Find<Grid>("Grid_ErrorMessage").Opacity);
            // The second add of the same thread is refused, and the message changes to say so.
            _Phone.Execute("bar 收藏");
            Assert.Equal("收藏夹已包含本帖", Find<TextBlock>("TB_ErrorMessage").Text);
        }

        [Fact]
        public void DeletingAFavouriteSelectsTheOneBeforeAndAnEmptyListTurnsTheButtonsOff()
        {
            // Items are added on the UI thread because the list is bound to the favourites page.
            Site.OnUI(() =>
            {
                foreach (string title in new[] { "a", "b", "c" })
                    App.ViewModel.FavoritesItems.AddItem(new PostViewModel { Title = title, Url = Thread });
            });
            _Phone.Execute("bar 收藏夹");
            var list = Find<ListBox>("LB_Post");
            // The second child of LayoutRoot is the note shown when the list is empty.
            var emptyNote = (FrameworkElement)Find<Grid>("LayoutRoot").Children[1];
            Assert.Equal(0, list.SelectedIndex);
            Assert.Equal(Visibility.Collapsed, emptyNote.Visibility);
            // Selects "c" at index 2; deleting it selects the item before it.
            _Phone.Execute("tap 2");
            _Phone.Execute("bar delete");
            Assert.Equal((1, "b"), (list.SelectedIndex, ((PostViewModel)list.SelectedItem).Title));
            _Phone.Execute("bar delete");
            // After "b" and "a" are also deleted, nothing is selected, both buttons are off and
            // the empty note shows.
            _Phone.Execute("bar delete");
            Assert.Equal(-1, list.SelectedIndex);
            Assert.Equal(new[] { false, false }, Enabled());
            Assert.Equal(Visibility.Visible, emptyNote.Visibility);
        }

        [Fact]
        public void TheFavouritesTipShowsOnSixVisitsAndNotTheSeventh()
        {
            Site.OnUI(() => App.ViewModel.FavoritesItems.AddItem(new PostViewModel { Title = "a", Url = Thread }));
            // Each pass opens the favourites page and goes back, so the next bar command runs on
            // the main page; the tip's opacity is 1 on visits 1 to 6 and 0 on the seventh.
            for (int visit = 1; visit <= 7; visit++)
            {
                _Phone.Execute("bar 收藏夹");
                Assert.Equal(visit <= 6 ? 1 : 0, Find<Grid>("Grid_Message").Opacity);
                _Phone.Execute("back");
            }
        }

        [Fact]
        public void FavouritesSavedOnClosingComeBackAtTheNextStart()
        {
            OpenThread();
            _Phone.Execute("bar 收藏");
            _Phone.Execute("back");
            _Phone.Execute("back");
            // From the main page, the third back leaves the app and Execute returns false; that
            // exit is the closing this test relies on.
            Assert.False(_Phone.Execute("back"));

            // Only the view model is dropped; the saved file stays, so the new phone must load "热"
            // (the hot thread's title) from the store.
            Site.Reset(keepStore: true);
            new Phone(TextWriter.Null).Start();
            Assert.Equal(new[] { "热" }, App.ViewModel.FavoritesItems.FavoritesItems.Select(p => p.Title));
        }

        [Fact]
        public void FavouritesSavedOnDeactivatedComeBackWhenTheEndedAppIsActivated()
        {
            Site.OnUI(() => App.ViewModel.FavoritesItems.AddItem(new PostViewModel { Title = "a", Url = Thread }));
            _Phone.Execute("deactivate");

            // The same phone is then activated with no view model in memory, so the favourite can
            // only come back from what deactivation wrote.
            Site.Reset(keepStore: true);
            _Phone.Execute("activate");
            Assert.Equal(new[] { "a" }, App.ViewModel.FavoritesItems.FavoritesItems.Select(p => p.Title));
        }

        [Fact]
        public void AboutPageButtonsShowTheirTasks()
        {
            TextWriter console = Console.Out;
            var shown = new StringWriter();
            // Launched tasks are printed to the console, so output is captured here and restored
            // in finally for later tests.
            Console.SetOut(shown);
            try
            {
                _Phone.Execute("bar 关于");
                _Phone.Execute("click CNN");
                _Phone.Execute("bar 反馈");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("ContentIdentifier: YOUR_CNN_APP_ID", shown.ToString());
            Assert.Contains("Subject: 关于 Mop猫扑", shown.ToString());
        }
    }
}
