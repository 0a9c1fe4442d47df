/*
 * Shows one post's HTML in a WebBrowser and drives paging, author-only mode, favoriting and a
 * page-jump picker from the application bar. OnNavigatedTo resolves the PostViewModel from the
 * query string, taking it either from the favorites list or from a forum's hot or normal list. It
 * then subscribes to the view model's PropertyChanged and either starts a load or shows content
 * already held. New PostContent is rendered and added to App.ViewModel.Cache, while PageCount and
 * CurrentPageIndex changes refresh the bar. The bar switches between a minimized post layout and
 * an expanded picker layout, and UpdateAppBar addresses buttons by position, so it acts only in
 * the post layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.ComponentModel;
using Microsoft.Phone.Shell;

namespace MopReader.Views
{
    public partial class PostPage : PhoneApplicationPage
    {
        public PostPage()
        {
            InitializeComponent();
            // Cancels every navigation the browser starts on its own, so tapping a link inside the
            // post leaves the shown content in place.
            WB_Browser.Navigating += new EventHandler<NavigatingEventArgs>(WB_Browser_Navigating);
            WB_Browser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(WB_Browser_LoadCompleted);
            // The post layout of the bar is built before any navigation, because OnNavigatedTo
            // calls UpdateAppBar, which indexes its buttons.
            ChangeAppBarToPostPage();
        }

        void WB_Browser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Ends the progress indicator that ShowPost turns on.
            PB_ProgressBar.Visibility = System.Windows.Visibility.Collapsed;
        }

        void WB_Browser_Navigating(object sender, NavigatingEventArgs e)
        {
            e.Cancel = true;
        }
        #region 显示提示信息
        /// <summary>
        /// ShowInfo and ShowError share one TextBlock and one storyboard and differ only in text
        /// color: green for information, red for errors.
        /// </summary>
        private void ShowInfo(string strInfo)
        {
            TB_ErrorMessage.Text = strInfo;
            TB_ErrorMessage.Foreground = new SolidColorBrush(Colors.Green);
            SB_ShowErrorMessage.Begin();
        }
        private void ShowError(string strErr)
        {
            TB_ErrorMessage.Text = strErr;
            TB_ErrorMessage.Foreground = new SolidColorBrush(Colors.Red);
            SB_ShowErrorMessage.Begin();
        }
        #endregion

        #region 处理ViewModel属性改变的响应函数
        void PostPage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsLoadError")
            {
                if ((this.DataContext as PostViewModel).IsLoadError == true)
                {
                    // Only a change to true shows the message; a change back to false does nothing
                    // visible.
                    ShowError("哎哟,你网络连接有问题.请联网后再刷新");
                }
            }
            else if (e.PropertyName == "PostContent")
            {
                PostViewModel pvm = (this.DataContext as PostViewModel);
                // Every new content value is rendered and handed to the cache, the same steps
                // OnNavigatedTo takes for content that is already present.
                ShowPost(pvm.PostContent);
                //缓存
                App.ViewModel.Cache.AddItem(pvm);
            }
            else if (e.PropertyName == "PageCount")
            {
                // Page count and page index decide which paging buttons are enabled.
                UpdateAppBar();
            }
            else if(e.PropertyName == "CurrentPageIndex")
            {
                UpdateAppBar();
            }
        }
        #endregion

        #region 显示帖子内容
        private void ShowPost(string post)
        {
            // The indicator stays visible until WB_Browser raises LoadCompleted.
            PB_ProgressBar.Visibility = System.Windows.Visibility.Visible;
            WB_Browser.NavigateToString(post);
        }

        #endregion
        /// <summary>
        /// Kept so that OnNavigatedFrom removes the same delegate that OnNavigatedTo added.
        /// </summary>
        PropertyChangedEventHandler _PropertyChangedEventHandler;
        #region 上绑定事件 + 收藏夹/论坛里帖子列表项选择时的响应函数
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            PostViewModel pvm = this.DataContext as PostViewModel;
            // Unsubscribing stops a list-owned view model from calling back into this page after
            // it is left; the check covers leaving before OnNavigatedTo assigned one.
            if(pvm!=null && _PropertyChangedEventHandler!=null)
            {
                pvm.PropertyChanged -= _PropertyChangedEventHandler;
            }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            string forumIndex = "";
            string strPostIndex = "";
            string strIsHot = "";
            // TryGetValue sets the out value to null on a miss, so a missing FromFavorites is read
            // as its default "0".
            string strFromFavorites = "0";
            this.NavigationContext.QueryString.TryGetValue("PostIndex",
                        out strPostIndex);
            this.NavigationContext.QueryString.TryGetValue("FromFavorites", out strFromFavorites);
            // PostIndex must be present and numeric, because int.Parse throws otherwise.
            int postIndex = int.Parse(strPostIndex);
            int iFromFavorites = int.Parse(strFromFavorites ?? "0");
            PostViewModel pvm = null;
            // FromFavorites=1 indexes the favorites list directly; otherwise ForumIndex and IsHot
            // pick the list. For example, ForumIndex=2&PostIndex=5&IsHot=1 yields
            // ForumItems[2].HotPostItems[5].
            if (iFromFavorites == 1)
            {
                pvm = App.ViewModel.FavoritesItems.FavoritesItems[postIndex];
            }
            else
            {
                if (this.NavigationContext.QueryString.TryGetValue("ForumIndex", out forumIndex) &&
                this.NavigationContext.QueryString.TryGetValue("IsHot", out strIsHot))
                {
                    int nForumIndex = int.Parse(forumIndex);
                    int iIsHot = int.Parse(strIsHot);
                    if (iIsHot == 1)
                    {
                        pvm = App.ViewModel.ForumItems[nForumIndex].HotPostItems[postIndex];
                    }
                    else
                    {
                        pvm = App.ViewModel.ForumItems[nForumIndex].NormalPostItems[postIndex];
                    }
                }
                else
                {
                    // Without both keys, the page keeps no DataContext and no subscription, and
                    // the bar is left untouched.
                    return;
                }
            }
            this.DataContext = pvm;
            // Subscribed before LoadPost runs, so a PostContent change it causes is not missed.
            _PropertyChangedEventHandler = new PropertyChangedEventHandler(PostPage_PropertyChanged);
            (this.DataContext as PostViewModel).PropertyChanged += _PropertyChangedEventHandler;
            // An empty PostContent starts LoadPost, and display waits for a PostContent change to
            // reach the handler; content already present is shown and cached at once.
            if (pvm.PostContent == String.Empty)
            {
                pvm.LoadPost(false);
            }
            else
            {
                ShowPost(pvm.PostContent);
                //缓存
                App.ViewModel.Cache.AddItem(pvm);
            }
            // Syncs the labels and paging buttons with the view model's page index and author-only
            // mode.
            UpdateAppBar();
        }
        #endregion

        #region 只看楼主
        private void ABB_AuthorOnly_Click(object sender, EventArgs e)
        {
            PostViewModel viewModel = this.DataContext as PostViewModel;
            // Switching mode restarts at the first page with PageCount set to 1, so next, last and
            // jump stay disabled until PageCount is updated. The bar updates before the load so
            // the label flips at once.
            viewModel.IsAuthorOnly = !viewModel.IsAuthorOnly;
            viewModel.CurrentPageIndex = 0;
            viewModel.PageCount = 1;
            UpdateAppBar();
            viewModel.LoadPost(true);
        }

        private void UpdateAppBar()
        {
            // Only the post layout is Minimized. The picker layout has just two buttons, so the
            // positional Buttons[2] and Buttons[3] below would be out of range there.
            if (this.ApplicationBar.Mode != ApplicationBarMode.Minimized)
            {
                return;
            }
            PostViewModel viewModel = this.DataContext as PostViewModel;
            // The button label names the mode that the next tap switches to.
            if (viewModel.IsAuthorOnly == true)
            {
                (this.ApplicationBar.Buttons[1] as ApplicationBarIconButton).Text = "查看全部";
            }
            else
            {
                (this.ApplicationBar.Buttons[1] as ApplicationBarIconButton).Text = "只看楼主";
            }
            //上一页/下一页的修改
            if (viewModel.CurrentPageIndex > 0)
            {
                (this.ApplicationBar.Buttons[2] as ApplicationBarIconButton).IsEnabled = true;
                (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).IsEnabled = true;
            }
            else
            {
                (this.ApplicationBar.Buttons[2] as ApplicationBarIconButton).IsEnabled = false;
                (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).IsEnabled = false;
            }
            // Next and last need a page after the current one: with PageCount 5, index 3 enables
            // them and index 4 disables them.
            if (viewModel.CurrentPageIndex + 1 < viewModel.PageCount)
            {
                (this.ApplicationBar.Buttons[3] as ApplicationBarIconButton).IsEnabled = true;
                (this.ApplicationBar.MenuItems[1] as ApplicationBarMenuItem).IsEnabled = true;
            }
            else
            {
                (this.ApplicationBar.Buttons[3] as ApplicationBarIconButton).IsEnabled = false;
                (this.ApplicationBar.MenuItems[1] as ApplicationBarMenuItem).IsEnabled = false;
            }
            // Jumping makes sense only when there is more than one page.
            if (viewModel.PageCount > 1)
            {
                (this.ApplicationBar.MenuItems[2] as ApplicationBarMenuItem).IsEnabled = true;
            }
            else
            {
                (this.ApplicationBar.MenuItems[2] as ApplicationBarMenuItem).IsEnabled = false;
            }
            //当前页在中间状态栏显示的修改
            TB_CurrentIndex.Text = (viewModel.CurrentPageIndex + 1).ToString();
        }
        #endregion

        #region 上一页/下一页/首页/尾页

        private void ABB_PrevPage_Click(object sender, EventArgs e)
        {
            PostViewModel viewModel = this.DataContext as PostViewModel;
            if (viewModel.CurrentPageIndex > 0)
            {
                // The index changes before LoadPost so the load fetches the new page; the
                // CurrentPageIndex notification also refreshes the bar.
                viewModel.CurrentPageIndex--;
                viewModel.LoadPost(true);
            }
        }

        private void ABB_NextPage_Click(object sender, EventArgs e)
        {
            PostViewModel viewModel = this.DataContext as PostViewModel;
            // Uses the same bound as the next button in UpdateAppBar, so a tap on the last page
            // does nothing.
            if (viewModel.CurrentPageIndex + 1 < viewModel.PageCount)
            {
                viewModel.CurrentPageIndex++;
                viewModel.LoadPost(true);
            }
        }

        private void ABB_FirstPage_Click(object sender, EventArgs e)
        {
            PostViewModel viewModel = this.DataContext as PostViewModel;
            if (viewModel.CurrentPageIndex != 0)
            {
                viewModel.CurrentPageIndex = 0;
                viewModel.LoadPost(true);
            }
        }

        private void ABB_LastPage_Click(object sender, EventArgs e)
        {
            PostViewModel viewModel = this.DataContext as PostViewModel;
            if (viewModel.CurrentPageIndex != viewModel.PageCount - 1)
            {
                // The last page index is PageCount - 1, so 7 pages give index 6.
                viewModel.CurrentPageIndex = viewModel.PageCount - 1;
                viewModel.LoadPost(true);
            }
        }

        #endregion

        #region 收藏
        private void ABB_AddToFavs_Click(object sender, EventArgs e)
        {
            // AddItem changes only the in-memory list; the file is written when SaveFavorites
            // runs.
            if (App.ViewModel.FavoritesItems.AddItem(this.DataContext as PostViewModel) == true)
            {
                ShowInfo("已保存本帖到收藏夹");
            }
            else
            {
                ShowInfo("收藏夹已包含本帖");
            }
        }
        #endregion

        #region 跳转到任意页
        private void ABB_JumpPage_Click(object sender, EventArgs e)
        {
            PostViewModel viewModel = this.DataContext as PostViewModel;
            // A single-page post opens no picker, matching the disabled menu item.
            if (viewModel.PageCount <= 1)
            {
                return;
            }
            // The picker counts pages from 1 while CurrentPageIndex counts from 0, so index 2
            // preselects page 3.
            LS_PageSelector.DataSource = new IntLoopingDataSource()
            {
                MinValue = 1,
                MaxValue = viewModel.PageCount,
                SelectedItem = viewModel.CurrentPageIndex + 1
            };
            POP_PageChooser.IsOpen = true;
            ChangeAppBarToChooser();
        }

        private void ChangeAppBarToChooser()
        {
            // Default mode expands the bar and Clear drops the post buttons. Because UpdateAppBar
            // returns early when the bar is not Minimized, it leaves this layout alone.
            this.ApplicationBar.Mode = ApplicationBarMode.Default;
            this.ApplicationBar.Buttons.Clear();
            this.ApplicationBar.Buttons.Add(new ApplicationBarIconButton()
            {
                IconUri = new Uri("/Res/ok.png", UriKind.Relative),
                Text = "确定"
            });

            this.ApplicationBar.Buttons.Add(new ApplicationBarIconButton()
            {
                IconUri = new Uri("/Res/cancel.png", UriKind.Relative),
                Text = "取消"
            });

            (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).Click += new EventHandler(PageChooser_OK_Click);
            (this.ApplicationBar.Buttons[1] as ApplicationBarIconButton).Click += new EventHandler(PageChooser_Cancel_Click);
            // Menu items are removed so first, last and jump cannot fire while the picker is open.
            this.ApplicationBar.MenuItems.Clear();
        }

        private void PageChooser_OK_Click(object sender, EventArgs e)
        {
            PostViewModel viewModel = this.DataContext as PostViewModel;
            // Converts the 1-based picker value back to a 0-based index; an unchanged page skips
            // the reload.
            int index = (int)(LS_PageSelector.DataSource as IntLoopingDataSource).SelectedItem - 1;
            if (viewModel.CurrentPageIndex != index)
            {
                viewModel.CurrentPageIndex = index;
                viewModel.LoadPost(true);
            }
            // The post layout is rebuilt first so that UpdateAppBar, which needs Minimized mode,
            // can apply the state.
            ChangeAppBarToPostPage();
            UpdateAppBar();
            POP_PageChooser.IsOpen = false;
        }
        private void PageChooser_Cancel_Click(object sender, EventArgs e)
        {
            // Cancel leaves the page index as it is and only restores the bar.
            ChangeAppBarToPostPage();
            UpdateAppBar();
            POP_PageChooser.IsOpen = false;
        }
        private void ChangeAppBarToPostPage()
        {
            // Buttons are recreated each time. Their order (favorites, author-only, previous,
            // next) and the menu order (first, last, jump) are the positions UpdateAppBar relies
            // on.
            this.ApplicationBar.Mode = ApplicationBarMode.Minimized;
            this.ApplicationBar.Buttons.Clear();
            this.ApplicationBar.Buttons.Add(new ApplicationBarIconButton()
            {
                IconUri = new Uri("/Res/addtofavs.png", UriKind.Relative),
                Text = "收藏"
            });

            this.ApplicationBar.Buttons.Add(new ApplicationBarIconButton()
            {
                IconUri = new Uri("/Res/AuthorOnly.png", UriKind.Relative),
                Text = "只看楼主"
            });

            this.ApplicationBar.Buttons.Add(new ApplicationBarIconButton()
            {
                IconUri = new Uri("/Res/PrevPage.png", UriKind.Relative),
                Text = "上一页"
            });

            this.ApplicationBar.Buttons.Add(new ApplicationBarIconButton()
            {
                IconUri = new Uri("/Res/NextPage.png", UriKind.Relative),
                Text = "下一页"
            });

            (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).Click += new EventHandler(ABB_AddToFavs_Click);
            (this.ApplicationBar.Buttons[1] as ApplicationBarIconButton).Click += new EventHandler(ABB_AuthorOnly_Click);
            (this.ApplicationBar.Buttons[2] as ApplicationBarIconButton).Click += new EventHandler(ABB_PrevPage_Click);
            (this.ApplicationBar.Buttons[3] as ApplicationBarIconButton).Click += new EventHandler(ABB_NextPage_Click);

            this.ApplicationBar.MenuItems.Clear();
            this.ApplicationBar.MenuItems.Add(new ApplicationBarMenuItem()
            {
                Text = "首页"
            });
            this.ApplicationBar.MenuItems.Add(new ApplicationBarMenuItem()
            {
                Text = "尾页"
            });
            this.ApplicationBar.MenuItems.Add(new ApplicationBarMenuItem()
            {
                Text = "跳转到任意页"
            });
            (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).Click += new EventHandler(ABB_FirstPage_Click);
            (this.ApplicationBar.MenuItems[1] as ApplicationBarMenuItem).Click += new EventHandler(ABB_LastPage_Click);
            (this.ApplicationBar.MenuItems[2] as ApplicationBarMenuItem).Click += new EventHandler(ABB_JumpPage_Click);
        }
        #endregion

    }
}
