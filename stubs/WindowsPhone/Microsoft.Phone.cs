// Stand-in for the phone parts of the Windows Phone SDK and its toolkit that the app's code and XAML use
// (Microsoft.Phone.Controls, .Primitives, .Shell, .Tasks and System.Windows.Navigation): pages and the frame's
// navigation, the web browser, the looping selector, the application bar, the lifetime service and the launchers.
// Headless: nothing is drawn, and the launchers print what the phone would show.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : ContentControl
    {
        public ApplicationBar ApplicationBar { get; set; }

        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);

        internal void NavigatedFrom(NavigationEventArgs e) => OnNavigatedFrom(e);
    }

    /// <summary>
    /// Navigation runs on the UI thread after Navigate returns, as on the phone: the page is made from the class
    /// its XAML names, then OnNavigatedFrom, OnNavigatedTo and, queued after them, Unloaded and Loaded. Back
    /// re-uses the page it returns to.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<KeyValuePair<Uri, PhoneApplicationPage>> _BackStack = new Stack<KeyValuePair<Uri, PhoneApplicationPage>>();
        private Uri _Source;

        public event NavigatedEventHandler Navigated;

        public event NavigationFailedEventHandler NavigationFailed;

        public bool CanGoBack => _BackStack.Count > 0;

        public bool Navigate(Uri source)
        {
            // Navigation cannot be cancelled here, because the frame has no Navigating event and
            // pages have no OnNavigatingFrom. The phone's frame and pages offer both.
            Deployment.Current.Dispatcher.Post(() => Show(source, null));
            return true;
        }

        public void GoBack()
        {
            KeyValuePair<Uri, PhoneApplicationPage> entry = _BackStack.Pop();
            Deployment.Current.Dispatcher.Post(() => Show(entry.Key, entry.Value));
        }

        private void Show(Uri uri, PhoneApplicationPage page)
        {
            string[] parts = uri.OriginalString.Split('?');
            if (page == null)
            {
                Type type = PageType(parts[0]);
                if (type == null)
                {
                    var failed = new NavigationFailedEventArgs(uri, new InvalidOperationException("No XAML was found at the location '" + parts[0] + "'."));
                    NavigationFailed?.Invoke(this, failed);
                    if (!failed.Handled)
                        throw failed.Exception;
                    return;
                }
                page = (PhoneApplicationPage)Activator.CreateInstance(type);
                if (Content != null)
                    _BackStack.Push(KeyValuePair.Create(_Source, (PhoneApplicationPage)Content));
            }
            var old = Content as PhoneApplicationPage;
            var e = new NavigationEventArgs(page, uri);
            old?.NavigatedFrom(e);
            page.NavigationService = new NavigationService(this);
            page.NavigationContext = new NavigationContext((parts.Length > 1 ? parts[1] : "").Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p.Length > 1 ? p[1] : "")));
            Content = page;
            _Source = uri;
            Navigated?.Invoke(this, e);
            page.NavigatedTo(e);
            Deployment.Current.Dispatcher.Post(() =>
            {
                old?.RaiseUnloaded();
                page.RaiseLoaded();
            });
        }

        private static Type PageType(string path)
        {
            var assembly = Application.Current.GetType().Assembly;
            using (Stream xaml = assembly.GetManifestResourceStream(path.TrimStart('/')))
            {
                string name = xaml == null ? null : (string)XDocument.Load(xaml).Root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"));
                return name == null ? null : assembly.GetType(name);
            }
        }
    }

    /// <summary>
    /// Keeps the HTML it is given; LoadCompleted follows on the UI thread.
    /// </summary>
    public class WebBrowser : Control
    {
        internal string Html { get; private set; }

        public event EventHandler<NavigatingEventArgs> Navigating;

        public event LoadCompletedEventHandler LoadCompleted;

        public void NavigateToString(string html)
        {
            Html = html;
            Deployment.Current.Dispatcher.Post(() => LoadCompleted?.Invoke(this, new NavigationEventArgs(null, null)));
        }

        /// <summary>
        /// A link tapped in the page: unless Navigating cancels it, the browser leaves the page for the link.
        /// </summary>
        internal bool TapLink(Uri uri)
        {
            var e = new NavigatingEventArgs(uri);
            Navigating?.Invoke(this, e);
            // Leaving the page only empties Html: no page is fetched and no LoadCompleted follows.
            // The phone's browser loads the link and raises LoadCompleted for it.
            if (!e.Cancel)
                Html = string.Empty;
            return !e.Cancel;
        }
    }

    public class NavigatingEventArgs : CancelEventArgs
    {
        internal NavigatingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public class Pivot : ItemsControl
    {
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public static class TiltEffect
    {
        /// <summary>
        /// The tilt is an animation of the drawn control, and nothing is drawn here.
        /// </summary>
        public static void SetIsTiltEnabled(DependencyObject source, bool value)
        {
        }
    }
}

namespace Microsoft.Phone.Controls.Primitives
{
    public interface ILoopingSelectorDataSource
    {
        object GetNext(object relativeTo);

        object GetPrevious(object relativeTo);

        object SelectedItem { get; set; }

        event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }

    /// <summary>
    /// Shows the data source's selected item through ItemTemplate; a flick moves it to the next or previous item.
    /// </summary>
    public class LoopingSelector : Control
    {
        private ILoopingSelectorDataSource _DataSource;
        private FrameworkElement _Shown;

        public DataTemplate ItemTemplate { get; set; }

        public ILoopingSelectorDataSource DataSource
        {
            get { return _DataSource; }
            set
            {
                if (_DataSource != null)
                    _DataSource.SelectionChanged -= OnSelectionChanged;
                _DataSource = value;
                _DataSource.SelectionChanged += OnSelectionChanged;
                OnSelectionChanged(this, null);
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren => new[] { _Shown }.Where(s => s != null);

        internal void Flick(bool forward)
        {
            DataSource.SelectedItem = forward ? DataSource.GetNext(DataSource.SelectedItem) : DataSource.GetPrevious(DataSource.SelectedItem);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the selected item is made. The toolkit's LoopingSelector also shows the items
            // before and after it, which it gets through GetPrevious and GetNext.
            _Shown = DataTemplate.Show(ItemTemplate, _DataSource.SelectedItem, this);
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;

        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching() => Launching?.Invoke(this, new LaunchingEventArgs());

        internal void RaiseActivated() => Activated?.Invoke(this, new ActivatedEventArgs());

        internal void RaiseDeactivated() => Deactivated?.Invoke(this, new DeactivatedEventArgs());

        internal void RaiseClosing() => Closing?.Invoke(this, new ClosingEventArgs());
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public static class SystemTray
    {
        /// <summary>
        /// The tray is drawn by the phone's shell, and nothing is drawn here.
        /// </summary>
        public static void SetIsVisible(DependencyObject element, bool isVisible)
        {
        }
    }

    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public enum ApplicationBarMode
    {
        Default,
        Minimized
    }

    [ContentProperty("Buttons")]
    public class ApplicationBar
    {
        public ApplicationBarMode Mode { get; set; }

        /// <summary>
        /// Any number of buttons is accepted here, while the phone's application bar throws when a
        /// fifth button is added.
        /// </summary>
        public IList Buttons { get; } = new ArrayList();

        public IList MenuItems { get; } = new ArrayList();
    }

    /// <summary>
    /// A press of a disabled item does nothing.
    /// </summary>
    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }

        public bool IsEnabled { get; set; } = true;

        public event EventHandler Click;

        internal void PerformClick()
        {
            if (IsEnabled)
                Click?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Here the icon button derives from ApplicationBarMenuItem, which lets Phone cast both lists
    /// to that type. In the SDK the two are separate classes that share only the
    /// IApplicationBarMenuItem interface.
    /// </summary>
    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// The launchers only print a line. On the phone they open another app and deactivate this
        /// one, with OnNavigatedFrom and Deactivated; none of that happens here.
        /// </summary>
        public void Show() => Console.WriteLine("[EmailComposeTask] To: " + To + "  Subject: " + Subject);
    }

    public class MarketplaceReviewTask
    {
        public void Show() => Console.WriteLine("[MarketplaceReviewTask] the review page of this app");
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public void Show() => Console.WriteLine("[MarketplaceDetailTask] ContentIdentifier: " + ContentIdentifier);
    }
}

namespace System.Windows.Navigation
{
    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame _Frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            _Frame = frame;
        }

        public bool Navigate(Uri source) => _Frame.Navigate(source);
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; }
    }

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; }

        public Uri Uri { get; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; }

        public Exception Exception { get; }

        public bool Handled { get; set; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);
}

