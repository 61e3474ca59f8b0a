// Stand-in for Xamarin.Forms (not served by NuGet here): bindable objects, bindings, the element tree. No renderer: nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    /// <summary>Used for attached properties (Grid.Row, NavigationPage.TitleView, …); ordinary properties are plain CLR properties.</summary>
    public sealed class BindableProperty
    {
        BindableProperty(string name, Type returnType, Type declaringType, object defaultValue)
        { PropertyName = name; ReturnType = returnType; DeclaringType = declaringType; DefaultValue = defaultValue; }
        public string PropertyName { get; }
        public Type ReturnType { get; }
        public Type DeclaringType { get; }
        public object DefaultValue { get; }
        /// <summary>
        /// This takes no binding mode, validation, coercion or change callbacks, unlike the
        /// Xamarin.Forms Create, so properties made here only store and report values.
        /// </summary>
        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue);
        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue);
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class Binding
    {
        public Binding() { }
        public Binding(string path, IValueConverter converter = null, object converterParameter = null)
        { Path = path; Converter = converter; ConverterParameter = converterParameter; }
        /// <summary>"" or "." (the context), "KOD" (a property), "[KOD]" (an indexer such as DataRow's), or a dotted chain.</summary>
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
    }

    public class BindableObject : INotifyPropertyChanged
    {
        readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        readonly List<BindingExpression> bindings = new List<BindingExpression>();
        object bindingContext;
        bool ownContext;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler BindingContextChanged;

        public void SetValue(BindableProperty property, object value)
        {
            // PropertyChanged is always raised, even when the new value equals the stored one;
            // Xamarin.Forms raises it only on an actual change.
            values[property] = value;
            OnPropertyChanged(property.PropertyName);
        }
        public object GetValue(BindableProperty property) => values.TryGetValue(property, out var v) ? v : property.DefaultValue;
        public void ClearValue(BindableProperty property) { values.Remove(property); OnPropertyChanged(property.PropertyName); }
        public bool IsSet(BindableProperty property) => values.ContainsKey(property);

        /// <summary>The context given to this object, or (when none was given) the one inherited from the parent element.</summary>
        public object BindingContext
        {
            get => bindingContext;
            set { ownContext = value != null; ChangeContext(value); }
        }

        internal void InheritBindingContext(object context)
        {
            if (!ownContext) ChangeContext(context);
        }

        void ChangeContext(object context)
        {
            if (ReferenceEquals(context, bindingContext)) return;
            bindingContext = context;
            foreach (var b in bindings) b.Apply(context);
            OnBindingContextChanged();
        }

        protected virtual void OnBindingContextChanged()
        {
            foreach (var child in BindingChildren()) child.InheritBindingContext(bindingContext);
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(BindingContext));
        }

        internal virtual IEnumerable<BindableObject> BindingChildren() => Enumerable.Empty<BindableObject>();

        /// <summary>Binds the CLR property <paramref name="propertyName"/> to binding.Path of the BindingContext.</summary>
        public void SetBinding(string propertyName, Binding binding)
        {
            // This binds a CLR property found by reflection, one way only, and ConvertBack is
            // never called. Xamarin.Forms instead binds a BindableProperty and also supports
            // two-way and one-way-to-source modes.
            var prop = GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new ArgumentException($"{GetType().Name} has no property {propertyName}");
            bindings.RemoveAll(b => b.Property.Name == propertyName);
            var expr = new BindingExpression(this, prop, binding);
            bindings.Add(expr);
            if (bindingContext != null) expr.Apply(bindingContext);
        }
        public void RemoveBinding(string propertyName) => bindings.RemoveAll(b => b.Property.Name == propertyName);

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        sealed class BindingExpression
        {
            readonly BindableObject target;
            public readonly PropertyInfo Property;
            readonly Binding binding;
            INotifyPropertyChanged source;

            public BindingExpression(BindableObject target, PropertyInfo property, Binding binding) { this.target = target; Property = property; this.binding = binding; }

            public void Apply(object context)
            {
                if (!ReferenceEquals(source, context))
                {
                    if (source != null) source.PropertyChanged -= SourceChanged;
                    source = context as INotifyPropertyChanged;
                    if (source != null) source.PropertyChanged += SourceChanged;
                }
                if (context == null) return;
                object value = Resolve(context, binding.Path);
                if (binding.Converter != null)
                    value = binding.Converter.Convert(value, Property.PropertyType, binding.ConverterParameter, CultureInfo.CurrentCulture);
                if (TryConvert(value, Property.PropertyType, out var converted)) Property.SetValue(target, converted);
            }

            void SourceChanged(object sender, PropertyChangedEventArgs e)
            {
                // Only the first segment of the path is watched, so a change deeper in a dotted
                // chain does not refresh the target; Xamarin.Forms listens at every step of the
                // path.
                var path = (binding.Path ?? "").Trim();
                var first = path.Split('.', '[')[0];
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == first || (path.StartsWith("[") && e.PropertyName.StartsWith("Item")))
                    Apply(sender);
            }
        }

        internal static object Resolve(object context, string path)
        {
            path = (path ?? "").Trim();
            object current = context;
            int i = 0;
            while (current != null && i < path.Length)
            {
                if (path[i] == '.') { i++; continue; }
                if (path[i] == '[')
                {
                    int end = path.IndexOf(']', i);
                    var key = path.Substring(i + 1, end - i - 1).Trim();
                    i = end + 1;
                    current = Index(current, key);
                }
                else
                {
                    int end = path.IndexOfAny(new[] { '.', '[' }, i);
                    if (end < 0) end = path.Length;
                    var name = path.Substring(i, end - i).Trim();
                    i = end;
                    var p = current.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    current = p?.GetValue(current);
                }
            }
            return current;
        }

        static object Index(object obj, string key)
        {
            if (obj is IList list && int.TryParse(key, out var n)) return list[n];
            var indexers = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 1).ToList();
            var byString = indexers.FirstOrDefault(p => p.GetIndexParameters()[0].ParameterType == typeof(string));
            if (byString != null) return byString.GetValue(obj, new object[] { key });
            var byInt = indexers.FirstOrDefault(p => p.GetIndexParameters()[0].ParameterType == typeof(int));
            if (byInt != null && int.TryParse(key, out n)) return byInt.GetValue(obj, new object[] { n });
            return null;
        }

        /// <summary>Converts a bound value to a property's type (as a binding would): assignable, string, IConvertible, type converters, implicit operators.</summary>
        internal static bool TryConvert(object value, Type type, out object result)
        {
            result = value;
            var under = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull && under != typeof(string))
            {
                result = null;
                return !type.IsValueType || under != type;
            }
            if (type.IsInstanceOfType(value)) return true;
            try
            {
                if (under == typeof(string)) { result = value is IConvertible c ? c.ToString(CultureInfo.CurrentCulture) : value.ToString(); return true; }
                var cast = under.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == under && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
                if (cast != null) { result = cast.Invoke(null, new[] { value }); return true; }
                var converter = TypeDescriptor.GetConverter(under);
                if (value is string s && converter != null && converter.CanConvertFrom(typeof(string))) { result = converter.ConvertFromInvariantString(s); return true; }
                if (under.IsEnum) { result = Enum.ToObject(under, value); return true; }
                if (value is IConvertible) { result = System.Convert.ChangeType(value, under, CultureInfo.InvariantCulture); return true; }
            }
            catch (Exception) { }
            result = value;
            return false;
        }
    }

    public class Element : BindableObject
    {
        Element parent;
        public string StyleId { get; set; }
        public Element Parent
        {
            get => parent;
            set { parent = value; InheritBindingContext(value?.BindingContext); }
        }

        /// <summary>The element's children (layout children, content, cells' views, pages).</summary>
        public IEnumerable<Element> LogicalChildren => LogicalChildrenCore();
        internal virtual IEnumerable<Element> LogicalChildrenCore() => Enumerable.Empty<Element>();
        internal override IEnumerable<BindableObject> BindingChildren() => LogicalChildrenCore();

        /// <summary>Finds an x:Name'd object in the nearest name scope (set by the XAML loader), else a descendant whose StyleId is the name.</summary>
        public T FindByName<T>(string name)
        {
            for (Element e = this; e != null; e = e.Parent)
            {
                var scope = Internals.NameScope.GetNameScope(e);
                if (scope != null) { var found = scope.FindByName(name); if (found != null) return (T)found; }
            }
            // The StyleId fallback belongs to this stub; Xamarin.Forms looks names up in name
            // scopes only.
            return (T)(object)Descendants(this).FirstOrDefault(d => d.StyleId == name);
        }

        static IEnumerable<Element> Descendants(Element e)
        {
            foreach (var c in e.LogicalChildrenCore().Where(c => c != null))
            {
                yield return c;
                foreach (var d in Descendants(c)) yield return d;
            }
        }
    }
}

namespace Xamarin.Forms.Internals
{
    public interface INameScope
    {
        object FindByName(string name);
        void RegisterName(string name, object scopedElement);
    }

    /// <summary>The names (x:Name) of one XAML page or template; the XAML loader registers them and sets the scope on the root.</summary>
    public class NameScope : INameScope
    {
        static readonly BindableProperty NameScopeProperty = BindableProperty.CreateAttached("NameScope", typeof(INameScope), typeof(NameScope));
        readonly Dictionary<string, object> names = new Dictionary<string, object>();
        public object FindByName(string name) => names.TryGetValue(name, out var o) ? o : null;
        public void RegisterName(string name, object scopedElement)
        {
            if (names.ContainsKey(name)) throw new ArgumentException($"An element with the name \"{name}\" already exists in this NameScope");
            names[name] = scopedElement;
        }
        public static INameScope GetNameScope(BindableObject bindable) => (INameScope)bindable.GetValue(NameScopeProperty);
        public static void SetNameScope(BindableObject bindable, INameScope value) => bindable.SetValue(NameScopeProperty, value);
    }
}
