// Stand-in for Xamarin.Forms (not served by NuGet here): controls, list view, cells, templates; events fire as in Xamarin.Forms. No renderer: nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Xamarin.Forms
{
    /// <summary>Names the property that a XAML element's child elements go to.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public class Label : View
    {
        /// <summary>
        /// Plain property: setting it raises no PropertyChanged, whereas in Xamarin.Forms Text is a
        /// bindable property that raises PropertyChanged on each change. The other auto-properties
        /// of these controls behave the same way in this stub.
        /// </summary>
        public string Text { get; set; }
        public Color TextColor { get; set; } = Color.Default;
        [TypeConverter(typeof(FontSizeConverter))] public double FontSize { get; set; } = Device.GetNamedSize(NamedSize.Default, typeof(Label));
        public FontAttributes FontAttributes { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
        public Thickness Padding { get; set; }
    }

    public class Button : View
    {
        public string Text { get; set; }
        public Color TextColor { get; set; } = Color.Default;
        [TypeConverter(typeof(FontSizeConverter))] public double FontSize { get; set; } = Device.GetNamedSize(NamedSize.Default, typeof(Button));
        public FontAttributes FontAttributes { get; set; }
        public ImageSource ImageSource { get; set; }
        public int CornerRadius { get; set; } = -1;
        public Color BorderColor { get; set; } = Color.Default;
        public double BorderWidth { get; set; } = -1;
        public event EventHandler Clicked;
        /// <summary>Platform side: the user taps the button (ignored while IsEnabled is false).</summary>
        public void SendClicked() { if (IsEnabled) Clicked?.Invoke(this, EventArgs.Empty); }
    }

    public class ImageButton : View
    {
        public ImageSource Source { get; set; }
        public Thickness Padding { get; set; }
        public event EventHandler Clicked;
        public void SendClicked() { if (IsEnabled) Clicked?.Invoke(this, EventArgs.Empty); }
    }

    public class Image : View
    {
        public ImageSource Source { get; set; }
        public Aspect Aspect { get; set; }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    public class Entry : View
    {
        string text;
        /// <summary>Setting it (the user typing, or code) raises TextChanged when it changes.</summary>
        public string Text
        {
            get => text;
            set { if (text == value) return; var old = text; text = value; OnPropertyChanged(nameof(Text)); TextChanged?.Invoke(this, new TextChangedEventArgs(old, value)); }
        }
        public string Placeholder { get; set; }
        public bool IsPassword { get; set; }
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
        public ClearButtonVisibility ClearButtonVisibility { get; set; }
        [TypeConverter(typeof(FontSizeConverter))] public double FontSize { get; set; } = Device.GetNamedSize(NamedSize.Default, typeof(Entry));
        public FontAttributes FontAttributes { get; set; }
        public event EventHandler<TextChangedEventArgs> TextChanged;
    }

    public class Picker : View
    {
        readonly ObservableCollection<string> items = new ObservableCollection<string>();
        int selectedIndex = -1;
        public Picker() { items.CollectionChanged += (s, e) => SelectedIndex = Math.Min(selectedIndex, items.Count - 1); }
        public IList<string> Items => items;
        [TypeConverter(typeof(FontSizeConverter))] public double FontSize { get; set; } = Device.GetNamedSize(NamedSize.Default, typeof(Picker));
        /// <summary>Clamped to -1..Items.Count-1; raises SelectedIndexChanged when it changes.</summary>
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                value = Math.Max(-1, Math.Min(value, items.Count - 1));
                if (value == selectedIndex) return;
                selectedIndex = value;
                OnPropertyChanged(nameof(SelectedIndex));
                OnPropertyChanged(nameof(SelectedItem));
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public object SelectedItem { get => selectedIndex < 0 ? null : items[selectedIndex]; set => SelectedIndex = items.IndexOf(value as string); }
        public event EventHandler SelectedIndexChanged;
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value) { Value = value; }
        public bool Value { get; }
    }

    public class Switch : View
    {
        bool isToggled;
        public bool IsToggled
        {
            get => isToggled;
            set { if (isToggled == value) return; isToggled = value; OnPropertyChanged(nameof(IsToggled)); Toggled?.Invoke(this, new ToggledEventArgs(value)); }
        }
        public event EventHandler<ToggledEventArgs> Toggled;
    }

    public class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate) { OldDate = oldDate; NewDate = newDate; }
        public DateTime OldDate { get; }
        public DateTime NewDate { get; }
    }

    public class DatePicker : View
    {
        DateTime date = DateTime.Today;
        /// <summary>Kept as a date (time of day dropped); raises DateSelected when it changes.</summary>
        public DateTime Date
        {
            get => date;
            set
            {
                value = value.Date;
                if (value < MinimumDate) value = MinimumDate;
                if (value > MaximumDate) value = MaximumDate;
                if (value == date) return;
                var old = date; date = value;
                OnPropertyChanged(nameof(Date));
                DateSelected?.Invoke(this, new DateChangedEventArgs(old, value));
            }
        }
        public DateTime MinimumDate { get; set; } = new DateTime(1900, 1, 1);
        public DateTime MaximumDate { get; set; } = new DateTime(2100, 12, 31);
        [TypeConverter(typeof(FontSizeConverter))] public double FontSize { get; set; } = Device.GetNamedSize(NamedSize.Default, typeof(DatePicker));
        public FontAttributes FontAttributes { get; set; }
        public event EventHandler<DateChangedEventArgs> DateSelected;
    }

    public class TimePicker : View
    {
        public TimeSpan Time { get; set; }
        [TypeConverter(typeof(FontSizeConverter))] public double FontSize { get; set; } = Device.GetNamedSize(NamedSize.Default, typeof(TimePicker));
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
        public Color Color { get; set; } = Color.Default;
    }

    public class Cell : Element { }

    [ContentProperty(nameof(View))]
    public class ViewCell : Cell
    {
        View view;
        public View View { get => view; set { if (view != null && view.Parent == this) view.Parent = null; view = value; if (value != null) value.Parent = this; } }
        internal override IEnumerable<Element> LogicalChildrenCore() { if (view != null) yield return view; }
    }

    public class DataTemplate
    {
        public DataTemplate() { }
        public DataTemplate(Func<object> loadTemplate) { LoadTemplate = loadTemplate; }
        public DataTemplate(Type type) { LoadTemplate = () => Activator.CreateInstance(type); }
        /// <summary>
        /// When this is null, CreateContent returns null in this stub, unlike Xamarin.Forms, which
        /// throws InvalidOperationException.
        /// </summary>
        public Func<object> LoadTemplate { get; set; }
        /// <summary>A new cell (or view) each call; give it a BindingContext to see a row's bound values.</summary>
        public object CreateContent() => LoadTemplate?.Invoke();
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item, int itemIndex) { Group = group; Item = item; ItemIndex = itemIndex; }
        public object Group { get; }
        public object Item { get; }
        public int ItemIndex { get; }
    }

    public class ListView : View
    {
        bool isRefreshing;
        public IEnumerable ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public DataTemplate GroupHeaderTemplate { get; set; }
        public bool IsGroupingEnabled { get; set; }
        public bool HasUnevenRows { get; set; }
        public bool IsPullToRefreshEnabled { get; set; }
        public ListViewCachingStrategy CachingStrategy { get; set; }
        /// <summary>Set by a tap.</summary>
        public object SelectedItem { get; set; }
        /// <summary>
        /// Raises PropertyChanged on every set, even to the same value, whereas a Xamarin.Forms
        /// bindable property raises it only when the value changes.
        /// </summary>
        public bool IsRefreshing { get => isRefreshing; set { isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); } }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler Refreshing;

        /// <summary>As in Xamarin.Forms: sets IsRefreshing and raises Refreshing.</summary>
        public void BeginRefresh() { IsRefreshing = true; Refreshing?.Invoke(this, EventArgs.Empty); }
        public void EndRefresh() => IsRefreshing = false;

        /// <summary>Platform side: the user pulls the list down (only when IsPullToRefreshEnabled).</summary>
        public void SendRefreshing()
        {
            if (!IsPullToRefreshEnabled || !IsEnabled) return;
            IsRefreshing = true;
            Refreshing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Platform side: the user taps the row showing <paramref name="item"/> (it must be in ItemsSource, or in one of its groups).</summary>
        public void SendItemTapped(object item)
        {
            object group = null; int index = -1;
            if (IsGroupingEnabled)
            {
                foreach (var g in ItemsSource ?? new object[0])
                {
                    index = IndexIn(g as IEnumerable, item);
                    if (index >= 0) { group = g; break; }
                }
            }
            else index = IndexIn(ItemsSource, item);
            if (index < 0) throw new ArgumentException("The tapped item is not in the list's ItemsSource.", nameof(item));
            // Sets SelectedItem without raising PropertyChanged or an ItemSelected event;
            // Xamarin.Forms raises both when the selection changes.
            SelectedItem = item;
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(group, item, index));
        }

        static int IndexIn(IEnumerable list, object item)
        {
            int i = 0;
            foreach (var o in list ?? new object[0]) { if (Equals(o, item)) return i; i++; }
            return -1;
        }
    }
}
