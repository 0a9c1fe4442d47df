// Stand-in for the Windows Phone SDK's Silverlight controls, media and animation types that the app's code and
// XAML use (System.Windows.Controls, .Primitives, .Documents, .Media, .Media.Animation). Headless: they keep the
// state the app sets and reads; nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement _Owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            _Owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            FrameworkElement.SetParent(item as FrameworkElement, _Owner);
        }
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }

        public Brush Background { get; set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren => Children.OfType<FrameworkElement>();
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    [ContentProperty("Inlines")]
    public class TextBlock : FrameworkElement
    {
        private string _Text;

        /// <summary>
        /// With runs inside, the text is theirs joined.
        /// </summary>
        public string Text
        {
            get { return Inlines.Count > 0 ? string.Concat(Inlines.Select(r => r.Text)) : _Text; }
            // Setting Text leaves Inlines alone, so once runs have been added the set text is no
            // longer returned. In Silverlight, setting Text replaces the inlines.
            set { _Text = value; }
        }

        public Brush Foreground { get; set; }

        public List<Run> Inlines { get; } = new List<Run>();
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object _Content;

        public object Content
        {
            get { return _Content; }
            set
            {
                _Content = value;
                FrameworkElement.SetParent(value as FrameworkElement, this);
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren => new[] { _Content as FrameworkElement }.Where(c => c != null);
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void PerformClick()
        {
            if (IsEnabled)
                Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList RemovedItems { get; }

        public IList AddedItems { get; }
    }

    /// <summary>
    /// Shows each item of ItemsSource through ItemTemplate, made again whenever the collection changes.
    /// </summary>
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        private IEnumerable _ItemsSource;
        private DataTemplate _ItemTemplate;
        private List<FrameworkElement> _Containers = new List<FrameworkElement>();

        public ItemsControl()
        {
            Items = new UIElementCollection(this);
        }

        public UIElementCollection Items { get; }

        public IEnumerable ItemsSource
        {
            get { return _ItemsSource; }
            set
            {
                if (_ItemsSource is INotifyCollectionChanged old)
                    old.CollectionChanged -= OnCollectionChanged;
                // Items keeps its content when ItemsSource is set, and both are listed as
                // children. Silverlight throws when ItemsSource is set while Items is not empty.
                _ItemsSource = value;
                if (value is INotifyCollectionChanged changing)
                    changing.CollectionChanged += OnCollectionChanged;
                OnItemsChanged();
            }
        }

        public DataTemplate ItemTemplate
        {
            get { return _ItemTemplate; }
            set
            {
                _ItemTemplate = value;
                OnItemsChanged();
            }
        }

        internal IList<FrameworkElement> Containers => _Containers;

        internal override IEnumerable<FrameworkElement> LogicalChildren => Items.OfType<FrameworkElement>().Concat(_Containers);

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => OnItemsChanged();

        internal virtual void OnItemsChanged()
        {
            // Every change remakes every container, including those for items that stayed, whereas
            // Silverlight keeps the containers of those items.
            _Containers = (_ItemsSource ?? new object[0]).Cast<object>().Select(item => DataTemplate.Show(_ItemTemplate, item, this)).ToList();
        }
    }

    /// <summary>
    /// Setting SelectedIndex raises SelectionChanged; when the selected item leaves ItemsSource the selection goes
    /// back to -1, also with SelectionChanged.
    /// </summary>
    public class ListBox : ItemsControl
    {
        private int _SelectedIndex = -1;
        private object _SelectedItem;

        public int SelectedIndex
        {
            get { return _SelectedIndex; }
            // The item is taken from ItemsSource only, so with a null ItemsSource any index from 0
            // up throws. Silverlight selects among Items as well.
            set { Select(value, value < 0 ? null : ItemsSource.Cast<object>().ElementAt(value)); }
        }

        public object SelectedItem => _SelectedItem;

        public event SelectionChangedEventHandler SelectionChanged;

        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (_SelectedIndex == -1)
                return;
            int index = (ItemsSource ?? new object[0]).Cast<object>().ToList().IndexOf(_SelectedItem);
            if (index == -1)
                Select(-1, null);
            else
                _SelectedIndex = index;
        }

        private void Select(int index, object item)
        {
            if (index == _SelectedIndex)
                return;
            object old = _SelectedItem;
            _SelectedIndex = index;
            _SelectedItem = item;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, item == null ? new object[0] : new[] { item }));
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    [ContentProperty("Child")]
    public class Popup : FrameworkElement
    {
        private UIElement _Child;

        public UIElement Child
        {
            get { return _Child; }
            set
            {
                _Child = value;
                FrameworkElement.SetParent(value as FrameworkElement, this);
            }
        }

        public bool IsOpen { get; set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren => new[] { _Child as FrameworkElement }.Where(c => c != null);
    }
}

namespace System.Windows.Documents
{
    public class Run : DependencyObject
    {
        public string Text { get; set; }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public sealed class Colors
    {
        public static Color Black => Color.FromArgb(255, 0, 0, 0);

        public static Color White => Color.FromArgb(255, 255, 255, 255);

        public static Color Red => Color.FromArgb(255, 255, 0, 0);

        public static Color Green => Color.FromArgb(255, 0, 128, 0);
    }

    public abstract class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    public abstract class Timeline : DependencyObject
    {
        internal string _TargetName;
        internal string _TargetProperty;

        /// <summary>
        /// The values the animation passes through, each with the time it is reached.
        /// </summary>
        internal virtual IEnumerable<KeyValuePair<TimeSpan, double>> Frames => Enumerable.Empty<KeyValuePair<TimeSpan, double>>();
    }

    /// <summary>
    /// Begin gives each target its animation's highest value at once and its last value when the animation's time
    /// is up.
    /// </summary>
    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        internal FrameworkElement _Scope;
        private int _Runs;

        public List<Timeline> Children { get; } = new List<Timeline>();

        public static void SetTargetName(Timeline element, string name)
        {
            element._TargetName = name;
        }

        public static void SetTargetProperty(Timeline element, string path)
        {
            element._TargetProperty = path;
        }

        public void Begin()
        {
            int run = ++_Runs;
            foreach (Timeline child in Children)
            {
                object target = _Scope?.FindName(child._TargetName);
                // The target property is looked up by its plain CLR name, so Silverlight property
                // paths such as (UIElement.Opacity) find nothing here. A child whose target or
                // property is not found is skipped, where Silverlight throws.
                PropertyInfo property = target?.GetType().GetProperty(child._TargetProperty);
                List<KeyValuePair<TimeSpan, double>> frames = child.Frames.ToList();
                if (property == null || frames.Count == 0)
                    continue;
                property.SetValue(target, frames.Max(f => f.Value));
                Deployment.Current.Dispatcher.PostAfter(frames.Max(f => f.Key), () =>
                {
                    if (run == _Runs)
                        property.SetValue(target, frames.Last().Value);
                });
            }
        }
    }

    public sealed class DoubleAnimation : Timeline
    {
        /// <summary>
        /// To is a plain double here and is 0 when not set. In Silverlight it is nullable, and an
        /// animation without To ends at the property's base value.
        /// </summary>
        public double To { get; set; }

        public TimeSpan Duration { get; set; }

        internal override IEnumerable<KeyValuePair<TimeSpan, double>> Frames => new[] { KeyValuePair.Create(Duration, To) };
    }

    [ContentProperty("KeyFrames")]
    public sealed class DoubleAnimationUsingKeyFrames : Timeline
    {
        public List<DoubleKeyFrame> KeyFrames { get; } = new List<DoubleKeyFrame>();

        internal override IEnumerable<KeyValuePair<TimeSpan, double>> Frames => KeyFrames.Select(k => KeyValuePair.Create(k.KeyTime, k.Value));
    }

    public abstract class DoubleKeyFrame : DependencyObject
    {
        public TimeSpan KeyTime { get; set; }

        public double Value { get; set; }
    }

    /// <summary>
    /// The key frame kinds differ only in how they interpolate, which Begin ignores, so all three
    /// act alike here.
    /// </summary>
    public sealed class DiscreteDoubleKeyFrame : DoubleKeyFrame
    {
    }

    public sealed class LinearDoubleKeyFrame : DoubleKeyFrame
    {
    }

    public sealed class EasingDoubleKeyFrame : DoubleKeyFrame
    {
    }
}
