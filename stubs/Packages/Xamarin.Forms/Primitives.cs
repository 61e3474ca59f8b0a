// Stand-in for Xamarin.Forms (not served by NuGet here): colours, sizes, layout values, enums, images, resources. No renderer: nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    /// <summary>Base of the XAML value converters ("Red", "0,5,0,5", "Auto", "Small", …): ConvertFromInvariantString(text).</summary>
    public abstract class StringTypeConverter : System.ComponentModel.TypeConverter
    {
        /// <summary>
        /// Xamarin.Forms derives its XAML converters from its own Xamarin.Forms.TypeConverter.
        /// These derive from System.ComponentModel.TypeConverter instead, so
        /// TypeDescriptor.GetConverter in the XAML loader finds them through the [TypeConverter]
        /// attributes.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) => Convert(((string)value).Trim());
        protected abstract object Convert(string text);
        internal static double D(string s) => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        internal static object Named(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase;
            var f = type.GetField(name, flags);
            if (f != null && f.FieldType == type) return f.GetValue(null);
            var p = type.GetProperty(name, flags);
            if (p != null && p.PropertyType == type) return p.GetValue(null);
            throw new FormatException($"Cannot convert \"{name}\" into {type.FullName}");
        }
    }

    [TypeConverter(typeof(ColorTypeConverter))]
    public struct Color : IEquatable<Color>
    {
        readonly bool isDefault;
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        public bool IsDefault => isDefault;

        public Color(double r, double g, double b, double a) { R = Clamp(r); G = Clamp(g); B = Clamp(b); A = Clamp(a); isDefault = false; }
        public Color(double r, double g, double b) : this(r, g, b, 1) { }
        public Color(double value) : this(value, value, value, 1) { }
        Color(bool isDefault) { R = G = B = A = -1; this.isDefault = isDefault; }
        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);
        public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b, 1);

        /// <summary>#RGB, #ARGB, #RRGGBB or #AARRGGBB.</summary>
        public static Color FromHex(string hex)
        {
            var h = (hex ?? "").Trim().TrimStart('#');
            int P(string s) => int.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            switch (h.Length)
            {
                case 3: return FromRgb(P(h.Substring(0, 1)) * 17, P(h.Substring(1, 1)) * 17, P(h.Substring(2, 1)) * 17);
                case 4: return FromRgba(P(h.Substring(1, 1)) * 17, P(h.Substring(2, 1)) * 17, P(h.Substring(3, 1)) * 17, P(h.Substring(0, 1)) * 17);
                case 6: return FromRgb(P(h.Substring(0, 2)), P(h.Substring(2, 2)), P(h.Substring(4, 2)));
                case 8: return FromRgba(P(h.Substring(2, 2)), P(h.Substring(4, 2)), P(h.Substring(6, 2)), P(h.Substring(0, 2)));
                default: return Default;
            }
        }
        public string ToHex()
        {
            int C(double v) => (int)Math.Round(v * 255);
            return isDefault ? "Default" : $"#{C(A):X2}{C(R):X2}{C(G):X2}{C(B):X2}";
        }

        public static readonly Color Default = new Color(true);
        public static readonly Color Transparent = FromRgba(255, 255, 255, 0);
        public static readonly Color Black = FromRgb(0, 0, 0);
        public static readonly Color White = FromRgb(255, 255, 255);
        public static readonly Color LightGray = FromRgb(211, 211, 211);
        public static readonly Color Silver = FromRgb(192, 192, 192);
        public static readonly Color DarkGray = FromRgb(169, 169, 169);
        public static readonly Color Gray = FromRgb(128, 128, 128);
        public static readonly Color Red = FromRgb(255, 0, 0);
        public static readonly Color DarkRed = FromRgb(139, 0, 0);
        public static readonly Color Orange = FromRgb(255, 165, 0);
        public static readonly Color Yellow = FromRgb(255, 255, 0);
        public static readonly Color Green = FromRgb(0, 128, 0);
        public static readonly Color DarkGreen = FromRgb(0, 100, 0);
        public static readonly Color CornflowerBlue = FromRgb(100, 149, 237);
        public static readonly Color SteelBlue = FromRgb(70, 130, 180);
        /// <summary>
        /// Only the named colours above exist in this stub, so ColorTypeConverter throws
        /// FormatException for other names that Xamarin.Forms defines, such as "Purple" or "Pink".
        /// </summary>
        public static readonly Color Blue = FromRgb(0, 0, 255);

        public bool Equals(Color o) => isDefault == o.isDefault && R == o.R && G == o.G && B == o.B && A == o.A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => ToHex().GetHashCode();
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public override string ToString() => ToHex();
    }

    public sealed class ColorTypeConverter : StringTypeConverter
    {
        /// <summary>
        /// A "Color.Red" style prefix is not stripped here, so Named looks for a member called
        /// "Color.Red" and throws. The Xamarin.Forms converter accepts that prefix.
        /// </summary>
        protected override object Convert(string text) => text.StartsWith("#") ? Color.FromHex(text) : Named(typeof(Color), text);
    }

    [TypeConverter(typeof(ThicknessTypeConverter))]
    public struct Thickness : IEquatable<Thickness>
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);
        public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
        public override bool Equals(object obj) => obj is Thickness t && Equals(t);
        public override int GetHashCode() => (Left, Top, Right, Bottom).GetHashCode();
        public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);
        public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);
        public override string ToString() => $"{Left},{Top},{Right},{Bottom}";
    }

    public sealed class ThicknessTypeConverter : StringTypeConverter
    {
        protected override object Convert(string text)
        {
            var p = text.Split(',').Select(D).ToArray();
            switch (p.Length)
            {
                case 1: return new Thickness(p[0]);
                case 2: return new Thickness(p[0], p[1]);
                case 4: return new Thickness(p[0], p[1], p[2], p[3]);
                default: throw new FormatException($"Cannot convert \"{text}\" into Thickness");
            }
        }
    }

    public enum GridUnitType { Absolute, Star, Auto }

    [TypeConverter(typeof(GridLengthTypeConverter))]
    public struct GridLength : IEquatable<GridLength>
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);
        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);
        public bool Equals(GridLength o) => Value == o.Value && GridUnitType == o.GridUnitType;
        public override bool Equals(object obj) => obj is GridLength g && Equals(g);
        public override int GetHashCode() => (Value, GridUnitType).GetHashCode();
        public static bool operator ==(GridLength a, GridLength b) => a.Equals(b);
        public static bool operator !=(GridLength a, GridLength b) => !a.Equals(b);
        public override string ToString() => IsAuto ? "Auto" : IsStar ? Value.ToString(CultureInfo.InvariantCulture) + "*" : Value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class GridLengthTypeConverter : StringTypeConverter
    {
        protected override object Convert(string text)
        {
            if (text.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
            if (text.EndsWith("*")) return new GridLength(text.Length == 1 ? 1 : D(text.TrimEnd('*')), GridUnitType.Star);
            return new GridLength(D(text));
        }
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    [TypeConverter(typeof(LayoutOptionsConverter))]
    public struct LayoutOptions : IEquatable<LayoutOptions>
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
        public bool Equals(LayoutOptions o) => Alignment == o.Alignment && Expands == o.Expands;
        public override bool Equals(object obj) => obj is LayoutOptions l && Equals(l);
        public override int GetHashCode() => (Alignment, Expands).GetHashCode();
        public override string ToString() => Alignment + (Expands ? "AndExpand" : "");
    }

    public sealed class LayoutOptionsConverter : StringTypeConverter
    {
        protected override object Convert(string text) => Named(typeof(LayoutOptions), text.StartsWith("LayoutOptions.") ? text.Substring(14) : text);
    }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public override string ToString() => $"{{X={X} Y={Y}}}";
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
        public override string ToString() => $"{{Width={Width} Height={Height}}}";
    }

    public struct SizeRequest
    {
        public SizeRequest(Size request, Size minimum) { Request = request; Minimum = minimum; }
        public SizeRequest(Size request) : this(request, request) { }
        public Size Request { get; set; }
        public Size Minimum { get; set; }
    }

    [Flags] public enum MeasureFlags { None = 0, IncludeMargins = 1 }
    public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }
    [Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum TextAlignment { Start, Center, End }
    public enum StackOrientation { Vertical, Horizontal }
    public enum Aspect { AspectFit, AspectFill, Fill }
    public enum ClearButtonVisibility { Never, WhileEditing }
    public enum ListViewCachingStrategy { RetainElement = 0, RecycleElement = 1, RecycleElementAndDataTemplate = 3 }

    /// <summary>FontSize in XAML: a number or a NamedSize ("Micro", "Small", "Medium", "Large", …).</summary>
    public sealed class FontSizeConverter : StringTypeConverter
    {
        protected override object Convert(string text)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
             : Device.GetNamedSize((NamedSize)Enum.Parse(typeof(NamedSize), text, true), typeof(Label));
    }

    [TypeConverter(typeof(KeyboardTypeConverter))]
    public class Keyboard
    {
        readonly string name;
        Keyboard(string name) { this.name = name; }
        public static Keyboard Default { get; } = new Keyboard("Default");
        public static Keyboard Text { get; } = new Keyboard("Text");
        public static Keyboard Numeric { get; } = new Keyboard("Numeric");
        public static Keyboard Plain { get; } = new Keyboard("Plain");
        public static Keyboard Chat { get; } = new Keyboard("Chat");
        public static Keyboard Email { get; } = new Keyboard("Email");
        public static Keyboard Telephone { get; } = new Keyboard("Telephone");
        public static Keyboard Url { get; } = new Keyboard("Url");
        public override string ToString() => name;
    }

    public sealed class KeyboardTypeConverter : StringTypeConverter
    {
        protected override object Convert(string text) => Named(typeof(Keyboard), text.StartsWith("Keyboard.") ? text.Substring(9) : text);
    }

    [TypeConverter(typeof(ImageSourceConverter))]
    public abstract class ImageSource : Element
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = token => Task.Run(stream, token) };
        public static ImageSource FromResource(string resource, Assembly sourceAssembly = null)
        {
            sourceAssembly = sourceAssembly ?? Assembly.GetCallingAssembly();
            return new StreamImageSource { Stream = token => Task.FromResult(sourceAssembly.GetManifestResourceStream(resource)), ResourceName = resource };
        }
        /// <summary>
        /// Every string becomes a FileImageSource in this stub. Xamarin.Forms turns an absolute URI
        /// whose scheme is not file into a UriImageSource instead.
        /// </summary>
        public static implicit operator ImageSource(string file) => FromFile(file);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }
        public static implicit operator FileImageSource(string file) => new FileImageSource { File = file };
        public static implicit operator string(FileImageSource file) => file?.File;
        public override string ToString() => "File: " + File;
    }

    public sealed class StreamImageSource : ImageSource
    {
        public Func<CancellationToken, Task<Stream>> Stream { get; set; }
        /// <summary>The manifest resource name when made by FromResource.</summary>
        public string ResourceName { get; internal set; }
        public override string ToString() => "Stream" + (ResourceName != null ? ": " + ResourceName : "");
    }

    public sealed class ImageSourceConverter : StringTypeConverter
    {
        /// <summary>
        /// Goes through the implicit string operator, so an http address in XAML is also treated as
        /// a file name here, unlike Xamarin.Forms.
        /// </summary>
        protected override object Convert(string text) => (ImageSource)text;
    }

    /// <summary>Application/page resources ({StaticResource key}).</summary>
    public class ResourceDictionary : IDictionary<string, object>
    {
        readonly Dictionary<string, object> items = new Dictionary<string, object>();
        /// <summary>
        /// Lookups see only this dictionary's own items. The Xamarin.Forms indexer also searches
        /// merged dictionaries before it throws the same KeyNotFoundException.
        /// </summary>
        public object this[string key]
        {
            get => items.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
            set => items[key] = value;
        }
        public ICollection<string> Keys => items.Keys;
        public ICollection<object> Values => items.Values;
        public int Count => items.Count;
        public bool IsReadOnly => false;
        public void Add(string key, object value) => items.Add(key, value);
        public void Add(KeyValuePair<string, object> item) => items.Add(item.Key, item.Value);
        public void Clear() => items.Clear();
        public bool Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)items).Contains(item);
        public bool ContainsKey(string key) => items.ContainsKey(key);
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)items).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => items.GetEnumerator();
        public bool Remove(string key) => items.Remove(key);
        public bool Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)items).Remove(item);
        public bool TryGetValue(string key, out object value) => items.TryGetValue(key, out value);
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
