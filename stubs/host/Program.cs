// The start: stands in for the phone platform's part. It starts the fleet-tracking web service
// stand-in on 127.0.0.1 (unless WELRALIN_SERVER names a server), points the app at it, initialises
// the Xamarin.Forms stand-in, creates App on the UI thread, calls OnStart and runs until stopped,
// printing the page on top (and any open dialog) whenever it changes.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace WelraLin.Host
{
    public static class Program
    {
        // the setting: every server address of the app points at this one
        public static void POINTAT(string serverUrl)
        {
            Uri uri = new Uri(serverUrl);
            string hostport = uri.Host + ":" + uri.Port;
            CalveVik.ledws.WS_SERVER = CalveVik.ledws.WS_SERVER2 = CalveVik.ledws.WS_SERVER3 = new Uri(uri, "service.asmx").ToString();
            CalveVik.ledws.WS_SERVERHOST = CalveVik.ledws.WS_SERVER2HOST = CalveVik.ledws.WS_SERVER3HOST = hostport;
            pg_main.baseUri = new Uri(uri, "maps/api/geocode/xml").ToString() + "?latlng={0},{1}&key=YOUR_GOOGLE_MAPS_API_KEY";
        }

        // the phone's documents folder, where the app keeps its local database
        public static void PREPAREFOLDERS()
        {
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        }

        public static int Main(string[] args)
        {
            string server = Environment.GetEnvironmentVariable("WELRALIN_SERVER");
            WelraLin.Server.FleetServer fleet = null;
            if (string.IsNullOrEmpty(server))
            {
                fleet = new WelraLin.Server.FleetServer();
                fleet.Start(0);
                server = fleet.BaseUrl;
            }
            Console.WriteLine("Sunucu: " + server);
            POINTAT(server);
            PREPAREFOLDERS();

            Forms.Init();
            Forms.Invoke(() => new App().SendStart());

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            string shown = null;
            while (!stop.Wait(250))
            {
                string now = Forms.Invoke(() => DESCRIBE());
                if (now != shown) Console.WriteLine(now);
                shown = now;
            }
            fleet?.Stop();
            return 0;
        }

        static string DESCRIBE()
        {
            Page top = Forms.TopPage;
            string text = "== " + top.GetType().Name + (string.IsNullOrEmpty(top.Title) ? "" : " (" + top.Title + ")");
            foreach (var dialog in Forms.Dialogs)
                text += "\n   [" + dialog.Title + "] " + dialog.Message + " <" + string.Join("|", dialog.Buttons) + ">";
            if (Forms.LastOpenedUri != null) text += "\n   açılan adres: " + Forms.LastOpenedUri;
            if (Xamarin.Essentials.Share.LastRequest != null) text += "\n   paylaşılan: " + Xamarin.Essentials.Share.LastRequest.Text + Xamarin.Essentials.Share.LastRequest.Uri;
            return text;
        }
    }
}