namespace System.Net
{
    public static class HttpUtility
    {
        public static string HtmlDecode(string html) => WebUtility.HtmlDecode(html);
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The app's settings, kept in a file of the isolated store so that they last from one run to the next.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private readonly Dictionary<string, object> _Values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName))
                    return;
                using (var reader = new StreamReader(store.OpenFile(FileName, FileMode.Open)))
                {
                    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        string[] fields = line.Split('\t');
                        // Values come back through Convert.ChangeType from invariant text, so only
                        // values of types that convert to and from such text are read back, such
                        // as strings, numbers and bools. The phone's settings serialize the values
                        // instead.
                        _Values[fields[0]] = Convert.ChangeType(fields[2], Type.GetType(fields[1]), Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Each get reads a new instance from the file, and each set rewrites the file at once from
        /// that instance's values. On the phone, ApplicationSettings is one shared instance,
        /// written by Save or when the app closes.
        /// </summary>
        public static IsolatedStorageSettings ApplicationSettings => new IsolatedStorageSettings();

        public object this[string key]
        {
            get { return _Values[key]; }
            set
            {
                _Values[key] = value;
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                using (var writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create)))
                {
                    foreach (KeyValuePair<string, object> pair in _Values)
                        writer.WriteLine(pair.Key + "\t" + pair.Value.GetType().FullName + "\t" + Convert.ToString(pair.Value, Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        public bool Contains(string key) => _Values.ContainsKey(key);
    }
}
