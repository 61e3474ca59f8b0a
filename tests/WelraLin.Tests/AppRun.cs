using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xamarin.Forms;

namespace WelraLin.Tests
{
    // One run of the app as the start runs it: a fresh fleet server stand-in on a free loopback port,
    // a temporary home folder, App created on the stand-in's UI thread. START again is a restart.
    public sealed class AppRun : IDisposable
    {
        public const string LICENCE = "12345";
        public readonly WelraLin.Server.FleetServer Server = new WelraLin.Server.FleetServer();
        public readonly string Home = Path.Combine(Path.GetTempPath(), "welralin-test-" + Guid.NewGuid().ToString("N"));
        public App App;

        public AppRun(bool start = true)
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            WelraLin.Host.Program.PREPAREFOLDERS();
            Server.Start(0);
            WelraLin.Host.Program.POINTAT(Server.BaseUrl);
            if (start) START();
        }

        // a fresh process of the app: its statics as they start, a new UI thread, App, OnStart
        public void START()
        {
            Forms.Init();
            pg_main.LOADCOMPLETED = false;
            pg_main.NOTIFICATION_DEVICEID = 0;
            pg_main.TIMERWORK = true;
            App.TIMERWORK = true;
            App = Forms.Invoke(() => { var app = new App(); app.SendStart(); return app; });
        }

        public T UI<T>(Func<T> f) => Forms.Invoke(f);
        public void UI(Action a) => Forms.Invoke(a);

        public Page Top => UI(() => Forms.TopPage);

        public void Until(Func<bool> condition, string what, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!UI(condition))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Beklenen olmadı: " + what + "; üstteki sayfa " + Top.GetType().Name + ", açık diyaloglar: "
                        + string.Join(" / ", UI(() => Forms.Dialogs.Select(d => d.Title + ": " + d.Message).ToList()))
                        + (Forms.Errors.Count > 0 ? ", hata: " + Forms.Errors.Last() : ""));
                Thread.Sleep(50);
            }
        }

        public T Wait<T>(Func<T> get, string what, int seconds = 15) where T : class
        {
            T result = null;
            Until(() => (result = get()) != null, what, seconds);
            return result;
        }

        public T TopIs<T>() where T : Page => Wait(() => Forms.TopPage as T, typeof(T).Name + " üstte");

        // the open dialog (alert or sheet) whose title or message contains the text
        public Dialog Shown(string text) =>
            Wait(() => Forms.Dialogs.LastOrDefault(d => (d.Title ?? "").Contains(text) || (d.Message ?? "").Contains(text)), "diyalog: " + text);

        public void Answer(string text, string button)
        {
            var dialog = Shown(text);
            UI(() => dialog.Answer(button));
        }

        public void NoDialog() => Until(() => Forms.Dialogs.Count == 0, "diyalog yok");

        public T Find<T>(Page page, string name) where T : Element => UI(() => page.FindByName<T>(name));

        public void Click(Page page, string button) => UI(() =>
        {
            var element = page.FindByName<Element>(button);
            if (element is ImageButton) ((ImageButton)element).SendClicked(); else ((Button)element).SendClicked();
        });

        // a second tap before the page has gone
        public void ClickTwice(Page page, string button) => UI(() => { Click(page, button); Click(page, button); });

        public void Type(Page page, string entry, string text) => UI(() => page.FindByName<Entry>(entry).Text = text);

        public string Text(Page page, string label) => UI(() => page.FindByName<Label>(label).Text);

        // the rows a ListView shows, each as the texts of its cell's labels (through the bindings and converters)
        public List<object> Items(Page page, string list = "lstView") => UI(() =>
            (page.FindByName<ListView>(list).ItemsSource ?? new object[0]).Cast<object>().ToList());

        public List<string> Rows(Page page, string list = "lstView") => UI(() =>
        {
            var listview = page.FindByName<ListView>(list);
            return (listview.ItemsSource ?? new object[0]).Cast<object>().Select(item => string.Join(" | ", CellTexts(listview, item))).ToList();
        });

        public static List<string> CellTexts(ListView listview, object item)
        {
            var cell = (ViewCell)listview.ItemTemplate.CreateContent();
            cell.BindingContext = item;
            return Texts(cell.View);
        }

        // the texts of the visible labels under an element
        public static List<string> Texts(Element element)
        {
            var texts = new List<string>();
            Collect(element, texts);
            return texts;
        }

        static void Collect(Element element, List<string> texts)
        {
            if (element is VisualElement && !((VisualElement)element).IsVisible) return;
            if (element is Label) texts.Add(((Label)element).Text);
            foreach (var child in element.LogicalChildren) Collect(child, texts);
        }

        public void Tap(Page page, object item, string list = "lstView") => UI(() => page.FindByName<ListView>(list).SendItemTapped(item));

        public void Login(string user = "admin", string password = "admin123", string licence = LICENCE)
        {
            var login = TopIs<pg_login>();
            Type(login, "edt_licenceno", licence);
            Type(login, "edt_username", user);
            Type(login, "edt_password", password);
            Click(login, "btn_ok");
        }

        // logs in and waits until the main map has loaded its vehicles
        public pg_main LoggedIn(string user = "admin", string password = "admin123")
        {
            Login(user, password);
            TopIs<pg_main_masterdetail>();
            Until(() => pg_main.LOADCOMPLETED, "harita yüklendi");
            return UI(() => pg_main.ME);
        }

        // the pick of an action sheet (SINGLESELECT_EXEC) by its title
        public void Pick(string title, string caption) => Answer(title, caption);

        // rows of a query on an SQLite file: the server's data or the app's local database
        public static List<object[]> Query(string file, string sql, params object[] args)
        {
            using (var connection = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < args.Length; i++) command.Parameters.AddWithValue("@p" + i, args[i]);
                var rows = new List<object[]>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) { var row = new object[reader.FieldCount]; reader.GetValues(row); rows.Add(row); }
                return rows;
            }
        }

        public List<object[]> ServerQuery(string sql, params object[] args) => Query(Server.DatabasePath, sql, args);

        public void Dispose()
        {
            Forms.Init();
            Server.Stop();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
