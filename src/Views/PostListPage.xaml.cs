/*
 * Shows one forum's hot and normal post lists. OnNavigatedTo picks the ForumViewModel by the
 * selectedItem query index, makes it the DataContext and fetches data only when its normal list is
 * empty. Between Loaded and Unloaded, the page listens to that view model so that a load error
 * plays SB_ShowErrorMessage. Tapping an item in either list opens PostPage with the forum index,
 * the item's index and an IsHot flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.ComponentModel;

namespace MopReader.Views
{
    public partial class PostListPage : PhoneApplicationPage
    {
        public PostListPage()
        {
            InitializeComponent();
            // Subscribing on Loaded and removing on Unloaded keeps the view model from calling
            // back into a page that is no longer shown.
            this.Loaded += new RoutedEventHandler(PostListPage_Loaded);
            this.Unloaded += new RoutedEventHandler(PostListPage_Unloaded);
            TiltEffect.SetIsTiltEnabled(this, true);
        }
        PropertyChangedEventHandler _PropertyChangedEventHandler;
        private void PostListPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Needs DataContext to already be a ForumViewModel; otherwise the as cast yields null
            // and the subscription throws.
            _PropertyChangedEventHandler = new PropertyChangedEventHandler(PostListPage_PropertyChanged);
            (this.DataContext as ForumViewModel).PropertyChanged += _PropertyChangedEventHandler;
        }

        void PostListPage_Unloaded(object sender, RoutedEventArgs e)
        {
            (this.DataContext as ForumViewModel).PropertyChanged -= _PropertyChangedEventHandler;
        }

        void PostListPage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsLoadError")
            {
                if ((this.DataContext as ForumViewModel).IsLoadError == true)
                {
                    SB_ShowErrorMessage.Begin();
                }
            }
        }
        /// <summary>
        /// Index into App.ViewModel.ForumItems, reused by the refresh button and passed on to
        /// PostPage.
        /// </summary>
        int _ForumIndex;
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            string strSelectedIndex = "";
            if (this.NavigationContext.QueryString.TryGetValue("selectedItem", out strSelectedIndex))
            {
                _ForumIndex = int.Parse(strSelectedIndex);
                this.DataContext = App.ViewModel.ForumItems[_ForumIndex];
                // Fetches only when the list is empty, so returning from a post keeps the lists
                // that are already loaded.
                if (App.ViewModel.ForumItems[_ForumIndex].NormalPostItems.Count == 0)
                {
                    App.ViewModel.ForumItems[_ForumIndex].RefreshData();
                }
            }
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            App.ViewModel.ForumItems[_ForumIndex].RefreshData();
        }
        #region 选择热帖
        private void HotPostList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting the selection below raises SelectionChanged again with index -1, which
            // must be ignored.
            if (this.LB_HotPost.SelectedIndex == -1)
            {
                return;
            }
            NavigationService.Navigate(new Uri(
                "/Views/PostPage.xaml?ForumIndex=" + _ForumIndex + "&PostIndex=" + LB_HotPost.SelectedIndex + 
                "&IsHot=1&FromFavorites=0",
                UriKind.Relative));
            // Clearing the selection lets the same item be tapped again later.
            this.LB_HotPost.SelectedIndex = -1;
        }
        #endregion

        #region 选择主楼
        private void NormalPostList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.LB_NormalPost.SelectedIndex == -1)
            {
                return;
            }
            NavigationService.Navigate(new Uri(
                "/Views/PostPage.xaml?ForumIndex=" + _ForumIndex + "&PostIndex=" + LB_NormalPost.SelectedIndex +
                "&IsHot=0&FromFavorites=0",
                UriKind.Relative));
            this.LB_NormalPost.SelectedIndex = -1;
        }
        #endregion
    }
}
