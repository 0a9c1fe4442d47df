// Stand-in for the Silverlight core of the Windows Phone SDK (System.Windows and the namespaces beside it): the
// application object, the element tree with its inherited DataContext and name scopes, resources, and the one UI
// thread. Headless: nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Resources;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public UIElement RootVisual { get; set; }

        public Interop.SilverlightHost Host { get; } = new Interop.SilverlightHost();

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>
        /// Opens "[/]Assembly;component/path" from that assembly's embedded resources; null when there is none.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string[] parts = uriResource.OriginalString.TrimStart('/').Split(";component/");
            // Only embedded manifest resources are read, under the name that follows
            // ";component/". Silverlight also resolves content files in the package and URIs
            // without an assembly part, and those give null here.
            Stream stream = parts.Length == 2 ? Assembly.Load(parts[0]).GetManifestResourceStream(parts[1]) : null;
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            using (Stream stream = GetResourceStream(resourceLocator).Stream)
            {
                XamlLoader.Load(component, stream);
            }
        }

        internal bool OnUnhandledException(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(e, false);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; }

        public bool Handled { get; set; }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Threading.Dispatcher Dispatcher { get; } = new Threading.Dispatcher();
    }

    /// <summary>
    /// The phone's HTTP stack buffers each response, so its stream can Seek. Each request counts as pending until
    /// its callback hands the result to the UI thread.
    /// </summary>
    internal class BufferingWebRequestCreator : IWebRequestCreate
    {
        [ModuleInitializer]
        internal static void Register()
        {
            WebRequest.RegisterPrefix("http://", new BufferingWebRequestCreator());
        }

        public WebRequest Create(Uri uri)
        {
            var request = (HttpWebRequest)WebRequest.CreateDefault(uri);
            request.AllowReadStreamBuffering = true;
            Deployment.Current.Dispatcher.RequestStarted();
            return request;
        }
    }

    /// <summary>
    /// This class has no dependency property system. Silverlight's DependencyObject has GetValue,
    /// SetValue, ClearValue and a Dispatcher, and none of them exist in this stub.
    /// </summary>
    public class DependencyObject
    {
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public double Opacity { get; set; } = 1;
    }

    public class FrameworkElement : UIElement
    {
        private object _DataContext;
        private bool _HasDataContext;
        internal FrameworkElement _Parent;
        internal Dictionary<string, object> _Names;

        /// <summary>
        /// Raised when the DataContext this element sees changes, set here or inherited.
        /// </summary>
        internal event Action DataContextChanged;

        public object DataContext
        {
            get { return _HasDataContext ? _DataContext : _Parent?.DataContext; }
            set
            {
                _DataContext = value;
                _HasDataContext = true;
                OnDataContextChanged();
            }
        }

        public string Name { get; set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public event RoutedEventHandler Loaded;

        public event RoutedEventHandler Unloaded;

        public object FindName(string name)
        {
            for (FrameworkElement element = this; element != null; element = element._Parent)
            {
                if (element._Names != null)
                    return element._Names.TryGetValue(name, out object found) ? found : null;
            }
            return null;
        }

        internal virtual IEnumerable<FrameworkElement> LogicalChildren => Enumerable.Empty<FrameworkElement>();

        internal static void SetParent(FrameworkElement child, FrameworkElement parent)
        {
            if (child == null)
                return;
            child._Parent = parent;
            if (!child._HasDataContext)
                child.OnDataContextChanged();
        }

        private void OnDataContextChanged()
        {
            DataContextChanged?.Invoke();
            foreach (FrameworkElement child in LogicalChildren.Where(c => !c._HasDataContext))
                child.OnDataContextChanged();
        }

        /// <summary>
        /// Loaded and Unloaded fire only when these two methods are called. Silverlight raises them
        /// itself as elements join or leave the live visual tree.
        /// </summary>
        internal void RaiseLoaded() => Loaded?.Invoke(this, new RoutedEventArgs());

        internal void RaiseUnloaded() => Unloaded?.Invoke(this, new RoutedEventArgs());
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class DataTemplate : DependencyObject
    {
        internal Func<FrameworkElement> _Create;

        /// <summary>
        /// The element that shows one item: the template's content on the item, or the item's text without one.
        /// </summary>
        internal static FrameworkElement Show(DataTemplate template, object item, FrameworkElement parent)
        {
            FrameworkElement shown = template?._Create() ?? new Controls.TextBlock { Text = Convert.ToString(item) };
            shown.DataContext = item;
            FrameworkElement.SetParent(shown, parent);
            return shown;
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        /// <summary>
        /// Setting this has no effect in this headless stub. On the phone it shows the frame rate
        /// counters on screen.
        /// </summary>
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        /// <summary>
        /// The contentType argument is dropped and there is no ContentType property, unlike
        /// Silverlight's StreamResourceInfo.
        /// </summary>
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
        }

        public Stream Stream { get; }
    }
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, Globalization.CultureInfo culture);

        object ConvertBack(object value, Type targetType, object parameter, Globalization.CultureInfo culture);
    }
}

