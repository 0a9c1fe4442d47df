// Stand-in for the phone: it starts the app as the phone does (creates App, raises Launching, navigates to the page
// that WMAppManifest.xml names), prints the current page as text whenever it changes, and takes the commands a
// finger would give. Each command runs once the UI thread is idle, so each page has loaded before the next.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Primitives;
using Microsoft.Phone.Shell;
using MopReader;

namespace PhoneHost
{
    public class Phone
    {
        public const string Help = "commands: tap [list] N | bar N|text | menu N|text | click text | link N | picker next|prev | back | deactivate | activate";
        private readonly Dispatcher _UI = Deployment.Current.Dispatcher;
        private readonly TextWriter _Output;
        private string _Shown;

        public Phone(TextWriter output)
        {
            _Output = output;
            _UI.Idle += () =>
            {
                string shown = Render();
                if (shown != _Shown)
                    _Output.Write(_Shown = shown);
            };
        }

        public App App { get; private set; }

        public PhoneApplicationPage Page => App.RootFrame.Content as PhoneApplicationPage;

        public void Start()
        {
            _UI.Post(() =>
            {
                App = new App();
                PhoneApplicationService.Current.RaiseLaunching();
                using (Stream manifest = typeof(App).Assembly.GetManifestResourceStream("Properties/WMAppManifest.xml"))
                {
                    string start = (string)XDocument.Load(manifest).Descendants("DefaultTask").First().Attribute("NavigationPage");
                    App.RootFrame.Navigate(new Uri("/" + start, UriKind.Relative));
                }
            });
            _UI.WaitIdle();
        }

        /// <summary>
        /// Runs one typed command on the UI thread and waits until the app is idle again; false once the app has
        /// closed.
        /// </summary>
        public bool Execute(string command)
        {
            bool open = true;
            _UI.Post(() => open = Run(command.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            _UI.WaitIdle();
            return open;
        }

        private bool Run(string[] words)
        {
            string last = words.LastOrDefault();
            int.TryParse(last, out int index);
            switch (words.FirstOrDefault())
            {
                case "tap":
                    ListBox list = Visible(Page).OfType<ListBox>().FirstOrDefault(l => words.Length < 3 || l.Name == words[1]);
                    if (list != null && index >= 0 && index < list.Containers.Count)
                        list.SelectedIndex = index;
                    break;
                case "bar":
                case "menu":
                    IList items = words[0] == "bar" ? Page.ApplicationBar?.Buttons : Page.ApplicationBar?.MenuItems;
                    (items?.Cast<ApplicationBarMenuItem>().Where((item, i) => item.Text == last || i.ToString() == last).FirstOrDefault())?.PerformClick();
                    break;
                case "click":
                    Visible(Page).OfType<Button>().FirstOrDefault(b => Convert.ToString(b.Content) == string.Join(" ", words.Skip(1)))?.PerformClick();
                    break;
                case "link":
                    WebBrowser browser = Visible(Page).OfType<WebBrowser>().FirstOrDefault();
                    string link = browser == null ? null : Links(browser).ElementAtOrDefault(index);
                    if (link != null)
                        _Output.WriteLine(browser.TapLink(new Uri(link, UriKind.RelativeOrAbsolute)) ? "(the browser left for " + link + ")" : "(the app cancelled the link)");
                    break;
                case "picker":
                    Visible(Page).OfType<LoopingSelector>().FirstOrDefault()?.Flick(last == "next");
                    break;
                case "back":
                    if (!App.RootFrame.CanGoBack)
                    {
                        PhoneApplicationService.Current.RaiseClosing();
                        return false;
                    }
                    App.RootFrame.GoBack();
                    break;
                case "deactivate":
                    Page.NavigatedFrom(new NavigationEventArgs(Page, null));
                    PhoneApplicationService.Current.RaiseDeactivated();
                    break;
                // Activation keeps the same App and page objects, as the phone does when it
                // returns to a dormant app. A phone that has tombstoned the app creates them anew,
                // and that never happens here.
                case "activate":
                    PhoneApplicationService.Current.RaiseActivated();
                    Page.NavigatedTo(new NavigationEventArgs(Page, null));
                    break;
                default:
                    _Output.WriteLine(Help);
                    break;
            }
            return true;
        }

        private static IEnumerable<FrameworkElement> Visible(FrameworkElement element)
        {
            if (element == null || Hidden(element))
                return Enumerable.Empty<FrameworkElement>();
            return new[] { element }.Concat(element.LogicalChildren.SelectMany(Visible));
        }

        private static bool Hidden(FrameworkElement element) =>
            element.Visibility == Visibility.Collapsed || element.Opacity == 0 || element is Popup { IsOpen: false };

        private static IEnumerable<string> Links(WebBrowser browser) =>
            Regex.Matches(browser.Html ?? "", "href=\"([^\"]*)\"").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value));

