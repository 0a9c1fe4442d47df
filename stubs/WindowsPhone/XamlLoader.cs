// Stand-in for the XAML parser behind Silverlight's Application.LoadComponent: it creates the elements, sets the
// properties the stand-in declares (others are skipped), hooks events to the component's methods by name, fills
// property elements and content, and applies {Binding} and {StaticResource}.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class XamlLoader
    {
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] PresentationNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Documents",
            "System.Windows.Media", "System.Windows.Media.Animation"
        };
        private static readonly object Unset = new object();

        private class Context
        {
            public object Component;
            public Dictionary<string, object> Names = new Dictionary<string, object>();
            public List<ResourceDictionary> Resources = new List<ResourceDictionary>();

            public object Lookup(string key)
            {
                foreach (ResourceDictionary resources in Enumerable.Reverse(Resources).Append(Application.Current?.Resources))
                {
                    if (resources != null && resources.TryGetValue(key, out object found))
                        return found;
                }
                return null;
            }
        }

        public static void Load(object component, Stream xaml)
        {
            var context = new Context { Component = component };
            if (component is FrameworkElement element)
            {
                element._Names = context.Names;
                context.Resources.Add(element.Resources);
            }
            Apply(component, XDocument.Load(xaml).Root, context, component as FrameworkElement);
        }

        private static object Create(XElement element, Context context, FrameworkElement owner)
        {
            // An element whose type cannot be found returns null, and the caller skips it along
            // with all of its content. Silverlight's parser fails the load on an unknown element
            // type.
            Type type = ResolveType(element.Name.NamespaceName, element.Name.LocalName);
            if (type == null)
                return null;
            object created = Activator.CreateInstance(type);
            Apply(created, element, context, owner);
            return created;
        }

        private static void Apply(object target, XElement element, Context context, FrameworkElement owner)
        {
            owner = target as FrameworkElement ?? owner;
            if (target is Storyboard storyboard)
                storyboard._Scope = context.Component as FrameworkElement;
            // Any attribute that is not x:Name and names no writable property, event or attached
            // setter is skipped without error. Silverlight's parser raises a XamlParseException
            // for an unknown member.
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName;
                int dot = name.IndexOf('.');
                if (attribute.Name.NamespaceName == Xaml)
                {
                    if (name == "Name")
                    {
                        context.Names[attribute.Value] = target;
                        if (target is FrameworkElement named)
                            named.Name = attribute.Value;
                    }
                }
                else if (dot > 0)
                {
                    // An attached property, set through its owner's static SetXxx.
                    string ns = attribute.Name.NamespaceName == "" ? element.Name.NamespaceName : attribute.Name.NamespaceName;
                    MethodInfo setter = ResolveType(ns, name.Substring(0, dot))?.GetMethod("Set" + name.Substring(dot + 1));
                    object value = setter == null ? Unset : ConvertValue(attribute.Value, setter.GetParameters()[1].ParameterType);
                    if (value != Unset)
                        setter.Invoke(null, new[] { target, value });
                }
                else if (target.GetType().GetProperty(name) is PropertyInfo property && property.CanWrite)
                {
                    SetValue(target, property, attribute.Value, context, owner);
                }
                else if (target.GetType().GetEvent(name) is EventInfo e)
                {
                    MethodInfo handler = context.Component.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    e.AddEventHandler(target, Delegate.CreateDelegate(e.EventHandlerType, context.Component, handler));
                }
            }
            if (target is DataTemplate template)
            {
                // Made anew for each item, with its own names and the resources seen here.
                XElement content = element.Elements().First();
                template._Create = () =>
                {
                    var itemContext = new Context { Component = context.Component, Resources = context.Resources };
                    var root = (FrameworkElement)Create(content, itemContext, null);
                    root._Names = itemContext.Names;
                    return root;
                };
                return;
            }
            foreach (XElement child in element.Elements())
            {
                string name = child.Name.LocalName;
                int dot = name.IndexOf('.');
                if (dot > 0)
                    Fill(target, target.GetType().GetProperty(name.Substring(dot + 1)), child.Elements(), context, owner);
                else
                    Fill(target, target.GetType().GetProperty(target.GetType().GetCustomAttribute<ContentPropertyAttribute>()?.Name ?? ""), new[] { child }, context, owner);
            }
        }

        private static void Fill(object target, PropertyInfo property, IEnumerable<XElement> children, Context context, FrameworkElement owner)
        {
            if (property == null)
                return;
            object current = property.GetValue(target);
            if (current is ResourceDictionary resources && !context.Resources.Contains(resources))
                context.Resources.Add(resources);
            foreach (XElement child in children)
            {
                object value = Create(child, context, owner);
                if (value == null)
                    continue;
                if (current is IDictionary dictionary)
                    dictionary[(string)child.Attribute(XName.Get("Key", Xaml)) ?? (string)child.Attribute(XName.Get("Name", Xaml))] = value;
                else if (current is IList list)
                    list.Add(value);
                else if (property.CanWrite)
                    property.SetValue(target, value);
            }
        }

        private static void SetValue(object target, PropertyInfo property, string text, Context context, FrameworkElement owner)
        {
            if (text.StartsWith("{Binding"))
            {
                new BindingExpression(target, property, text, context, owner);
                return;
            }
            object value = text.StartsWith("{StaticResource ") ? context.Lookup(text.Substring(16).TrimEnd('}').Trim()) : ConvertValue(text, property.PropertyType);
            // A missing {StaticResource} key gives null here and leaves the property untouched.
            // Silverlight fails the load with a XamlParseException instead.
            if (value != null && value != Unset && property.PropertyType.IsInstanceOfType(value))
                property.SetValue(target, value);
        }

        private static object ConvertValue(string text, Type type)
        {
            if (type == typeof(string) || type == typeof(object))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type == typeof(Uri))
                return new Uri(text, UriKind.RelativeOrAbsolute);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool) || type == typeof(int) || type == typeof(double))
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            // Any other type, such as a brush, Thickness or Color, comes back Unset and the
            // attribute is dropped. Silverlight converts such values through its type converters.
            return Unset;
        }

        private static Type ResolveType(string ns, string name)
        {
            IEnumerable<string> namespaces = ns == Presentation ? PresentationNamespaces
                : ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : Enumerable.Empty<string>();
            return namespaces.SelectMany(n => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(n + "." + name)))
                .FirstOrDefault(t => t != null);
        }

        /// <summary>
        /// A one-way {Binding Path, Converter={StaticResource K}}: read from the DataContext the owner sees, again
        /// when that DataContext or a property on the path changes.
        /// </summary>
        private class BindingExpression
        {
            private readonly object _Target;
            private readonly PropertyInfo _Property;
            private readonly FrameworkElement _Owner;
            private readonly string[] _Path = new string[0];
            private readonly IValueConverter _Converter;
            private readonly List<INotifyPropertyChanged> _Sources = new List<INotifyPropertyChanged>();

            public BindingExpression(object target, PropertyInfo property, string text, Context context, FrameworkElement owner)
            {
                _Target = target;
                _Property = property;
                _Owner = owner;
                // Only the path and a Converter given by StaticResource are read. Mode,
                // ConverterParameter, ElementName and the like are not honoured, and values never
                // flow back to the source as a TwoWay binding would.
                foreach (string part in text.Substring(8, text.Length - 9).Split(',').Select(p => p.Trim()).Where(p => p != ""))
                {
                    if (part.StartsWith("Converter="))
                        _Converter = context.Lookup(part.Substring(10).Replace("{StaticResource", "").Trim(' ', '}')) as IValueConverter;
                    else
                        _Path = part.Replace("Path=", "").Split('.');
                }
                _Owner.DataContextChanged += Update;
                Update();
            }

            private void Update()
            {
                foreach (INotifyPropertyChanged source in _Sources)
                    source.PropertyChanged -= OnSourceChanged;
                _Sources.Clear();
                object value = _Owner.DataContext;
                foreach (string step in _Path)
                {
                    if (value is INotifyPropertyChanged source)
                    {
                        source.PropertyChanged += OnSourceChanged;
                        _Sources.Add(source);
                    }
                    PropertyInfo property = value?.GetType().GetProperty(step);
                    if (property == null)
                        return;
                    value = property.GetValue(value);
                }
                if (_Owner.DataContext == null)
                    return;
                if (_Converter != null)
                    value = _Converter.Convert(value, _Property.PropertyType, null, CultureInfo.CurrentCulture);
                if (value != null && !_Property.PropertyType.IsInstanceOfType(value))
                    value = _Property.PropertyType == typeof(string) ? value.ToString() : null;
                if (value != null || !_Property.PropertyType.IsValueType)
                    _Property.SetValue(_Target, value);
            }

            private void OnSourceChanged(object sender, PropertyChangedEventArgs e) => Update();
        }
    }
}
