/*
 * About screen whose buttons hand off to phone tasks. One composes a feedback email with a fixed
 * recipient and subject, one opens the store review page for this app, and the rest open store
 * detail pages for other apps by fixed content identifiers.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace MopReader.Views
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }

        private void BTN_Email_Click(object sender, EventArgs e)
        {
            EmailComposeTask ect = new EmailComposeTask();
            ect.To = "feedback@mailhost.example";
            ect.Subject = "关于 Mop猫扑";

            ect.Show();
        }
        private void BTN_Rating_Click(object sender, EventArgs e)
        {
            var task = new MarketplaceReviewTask();

            task.Show();
        }

        private void ChinaDaily_Click(object sender, RoutedEventArgs e)
        {
            ShowApp("YOUR_CHINADAILY_APP_ID");
        }

        private void NewYorkTimes_Click(object sender, RoutedEventArgs e)
        {
            ShowApp("YOUR_NEWYORKTIMES_APP_ID");
        }

        private void CNN_Click(object sender, RoutedEventArgs e)
        {
            ShowApp("YOUR_CNN_APP_ID");
        }

        /// <summary>
        /// Every app button funnels through here, and the identifier alone selects which store
        /// detail page opens.
        /// </summary>
        private void ShowApp(string AppId)
        {
            var market = new MarketplaceDetailTask();
            market.ContentIdentifier = AppId;
            market.Show();
        }

        private void EasyWord_Click(object sender, RoutedEventArgs e)
        {
            ShowApp("YOUR_EASYWORD_APP_ID");
        }
    }
}
