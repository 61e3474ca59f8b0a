// Stand-in for Xamarin.Forms (not served by NuGet here): pages, navigation (one app-wide modal stack), dialogs, Application. No renderer: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        IReadOnlyList<Page> NavigationStack { get; }
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
    }

    /// <summary>A page's Navigation: modal calls go to the app-wide modal stack; Push/Pop to the enclosing NavigationPage.</summary>
    sealed class PageNavigation : INavigation
    {
        readonly Page page;
        public PageNavigation(Page page) { this.page = page; }
        static List<Page> Stack => Forms.Run.ModalStack;

        public IReadOnlyList<Page> ModalStack { get { lock (Stack) return Stack.ToList(); } }
        public IReadOnlyList<Page> NavigationStack => Owner()?.Stack.ToList() ?? new List<Page> { page };
        public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);
        public Task PushModalAsync(Page modal, bool animated)
        {
            if (modal == null) throw new ArgumentNullException(nameof(modal));
            // The pushed modal page gets no Parent and no appearing or disappearing notification
            // here, unlike Xamarin.Forms, which raises those page events on push and pop.
            lock (Stack) { if (Stack.Contains(modal)) throw new InvalidOperationException("The page is already on the modal stack."); Stack.Add(modal); }
            return Task.CompletedTask;
        }
        public Task<Page> PopModalAsync() => PopModalAsync(true);
        public Task<Page> PopModalAsync(bool animated)
        {
            Page top;
            lock (Stack)
            {
                if (Stack.Count == 0) throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
                top = Stack[Stack.Count - 1];
                Stack.RemoveAt(Stack.Count - 1);
            }
            return Task.FromResult(top);
        }
        NavigationPage Owner() { for (Element e = page; e != null; e = e.Parent) if (e is NavigationPage n) return n; return null; }
        public Task PushAsync(Page p) => PushAsync(p, true);
        public Task PushAsync(Page p, bool animated) => (Owner() ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.")).PushAsync(p, animated);
        public Task<Page> PopAsync() => PopAsync(true);
        public Task<Page> PopAsync(bool animated) => (Owner() ?? throw new InvalidOperationException("PopAsync is not supported globally on Android, please use a NavigationPage.")).PopAsync(animated);
    }

    public class Page : VisualElement
    {
        public Page() { Navigation = new PageNavigation(this); }
        public string Title { get; set; }
        public ImageSource IconImageSource { get; set; }
        public INavigation Navigation { get; }

        /// <summary>Returns once answered (Forms.Dialogs[i].Answer).</summary>
        public Task DisplayAlert(string title, string message, string cancel) => Forms.ShowDialog(title, message, new[] { cancel });
        /// <summary>True when answered with <paramref name="accept"/>.</summary>
        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
            => await Forms.ShowDialog(title, message, new[] { accept, cancel }) == accept && accept != null;
        /// <summary>Buttons in order: buttons, destruction, cancel. Returns the chosen button's text.</summary>
        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
            => Forms.ShowDialog(title, null, (buttons ?? new string[0]).Concat(new[] { destruction, cancel }));

        /// <summary>Return true to keep the page (the back press is handled).</summary>
        protected virtual bool OnBackButtonPressed() => false;
        internal bool BackButtonPressedCore() => OnBackButtonPressed();

        /// <summary>Platform side: the hardware back button. When OnBackButtonPressed returns false and this is the top modal page, it is popped.</summary>
        public bool SendBackButtonPressed()
        {
            if (OnBackButtonPressed()) return true;
            var stack = Forms.Run.ModalStack;
            lock (stack) if (stack.Count == 0 || stack[stack.Count - 1] != this) return false;
            Navigation.PopModalAsync();
            return true;
        }
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        View content;
        public View Content { get => content; set { if (content != null && content.Parent == this) content.Parent = null; content = value; if (value != null) value.Parent = this; } }
        internal override IEnumerable<Element> LogicalChildrenCore() { if (content != null) yield return content; }
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage));
        public static View GetTitleView(BindableObject bindable) => (View)bindable.GetValue(TitleViewProperty);
        public static void SetTitleView(BindableObject bindable, View value) => bindable.SetValue(TitleViewProperty, value);

        internal readonly List<Page> Stack = new List<Page>();
        public NavigationPage() { }
        public NavigationPage(Page root) { PushAsync(root); }
        public Page RootPage => Stack.FirstOrDefault();
        public Page CurrentPage => Stack.LastOrDefault();

        public Task PushAsync(Page page) => PushAsync(page, true);
        public Task PushAsync(Page page, bool animated)
        {
            Stack.Add(page);
            page.Parent = this;
            OnPropertyChanged(nameof(CurrentPage));
            return Task.CompletedTask;
        }
        public Task<Page> PopAsync() => PopAsync(true);
        public Task<Page> PopAsync(bool animated)
        {
            if (Stack.Count <= 1) return Task.FromResult<Page>(null);
            var page = Stack[Stack.Count - 1];
            Stack.RemoveAt(Stack.Count - 1);
            page.Parent = null;
            OnPropertyChanged(nameof(CurrentPage));
            return Task.FromResult(page);
        }
        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage?.BackButtonPressedCore() == true) return true;
            if (Stack.Count > 1) { PopAsync(); return true; }
            return false;
        }
        internal override IEnumerable<Element> LogicalChildrenCore() => Stack;
    }

    public class MasterDetailPage : Page
    {
        Page master, detail;
        bool isPresented;
        /// <summary>
        /// Accepts a master page without a Title; Xamarin.Forms throws InvalidOperationException in
        /// that case.
        /// </summary>
        public Page Master { get => master; set { master = value; if (value != null) value.Parent = this; } }
        public Page Detail { get => detail; set { detail = value; if (value != null) value.Parent = this; } }
        public bool IsPresented
        {
            get => isPresented;
            set { if (isPresented == value) return; isPresented = value; OnPropertyChanged(nameof(IsPresented)); }
        }
        protected override bool OnBackButtonPressed()
        {
            if (IsPresented) { IsPresented = false; return true; }
            return Detail?.BackButtonPressedCore() ?? false;
        }
        internal override IEnumerable<Element> LogicalChildrenCore() { if (master != null) yield return master; if (detail != null) yield return detail; }
    }

    public class Application : Element
    {
        static Application current;
        Page mainPage;
        readonly Dictionary<string, object> properties;

        public Application()
        {
            properties = LoadProperties();
            Current = this;
        }

        public static Application Current { get => current; set => current = value; }
        public Page MainPage
        {
            get => mainPage;
            set { if (mainPage != null && mainPage.Parent == this) mainPage.Parent = null; mainPage = value; if (value != null) value.Parent = this; OnPropertyChanged(nameof(MainPage)); }
        }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        /// <summary>Kept in a file in Forms.DataFolder: loaded when the Application is made, written by SavePropertiesAsync.</summary>
        public IDictionary<string, object> Properties => properties;
        internal override IEnumerable<Element> LogicalChildrenCore() { if (mainPage != null) yield return mainPage; }

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }
        public void SendStart() => OnStart();
        public void SendSleep() { OnSleep(); SavePropertiesAsync().Wait(); }
        public void SendResume() => OnResume();

        static string PropertiesFile => Path.Combine(Forms.DataFolder, "Properties.txt");

        public Task SavePropertiesAsync()
        {
            var sb = new StringBuilder();
            lock (properties)
                foreach (var kv in properties)
                {
                    string type, text;
                    switch (kv.Value)
                    {
                        case null: type = "null"; text = ""; break;
                        case DateTime d: type = "DateTime"; text = d.ToString("o", CultureInfo.InvariantCulture); break;
                        case IConvertible c when kv.Value is bool || kv.Value is string || kv.Value is int || kv.Value is long || kv.Value is double || kv.Value is float || kv.Value is decimal:
                            type = kv.Value.GetType().Name; text = c.ToString(CultureInfo.InvariantCulture); break;
                        default: type = "String"; text = kv.Value.ToString(); break;
                    }
                    sb.Append(Escape(kv.Key)).Append('\t').Append(type).Append('\t').Append(Escape(text)).Append('\n');
                }
            File.WriteAllText(PropertiesFile, sb.ToString(), Encoding.UTF8);
            return Task.CompletedTask;
        }

        static Dictionary<string, object> LoadProperties()
        {
            var result = new Dictionary<string, object>();
            if (!File.Exists(PropertiesFile)) return result;
            foreach (var line in File.ReadAllText(PropertiesFile, Encoding.UTF8).Split('\n'))
            {
                var parts = line.Split('\t');
                if (parts.Length != 3) continue;
                var text = Unescape(parts[2]);
                var inv = CultureInfo.InvariantCulture;
                object value;
                switch (parts[1])
                {
                    case "null": value = null; break;
                    case "DateTime": value = DateTime.Parse(text, inv, DateTimeStyles.RoundtripKind); break;
                    case "Boolean": value = bool.Parse(text); break;
                    case "Int32": value = int.Parse(text, inv); break;
                    case "Int64": value = long.Parse(text, inv); break;
                    case "Double": value = double.Parse(text, inv); break;
                    case "Single": value = float.Parse(text, inv); break;
                    case "Decimal": value = decimal.Parse(text, inv); break;
                    default: value = text; break;
                }
                result[Unescape(parts[0])] = value;
            }
            return result;
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                var c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    /// <summary>ios:Page.UseSafeArea (kept, has no effect here).</summary>
    public static class Page
    {
        public static readonly BindableProperty UseSafeAreaProperty = BindableProperty.CreateAttached("UseSafeArea", typeof(bool), typeof(Page), false);
        public static bool GetUseSafeArea(BindableObject element) => (bool)element.GetValue(UseSafeAreaProperty);
        public static void SetUseSafeArea(BindableObject element, bool value) => element.SetValue(UseSafeAreaProperty, value);
    }
}