        /// <summary>
        /// The current page as text: what is visible on it, then its app bar.
        /// </summary>
        public string Render()
        {
            if (Page == null)
                return "";
            var text = new StringBuilder("==== " + Page.GetType().Name + " ====\n");
            Render(Page, text, "");
            if (Page.ApplicationBar != null)
            {
                foreach (var bar in new[] { ("[app bar]", Page.ApplicationBar.Buttons), ("[menu]", Page.ApplicationBar.MenuItems) }.Where(b => b.Item2.Count > 0))
                    text.AppendLine(bar.Item1 + " " + string.Join(" | ", bar.Item2.Cast<ApplicationBarMenuItem>().Select((b, i) => i + " " + b.Text + (b.IsEnabled ? "" : " (off)"))));
            }
            return text.ToString();
        }

        private static void Render(FrameworkElement element, StringBuilder text, string indent)
        {
            if (Hidden(element))
                return;
            switch (element)
            {
                case TextBlock block:
                    if (!string.IsNullOrEmpty(block.Text))
                        text.AppendLine(indent + block.Text);
                    return;
                case Button button:
                    text.AppendLine(indent + "[button] " + button.Content + (button.IsEnabled ? "" : " (off)"));
                    return;
                case ProgressBar _:
                    text.AppendLine(indent + "[progress bar]");
                    return;
                case WebBrowser browser:
                    string html = Regex.Replace(browser.Html ?? "", "<style>.*?</style>", "", RegexOptions.Singleline);
                    html = Regex.Replace(Regex.Replace(html, "</div>|</p>|<br\\s*/?>", "\n"), "<[^>]+>", "");
                    text.AppendLine(indent + "[browser]");
                    foreach (string line in WebUtility.HtmlDecode(html).Split('\n').Select(l => l.Trim()).Where(l => l != ""))
                        text.AppendLine(indent + "  " + line);
                    foreach (var link in Links(browser).Select((l, i) => i + " " + l))
                        text.AppendLine(indent + "  link " + link);
                    return;
                case ListBox list:
                    text.AppendLine(indent + "[" + list.Name + "]");
                    for (int i = 0; i < list.Containers.Count; i++)
                    {
                        var item = new StringBuilder();
                        Render(list.Containers[i], item, "");
                        text.AppendLine(indent + "  " + i + (i == list.SelectedIndex ? "* " : "  ") + item.ToString().TrimEnd().Replace(Environment.NewLine, " | "));
                    }
                    return;
                case LoopingSelector _:
                    text.AppendLine(indent + "[picker]");
                    break;
                case PivotItem pivotItem:
                    text.AppendLine(indent + "[" + pivotItem.Header + "]");
                    break;
            }
            foreach (FrameworkElement child in element.LogicalChildren)
                Render(child, text, indent + (element is LoopingSelector || element is PivotItem ? "  " : ""));
        }
    }

    public static class Program
    {
        public static int Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            var phone = new Phone(Console.Out);
            try
            {
                phone.Start();
                Console.WriteLine(Phone.Help);
                for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
                {
                    if (!phone.Execute(line))
                        break;
                }
                return 0;
            }
            catch (InvalidOperationException e) when (e.InnerException != null)
            {
                Console.WriteLine("The app has crashed: " + e.InnerException);
                return 1;
            }
        }
    }
}
