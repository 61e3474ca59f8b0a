// Stand-in for Xamarin.Forms' XAML loader (Xamarin.Forms.Xaml, not served by NuGet here): builds a page's objects from its embedded .xaml at run time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    [Flags]
    public enum XamlCompilationOptions { Skip = 1 << 0, Compile = 1 << 1 }

    /// <summary>
    /// Nothing in the loader reads this attribute: every page is parsed from its embedded .xaml at
    /// run time, even when it is marked Compile. Xamarin.Forms compiles such pages at build time
    /// with XamlC.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { XamlCompilationOptions = xamlCompilationOptions; }
        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public static class Extensions
    {
        // per assembly: x:Class -> (resource name, parsed document)
        static readonly Dictionary<Assembly, Dictionary<string, (string Resource, XDocument Doc)>> Scans = new Dictionary<Assembly, Dictionary<string, (string, XDocument)>>();

        /// <summary>Loads the embedded .xaml whose x:Class is callingType.FullName into view (what the generated InitializeComponent calls).</summary>
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            Dictionary<string, (string Resource, XDocument Doc)> scan;
            lock (Scans)
                if (!Scans.TryGetValue(callingType.Assembly, out scan))
                    Scans[callingType.Assembly] = scan = Scan(callingType.Assembly);
            // The match goes by the x:Class value of any embedded resource ending in .xaml,
            // scanned once per assembly, and a later resource with the same x:Class replaces an
            // earlier one. Xamarin.Forms finds the resource through XamlResourceIdAttribute
            // instead.
            if (!scan.TryGetValue(callingType.FullName, out var xaml))
                throw new XamlParseException($"No embedded .xaml with x:Class=\"{callingType.FullName}\" in {callingType.Assembly.GetName().Name}");
            new XamlLoader(view, xaml.Resource).LoadRoot(xaml.Doc.Root);
            return view;
        }

        static Dictionary<string, (string, XDocument)> Scan(Assembly assembly)
        {
            var result = new Dictionary<string, (string, XDocument)>();
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
            {
                XDocument doc;
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                    doc = XDocument.Parse(reader.ReadToEnd(), LoadOptions.SetLineInfo);
                var cls = XamlLoader.XAttr(doc.Root, "Class")?.Value.Trim();
                if (!string.IsNullOrEmpty(cls)) result[cls] = (name, doc);
            }
            return result;
        }
    }

    sealed class XamlLoader
    {
        const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        readonly object root;
        readonly string file;

        public XamlLoader(object root, string file) { this.root = root; this.file = file; }

        internal static XAttribute XAttr(XElement e, string name) =>
            e.Attributes().FirstOrDefault(a => a.Name.LocalName == name && IsXamlNs(a.Name.Namespace));

        static bool IsXamlNs(XNamespace ns) => ns.NamespaceName.StartsWith("http://schemas.microsoft.com/winfx/", StringComparison.Ordinal);

        public void LoadRoot(XElement e)
        {
            var scope = new NameScope();
            if (root is BindableObject b) NameScope.SetNameScope(b, scope);
            Fill(root, e, scope);
        }

        object Build(XElement e, INameScope scope)
        {
            if (e.Name.LocalName == "DataTemplate" && e.Name.NamespaceName == FormsNs)
            {
                var content = e.Elements().SingleOrDefault() ?? throw Error(e, "a DataTemplate needs exactly one child");
                return new DataTemplate(() =>
                {
                    var templateScope = new NameScope();   // template contents have their own names
                    var made = Build(content, templateScope);
                    if (made is BindableObject b) NameScope.SetNameScope(b, templateScope);
                    return made;
                });
            }
            var type = ResolveType(e.Name.Namespace, e.Name.LocalName, e) ?? throw Error(e, $"unknown element type {e.Name}");
            object obj;
            try { obj = Activator.CreateInstance(type); }
            catch (Exception ex) { throw Error(e, $"cannot create {type.FullName}", ex); }
            Fill(obj, e, scope);
            return obj;
        }

        // Attributes in document order (an event handler sees only the changes made after it is attached), then the children.
        void Fill(object obj, XElement e, INameScope scope)
        {
            foreach (var a in e.Attributes())
            {
                if (a.IsNamespaceDeclaration) continue;
                try
                {
                    if (IsXamlNs(a.Name.Namespace))
                    {
                        if (a.Name.LocalName == "Name")
                        {
                            scope.RegisterName(a.Value, obj);
                            if (obj is Element el && el.StyleId == null) el.StyleId = a.Value;
                        }
                        // x:Key, x:Arguments, x:TypeArguments and x:FactoryMethod are all dropped
                        // here. Keyed resources are therefore never stored under their key, and
                        // only types with a parameterless constructor can be built. Xamarin.Forms
                        // honours all four.
                        continue;   // x:Class, x:Key, …
                    }
                    int dot = a.Name.LocalName.LastIndexOf('.');
                    if (dot < 0) SetMember(obj, a.Name.LocalName, a.Value, e);
                    else
                    {
                        var ns = a.Name.Namespace == XNamespace.None ? e.GetDefaultNamespace() : a.Name.Namespace;
                        SetAttached(obj, ResolveType(ns, a.Name.LocalName.Substring(0, dot), null), a.Name.LocalName.Substring(dot + 1), a.Value, e);
                    }
                }
                catch (XamlParseException) { throw; }
                catch (Exception ex) { throw Error(a, $"{a.Name.LocalName}=\"{a.Value}\": {Inner(ex).Message}", Inner(ex)); }
            }
            foreach (var child in e.Elements())
            {
                int dot = child.Name.LocalName.LastIndexOf('.');
                if (dot < 0) { AddContent(obj, Build(child, scope), child); continue; }
                var owner = ResolveType(child.Name.Namespace, child.Name.LocalName.Substring(0, dot), child);
                SetPropertyElement(obj, owner, child.Name.LocalName.Substring(dot + 1), child.Elements().Select(c => Build(c, scope)).ToList(), child);
            }
        }

        void SetMember(object obj, string name, string text, XElement e)
        {
            var type = obj.GetType();
            if (IsMarkup(text)) { ApplyMarkup(obj, name, text, e); return; }
            if (text.StartsWith("{}")) text = text.Substring(2);
            var ev = type.GetEvent(name, BindingFlags.Public | BindingFlags.Instance);
            if (ev != null)
            {
                var method = FindHandler(root.GetType(), text, ev.EventHandlerType)
                    ?? throw Error(e, $"{root.GetType().Name} has no method {text} for the event {type.Name}.{name}");
                ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, root, method));
                return;
            }
            var prop = FindProperty(type, name) ?? throw Error(e, $"{type.Name} has no property or event {name}");
            prop.SetValue(obj, Convert(text, prop.PropertyType, type, e));
        }

        void ApplyMarkup(object obj, string name, string text, XElement e)
        {
            var (ext, args) = ParseMarkup(text);
            if (ext == "Binding")
            {
                if (!(obj is BindableObject bindable)) throw Error(e, $"{{Binding}} on {obj.GetType().Name}, not a BindableObject");
                bindable.SetBinding(name, MakeBinding(args, e));
                return;
            }
            // Other extensions, such as x:Static, x:Reference, x:Type or OnPlatform, leave the
            // property at its current value. Xamarin.Forms evaluates them.
            if (ext != "StaticResource" && ext != "DynamicResource" && ext != "x:Null") return;   // {ConstraintExpression …} and others: ignored
            var prop = FindProperty(obj.GetType(), name) ?? throw Error(e, $"{obj.GetType().Name} has no property {name}");
            prop.SetValue(obj, Fit(MarkupValue(text, e), prop.PropertyType, obj.GetType(), e));
        }

        void SetAttached(object obj, Type owner, string name, string text, XElement e)
        {
            if (owner == null) return;   // e.g. a platform-specific type the stand-in leaves out
            if (owner.IsInstanceOfType(obj) && FindProperty(obj.GetType(), name) != null) { SetMember(obj, name, text, e); return; }
            object value = text;
            if (IsMarkup(text))
            {
                var ext = ParseMarkup(text).Name;
                // A {Binding} on an attached property is dropped here, while Xamarin.Forms binds
                // it.
                if (ext != "StaticResource" && ext != "DynamicResource" && ext != "x:Null") return;   // RelativeLayout constraints, bindings: ignored
                value = MarkupValue(text, e);
            }
            else if (text.StartsWith("{}")) value = text.Substring(2);
            var setter = owner.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
                m.Name == "Set" + name && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsInstanceOfType(obj));
            if (setter != null)
            {
                setter.Invoke(null, new[] { obj, Fit(value, setter.GetParameters()[1].ParameterType, obj.GetType(), e) });
                return;
            }
            if (owner.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is BindableProperty bp && obj is BindableObject target)
                target.SetValue(bp, Fit(value, bp.ReturnType ?? typeof(object), obj.GetType(), e));
            // else: nothing to set (ignored)
        }

        void SetPropertyElement(object obj, Type owner, string name, List<object> values, XElement e)
        {
            var prop = owner != null && owner.IsInstanceOfType(obj) ? FindProperty(obj.GetType(), name) : null;
            if (prop != null)
            {
                if (values.Count == 1 && prop.CanWrite && prop.PropertyType.IsInstanceOfType(values[0])) { prop.SetValue(obj, values[0]); return; }
                var collection = prop.GetValue(obj) ?? throw Error(e, $"{obj.GetType().Name}.{name} is null");
                foreach (var v in values) AddTo(collection, v, e);
                return;
            }
            var setter = owner?.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
                m.Name == "Set" + name && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsInstanceOfType(obj));
            if (setter == null) throw Error(e, $"{obj.GetType().Name} has no property {name}, and {owner?.Name ?? e.Name.LocalName} no static Set{name}");
            if (values.Count != 1) throw Error(e, $"{e.Name.LocalName} needs exactly one child");
            try { setter.Invoke(null, new[] { obj, values[0] }); }
            catch (Exception ex) { throw Error(e, Inner(ex).Message, Inner(ex)); }
        }

        // Children of an element without property-element syntax: [ContentProperty], else Children, Content, View.
        void AddContent(object obj, object child, XElement e)
        {
            var type = obj.GetType();
            var names = new List<string>();
            var attr = type.GetCustomAttribute<ContentPropertyAttribute>(true);
            if (attr != null) names.Add(attr.Name);
            names.AddRange(new[] { "Children", "Content", "View" });
            foreach (var name in names)
            {
                var prop = FindProperty(type, name);
                if (prop == null) continue;
                if (prop.CanWrite && prop.PropertyType.IsInstanceOfType(child)) { prop.SetValue(obj, child); return; }
                var current = prop.GetValue(obj);
                if (current != null && !(current is string)) { AddTo(current, child, e); return; }
            }
            throw Error(e, $"{type.Name} takes no child element <{e.Name.LocalName}>");
        }

        void AddTo(object collection, object item, XElement e)
        {
            if (collection is IList list) { list.Add(item); return; }
            var add = collection.GetType().GetMethods().Concat(collection.GetType().GetInterfaces().SelectMany(i => i.GetMethods()))
                .FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(item));
            if (add == null) throw Error(e, $"cannot add {item?.GetType().Name} to {collection.GetType().Name}");
            try { add.Invoke(collection, new[] { item }); }
            catch (Exception ex) { throw Error(e, Inner(ex).Message, Inner(ex)); }
        }

        Type ResolveType(XNamespace ns, string name, XElement e)
        {
            var uri = ns.NamespaceName;
            // Only types named Xamarin.Forms.{name} in the assembly of Element are found.
            // Xamarin.Forms also maps this namespace to further CLR namespaces through
            // XmlnsDefinitionAttribute.
            if (uri == FormsNs) return typeof(Element).Assembly.GetType("Xamarin.Forms." + name);
            string clrNs = null;
            foreach (var prefix in new[] { "clr-namespace:", "using:" })
                if (uri.StartsWith(prefix, StringComparison.Ordinal)) clrNs = uri.Substring(prefix.Length).Split(';')[0].Trim();
            if (clrNs == null) { if (e != null) throw Error(e, $"unknown XML namespace {uri}"); return null; }
            var full = clrNs + "." + name;
            return new[] { root.GetType().Assembly, typeof(Element).Assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies())
                .Select(a => a.GetType(full)).FirstOrDefault(t => t != null);
        }

        static PropertyInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0) return p;
            }
            return null;
        }

        static MethodInfo FindHandler(Type type, string name, Type delegateType)
        {
            int count = delegateType.GetMethod("Invoke").GetParameters().Length;
            for (var t = type; t != null; t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == count);
                if (m != null) return m;
            }
            return null;
        }

        // ---- markup extensions: {StaticResource Key}, {Binding Path, Converter={StaticResource X}}, …

        static bool IsMarkup(string text) => text.StartsWith("{") && !text.StartsWith("{}");

        static (string Name, List<(string Key, string Value)> Args) ParseMarkup(string text)
        {
            var inner = text.Trim();
            inner = inner.Substring(1, inner.Length - (inner.EndsWith("}") ? 2 : 1)).Trim();
            int sp = 0;
            while (sp < inner.Length && !char.IsWhiteSpace(inner[sp]) && inner[sp] != ',') sp++;
            var args = new List<(string, string)>();
            var rest = inner.Substring(sp);
            int depth = 0, start = 0;
            for (int i = 0; i <= rest.Length; i++)
            {
                if (i < rest.Length && rest[i] == '{') depth++;
                else if (i < rest.Length && rest[i] == '}') depth--;
                else if (i == rest.Length || rest[i] == ',' && depth == 0)
                {
                    var part = rest.Substring(start, i - start).Trim();
                    start = i + 1;
                    if (part.Length == 0) continue;
                    int eq = part.IndexOf('='), brace = part.IndexOf('{');
                    if (eq > 0 && (brace < 0 || eq < brace)) args.Add((part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
                    else args.Add((null, part));
                }
            }
            return (inner.Substring(0, sp), args);
        }

        object MarkupValue(string text, XElement e)
        {
            if (!IsMarkup(text)) return text.StartsWith("{}") ? text.Substring(2) : text;
            var (name, args) = ParseMarkup(text);
            if (name == "x:Null") return null;
            // DynamicResource is resolved once, the same way as StaticResource, so a later change
            // to the resource does not reach the property as it does in Xamarin.Forms.
            if (name == "StaticResource" || name == "DynamicResource")
            {
                var key = args.FirstOrDefault(a => a.Key == null || a.Key == "Key").Value;
                // Only Application.Current.Resources is searched. Resources of the page and its
                // parent elements, which Xamarin.Forms checks first, are not consulted.
                var resources = Application.Current?.Resources ?? throw Error(e, $"{{{name} {key}}} with no Application.Current");
                try { return resources[key]; }
                catch (KeyNotFoundException) { throw Error(e, $"no resource \"{key}\" in Application.Current.Resources"); }
            }
            throw Error(e, $"markup extension {{{name}}} is not supported here");
        }

        Binding MakeBinding(List<(string Key, string Value)> args, XElement e)
        {
            var binding = new Binding();
            foreach (var (key, value) in args)
            {
                if (key == null || key == "Path") binding.Path = value;
                else if (key == "Converter") binding.Converter = (IValueConverter)MarkupValue(value, e);
                else if (key == "ConverterParameter") binding.ConverterParameter = MarkupValue(value, e);
                else
                {
                    var prop = FindProperty(typeof(Binding), key);   // Mode, StringFormat, … when the framework has them
                    if (prop != null && prop.CanWrite) prop.SetValue(binding, Fit(MarkupValue(value, e), prop.PropertyType, typeof(Binding), e));
                }
            }
            return binding;
        }

        // ---- value conversion

        object Fit(object value, Type type, Type elementType, XElement e) =>
            value is string s && type != typeof(string) && type != typeof(object) ? Convert(s, type, elementType, e) : value;

        object Convert(string text, Type type, Type elementType, XElement e)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                text = text.Trim();
                if (t == typeof(string) || t == typeof(object)) return text;
                if (t.IsEnum) return Enum.Parse(t, text, true);
                if (t == typeof(bool)) return bool.Parse(text);
                if (t == typeof(double) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    && Enum.TryParse<NamedSize>(text, true, out var size))
                    return Device.GetNamedSize(size, elementType);
                if (t.IsPrimitive || t == typeof(decimal)) return System.Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                if (t == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                if (t == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture);
                if (t == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
                if (t == typeof(Color) && text.StartsWith("#")) return Color.FromHex(text);
                if (t == typeof(Thickness))
                {
                    var p = text.Split(',').Select(Number).ToArray();
                    return p.Length == 1 ? new Thickness(p[0]) : p.Length == 2 ? new Thickness(p[0], p[1])
                         : p.Length == 4 ? new Thickness(p[0], p[1], p[2], p[3]) : throw new FormatException("expects 1, 2 or 4 numbers");
                }
                if (t == typeof(GridLength))
                {
                    if (text.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
                    if (text.EndsWith("*")) return new GridLength(text == "*" ? 1 : Number(text.TrimEnd('*')), GridUnitType.Star);
                    return new GridLength(Number(text));
                }
                if (t == typeof(ImageSource)) return ImageSource.FromFile(text);
                var name = text.StartsWith(t.Name + ".") ? text.Substring(t.Name.Length + 1) : text;   // "Red", "CenterAndExpand", "Numeric", …
                const BindingFlags statics = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase;
                var field = t.GetField(name, statics);
                if (field != null && t.IsAssignableFrom(field.FieldType)) return field.GetValue(null);
                var prop = t.GetProperty(name, statics);
                if (prop != null && t.IsAssignableFrom(prop.PropertyType)) return prop.GetValue(null);
                var cast = t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == t && m.GetParameters()[0].ParameterType == typeof(string));
                if (cast != null) return cast.Invoke(null, new object[] { text });
                var converter = TypeDescriptor.GetConverter(t);
                if (converter != null && converter.GetType() != typeof(TypeConverter) && converter.CanConvertFrom(typeof(string)))
                    return converter.ConvertFromInvariantString(text);
            }
            catch (Exception ex) { throw Error(e, $"cannot convert \"{text}\" into {t.Name}: {Inner(ex).Message}", Inner(ex)); }
            throw Error(e, $"cannot convert \"{text}\" into {t.Name}");
        }

        static double Number(string s) => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

        static Exception Inner(Exception ex) => ex is TargetInvocationException t && t.InnerException != null ? Inner(t.InnerException) : ex;

        XamlParseException Error(XObject at, string message, Exception inner = null)
        {
            var li = (IXmlLineInfo)at;
            return new XamlParseException($"{file}({li.LineNumber},{li.LinePosition}): {message}", inner);
        }
    }
}
