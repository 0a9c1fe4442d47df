/*
 * Shows the saved favorites held by the shared view model and keeps one selected so that the Open
 * and Delete app-bar buttons have a target. Open passes the selected index to PostPage, Delete
 * removes the item in place and moves the selection, and a tip animation plays on the first six
 * visits that have favorites.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;

namespace MopReader.Views
{
    public partial class FavoritesPage : PhoneApplicationPage
    {
        public FavoritesPage()
        {
            InitializeComponent();
            TiltEffect.SetIsTiltEnabled(this, true);
            DataContext = App.ViewModel.FavoritesItems;
            Loaded += new RoutedEventHandler(FavoritesPage_Loaded);
        }

        /// <summary>
        /// Only a page with at least one favorite gets a default selection and counts toward the
        /// tip; an existing selection is kept.
        /// </summary>
        void FavoritesPage_Loaded(object sender, RoutedEventArgs e)
        {
            // show a tip
            if (App.ViewModel.FavoritesItems.FavoritesItems.Count > 0)
            {
                if (LB_Post.SelectedIndex == -1)
                    LB_Post.SelectedIndex = 0; // select the first item as default
                ShowTip();
            }
        }

        void ShowTip()
        {
            int ShowFavoritesPageCount = 0;
            IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
            if (appSettings.Contains("ShowFavoritesPageCount"))
            {
                ShowFavoritesPageCount = (int)appSettings["ShowFavoritesPageCount"];
            }
            // The check comes before the increment, so the tip plays for stored counts 0 through
            // 5, six times in all, and the counter keeps rising after that.
            if (ShowFavoritesPageCount <= 5)
            {
                SB_ShowMessage.Begin();
            }
            appSettings["ShowFavoritesPageCount"] = ++ShowFavoritesPageCount;
        }

        private void LBPost_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (-1 == LB_Post.SelectedIndex)
            {
                ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).IsEnabled = false; // Open
                ((ApplicationBarIconButton)ApplicationBar.Buttons[1]).IsEnabled = false; // Delete
            }
            else
            {
                ((ApplicationBarIconButton)ApplicationBar.Buttons[0]).IsEnabled = true; // Open
                ((ApplicationBarIconButton)ApplicationBar.Buttons[1]).IsEnabled = true; // Delete
            }
        }

        private void BTN_Open_Click(object sender, EventArgs e)
        {
            if (LB_Post.SelectedIndex == -1)
            {
                return;
            }
            // PostPage receives a position in the favorites list, so it has to read the post by
            // index.
            NavigationService.Navigate(new Uri(string.Format("/Views/PostPage.xaml?FromFavorites=1&PostIndex={0}", LB_Post.SelectedIndex), UriKind.Relative));
        }


        private void BTN_Delete_Click(object sender, EventArgs e)
        {
            if (LB_Post.SelectedIndex == -1)
            {
                return;
            }

            // After removal the previous item is selected, or the new first item when index 0 was
            // deleted; deleting index 3 selects 2. The code sets no selection when the list
            // becomes empty.
            int bakeIndex = LB_Post.SelectedIndex;
            App.ViewModel.FavoritesItems.FavoritesItems.RemoveAt(LB_Post.SelectedIndex);

            // select the next item 
            if (App.ViewModel.FavoritesItems.FavoritesItems.Count > 0)
            {
                if (bakeIndex > 0)
                {
                    LB_Post.SelectedIndex = bakeIndex - 1;
                }
                else
                {
                    LB_Post.SelectedIndex = 0;
                }
            }
        }

    }
}