namespace System.Windows.Ink
{
    /// <summary>
    /// FavoritesPage.xaml.cs imports this namespace and uses nothing in it; a namespace needs one type to exist.
    /// </summary>
    public class Stroke
    {
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// The one UI thread: queued actions run on it one at a time, in order.
    /// </summary>
    public class Dispatcher
    {
        private readonly Queue<Action> _Queue = new Queue<Action>();
        private readonly Thread _Thread;
        private bool _Busy;
        private int _PendingRequests;
        private Exception _Fault;

        internal Dispatcher()
        {
            // Actions run on a background thread started here rather than on a real UI thread, so
            // nothing is drawn and the thread ends with the process.
            _Thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            _Thread.Start();
        }

        /// <summary>
        /// Raised on the UI thread each time the queue has run dry.
        /// </summary>
        internal event Action Idle;

        public bool CheckAccess() => Thread.CurrentThread == _Thread;

        /// <summary>
        /// This returns void, while Silverlight's Dispatcher.BeginInvoke returns a
        /// DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            lock (_Queue)
            {
                // Off the UI thread, this is a web request's callback handing over its result.
                if (!CheckAccess() && _PendingRequests > 0)
                    _PendingRequests--;
                Post(a);
            }
        }

        internal void Post(Action a)
        {
            lock (_Queue)
            {
                _Queue.Enqueue(a);
                Monitor.PulseAll(_Queue);
            }
        }

        internal void PostAfter(TimeSpan delay, Action a) => Task.Delay(delay).ContinueWith(t => Post(a));

        internal void RequestStarted()
        {
            lock (_Queue)
                _PendingRequests++;
        }

        /// <summary>
        /// Waits until nothing is queued or running and no web request awaits its answer, then throws what the app
        /// left unhandled meanwhile.
        /// </summary>
        internal void WaitIdle()
        {
            lock (_Queue)
            {
                DateTime end = DateTime.UtcNow.AddSeconds(30);
                while (_Queue.Count > 0 || _Busy || _PendingRequests > 0)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_Queue, left))
                        throw new TimeoutException("The UI thread did not become idle.");
                }
                Exception fault = _Fault;
                _Fault = null;
                if (fault != null)
                    throw new InvalidOperationException("The app left an exception unhandled.", fault);
            }
        }

        private void Run()
        {
            while (true)
            {
                Action a;
                lock (_Queue)
                {
                    while (_Queue.Count == 0)
                        Monitor.Wait(_Queue);
                    a = _Queue.Dequeue();
                    _Busy = true;
                }
                Execute(a);
                bool drained;
                lock (_Queue)
                    drained = _Queue.Count == 0;
                if (drained)
                    Execute(() => Idle?.Invoke());
                lock (_Queue)
                {
                    _Busy = false;
                    Monitor.PulseAll(_Queue);
                }
            }
        }

        private void Execute(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                if (Application.Current == null || !Application.Current.OnUnhandledException(e))
                {
                    lock (_Queue)
                        _Fault = _Fault ?? e;
                }
            }
        }
    }
}
