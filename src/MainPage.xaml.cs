/*
 * Front page that binds to the shared App.ViewModel and fills it once on first load. Tapping a
 * list row opens the post list for that row's index, and two buttons open the about and favorites
 * pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace MopReader
{
    public partial class MainPage : PhoneApplicationPage
    {
        public MainPage()
        {
            InitializeComponent();

            TiltEffect.SetIsTiltEnabled(this, true);
            this.DataContext = App.ViewModel;
            this.Loaded += new RoutedEventHandler(MainPage_Loaded);
        }

        private void MainListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Resetting the selection below fires this handler again with -1, and this check ends
            // that second call.
            if (MainListBox.SelectedIndex == -1)
                return;

            NavigationService.Navigate(new Uri("/Views/PostListPage.xaml?selectedItem=" + MainListBox.SelectedIndex, UriKind.Relative));
            // Clearing the selection lets the same row be tapped again later.
            MainListBox.SelectedIndex = -1;
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The view model outlives the page, so this keeps a return visit from adding the forum
            // list twice.
            if (!App.ViewModel.IsDataLoaded)
            {
                App.ViewModel.LoadData();
            }
        }

        private void AboutButton_Click(object sender, EventArgs e)
        {
            (Application.Current as App).RootFrame.Navigate(new Uri("/Views/AboutPage.xaml", UriKind.Relative));
        }

        private void FavsButton_Click(object sender, EventArgs e)
        {
            (Application.Current as App).RootFrame.Navigate(new Uri("/Views/FavoritesPage.xaml", UriKind.Relative));
        }
    }
}
