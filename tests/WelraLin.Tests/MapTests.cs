/*
 * Checks the main map, the vehicle list in the side menu, the detail panel and opened push
 * notifications against the test server's seed data. Expected values are computed from the same
 * server tables the app reads rather than written as fixed numbers. Fix gives a vehicle's latest
 * fix, Nearest the closest known place, Moving the count of moving vehicles, and Report inserts a
 * new device position dated two seconds ahead so the next refresh takes it. IconOf turns a pin's
 * icon stream back into an icon name by comparing it with the streams main.GETICONSTREAM hands
 * out. NOW holds each seeded vehicle's status text start and icon, which cannot be derived from a
 * query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CalveVik;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xunit;

namespace WelraLin.Tests
{
    // main map, vehicle list, detail panel, opened push notification
    public class MapTests
    {
        // seed facts: what each vehicle is doing when the server starts (status text start, icon)
        static readonly Dictionary<int, (string Status, string Icon)> NOW = new Dictionary<int, (string, string)>
        {
            { 1, ("Hareket Halinde (", "G_M") }, { 2, ("Park Halinde (", "G_GRAY") }, { 3, ("Rölantide (", "G_STOP") },
            { 4, ("Park Halinde (", "G_GRAY") }, { 5, ("Konum Alınamıyor", "G_ALRM") }, { 6, ("Park Halinde (", "G_GRAY") },
        };

        // a position as the vehicle's device reports it, a little ahead so the next refresh takes it
        static void Report(AppRun run, int vehicle, double lat, double lng, int speed) =>
            run.ServerQuery("INSERT INTO konum(ARACID,TARIHSAAT,LAT,LNG,HIZ,KONTAK) VALUES(@p0,@p1,@p2,@p3,@p4,1)",
                vehicle, DateTime.Now.AddSeconds(2).ToString("yyyy-MM-dd HH:mm:ss"), lat, lng, speed);

        // the server's last fix of a vehicle: LAT, LNG, YUKSEKLIK
        static object[] Fix(AppRun run, int vehicle) =>
            run.ServerQuery("SELECT LAT, LNG, YUKSEKLIK FROM konum WHERE ARACID=@p0 AND GPSFIX<>0 AND LAT IS NOT NULL ORDER BY TARIHSAAT DESC, ID DESC LIMIT 1", vehicle)[0];

        /// <summary>
        /// Rounds to six decimal places, as pins are expected to: 41.01234567 becomes 41.012346.
        /// </summary>
        static Position At(double lat, double lng) => new Position(Math.Round(lat * 1e6) / 1e6, Math.Round(lng * 1e6) / 1e6);

        // the position line as the panel writes it
        static string Line(double lat, double lng, long height) =>
            "Enlem: " + At(lat, lng).Latitude + "K | Boylam:" + At(lat, lng).Longitude + "D | Yükseklik:" + (height > 0 ? height + "m" : "-");

        /// <summary>
        /// Nearest place by squared difference in degrees, not true distance; the detail panel's
        /// address must equal this.
        /// </summary>
        static string Nearest(AppRun run, double lat, double lng) =>
            (string)run.ServerQuery("SELECT ADRES FROM yer ORDER BY (LAT-@p0)*(LAT-@p0)+(LNG-@p1)*(LNG-@p1) LIMIT 1", lat, lng)[0][0];

        // the name of the map icon (as the app loaded them from the embedded images) that a pin shows
        static string IconOf(pg_main main, Stream stream) =>
            new[] { "G_ALRM", "G_GRAY", "G_STOP" }.Concat(Enumerable.Range(0, 12).Select(i => "G_M" + (i * 30).ToString("000")))
                .FirstOrDefault(name => stream != null && stream == main.GETICONSTREAM(name));

        /// <summary>
        /// Depth-first search through LogicalChildren for the first element of type T, the element
        /// itself included; null when none is found.
        /// </summary>
        static T Descendant<T>(Element element) where T : Element =>
            element as T ?? element.LogicalChildren.Select(Descendant<T>).FirstOrDefault(c => c != null);

        /// <summary>
        /// Counts vehicles whose latest konum row (newest TARIHSAAT, ties broken by highest ID) has
        /// HIZ above zero; the footer's moving count must match it.
        /// </summary>
        static int Moving(AppRun run) => Convert.ToInt32(run.ServerQuery("SELECT COUNT(*) FROM konum k WHERE HIZ > 0 AND ID = " +
            "(SELECT ID FROM konum WHERE ARACID = k.ARACID ORDER BY TARIHSAAT DESC, ID DESC LIMIT 1)")[0][0]);

        [Fact]
        public void main_map_shows_pins_counts_and_refreshes()
        {
            using (var run = new AppRun())
            {
                var main = run.LoggedIn();
                // Timed from the load, so the sleep below can go just past the first 10-second
                // refresh tick.
                var loaded = Stopwatch.StartNew();
                run.UI(() => run.App.SendSleep()); // asleep from the start: the refresh must skip until the app resumes
                var map = run.Find<Map>(main, "map");
                var vehicles = run.ServerQuery("SELECT ID, KOD, ISIM FROM arac ORDER BY ID");
                var pins = run.UI(() => map.Pins.ToList());
                // One pin per vehicle, matched by plate code; its address is the vehicle name, its
                // position the rounded last fix, and its icon starts with the seeded prefix
                // (moving icons carry a heading, such as G_M030).
                Assert.Equal(vehicles.Count, pins.Count);
                foreach (var v in vehicles)
                {
                    var pin = pins.Single(p => p.Label == (string)v[1]);
                    var fix = Fix(run, Convert.ToInt32(v[0]));
                    Assert.Equal((string)v[2], pin.Address);
                    Assert.Equal(At((double)fix[0], (double)fix[1]), pin.Position);
                    Assert.StartsWith(NOW[Convert.ToInt32(v[0])].Icon, run.UI(() => IconOf(main, pin.Icon.Stream)));
                }
                Assert.Equal("Toplam Araç:" + vehicles.Count + " | Hareketli Araç:" + Moving(run), run.Text(main, "lbl_altbilgi"));
                Assert.Equal(vehicles.Count, run.Items(run.UI(() => pg_main_menu.ME)).Count);
                // Waits until the server stores this device's push id for user 1.
                run.Until(() => run.ServerQuery("SELECT ONESIGNALUSER FROM kullanici WHERE ID=1")[0][0] as string == Com.OneSignal.OneSignal.Current.DeviceId, "push id kaydedildi");

                // asleep: the 10-second refresh skips, so a reported position waits
                var pin2 = pins.Single(p => p.Label == "34 FLT 102");
                var parked = pin2.Position;
                // Dated two seconds ahead, so it is newer than the load. The sleep then reaches 11
                // seconds after load (after 4 seconds it sleeps 7), and an empty refreshlog shows
                // no refresh ran.
                Report(run, 2, 41.0, 28.95, 33);
                Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, 11 - loaded.Elapsed.TotalSeconds))); // past the first tick: absence cannot be waited for
                Assert.Empty(run.UI(() => leddb.DBQUERY("SELECT * FROM refreshlog")).Rows);
                Assert.Equal(parked, run.UI(() => pin2.Position));
                var menu = run.UI(() => pg_main_menu.ME);
                run.UI(() => menu.FindByName<Picker>("cmb_grup").SelectedIndex = 1); // the moving group is in force when the refresh comes
                // Only one seeded vehicle is moving, so the moving group shows one.
                Assert.Equal(vehicles.Count + " Araç / 1 Görünen", run.Text(menu, "lbl_rowcount"));

                run.UI(() => run.App.SendResume());
                // After resume, the refresh moves pin 2 to the reported point within 15 seconds.
                run.Until(() => pin2.Position == new Position(41.0, 28.95), "araç 2 yeni konumunda", 15);
                // the server adds no positions itself: the reported one is the only row newer than the load
                var log = run.UI(() => leddb.DBQUERY("SELECT ROWCOUNT FROM refreshlog ORDER BY ID"));
                // The last refreshlog row counts exactly the one inserted position.
                Assert.Equal(1, log.Rows[log.Rows.Count - 1]["ROWCOUNT"]);
                Assert.StartsWith("G_M", run.UI(() => IconOf(main, pin2.Icon.Stream)));
                Assert.Equal("Toplam Araç:" + vehicles.Count + " | Hareketli Araç:" + Moving(run), run.Text(main, "lbl_altbilgi"));
                Assert.Contains("34 FLT 102 | Dağıtım Aracı 2 | Dağıtım | Fiat/Doblo | Hareket Halinde (33 km/s)", run.Rows(menu));
                // the list follows: the row's icon, and the moving group with its count
                var row2 = run.Items(menu).Cast<pg_main_menu.tLISTITEM>().Single(r => r.ID == 2);
                // The list row's image name is the pin's icon name plus "_48".
                Assert.Equal(run.UI(() => IconOf(main, pin2.Icon.Stream)) + "_48", row2.IMAGE);
                // The moving filter chosen while asleep now holds both moving vehicles without
                // being reselected.
                Assert.Equal(new[] { "34 FLT 101", "34 FLT 102" }, run.Items(menu).Cast<pg_main_menu.tLISTITEM>().Select(r => r.KOD).OrderBy(k => k));
                Assert.Equal(vehicles.Count + " Araç / 2 Görünen", run.Text(menu, "lbl_rowcount"));

                // a refresh that fails leaves the last time as it was: the next one takes what came before the failure
                run.ServerQuery("ALTER TABLE arac RENAME TO arac_gecici");
                var failed = run.Shown("Sunucu Bağlantısı");
                run.ServerQuery("INSERT INTO konum(ARACID,TARIHSAAT,LAT,LNG,HIZ,KONTAK) VALUES(3,@p0,40.5,29.5,20,1)",
                    DateTime.Now.AddSeconds(-3).ToString("yyyy-MM-dd HH:mm:ss"));
                run.ServerQuery("ALTER TABLE arac_gecici RENAME TO arac");
                run.UI(() => failed.Answer("Tamam"));
                var pin3 = pins.Single(p => p.Label == "34 FRG 203");
                run.Until(() => pin3.Position == new Position(40.5, 29.5), "başarısız yenilemeden önceki konum alındı", 25);
            }
        }

        [Fact]
        public void vehicle_list_searches_filters_and_shows_the_tapped_vehicle()
        {
            using (var run = new AppRun())
            {
                var main = run.LoggedIn();
                var menu = run.UI(() => pg_main_menu.ME);
                // Sorted by name, the order the list shows.
                var vehicles = run.ServerQuery("SELECT ID, KOD, ISIM, GRUP, MARKA, MODEL FROM arac").OrderBy(v => (string)v[2]).ToList();
                var rows = run.Rows(menu);
                Assert.Equal(vehicles.Count, rows.Count);
                for (int i = 0; i < rows.Count; i++)
                {
                    int id = Convert.ToInt32(vehicles[i][0]);
                    // A row is code | name | group | make/model | status. Only vehicle 3 ends with
                    // a temperature line taken from its latest non-null SICAKLIK; no other row
                    // mentions temperature.
                    Assert.StartsWith(string.Join(" | ", vehicles[i][1], vehicles[i][2], vehicles[i][3], vehicles[i][4] + "/" + vehicles[i][5], NOW[id].Status), rows[i]);
                    if (id == 3) Assert.EndsWith("\nSicaklik : " + run.ServerQuery("SELECT SICAKLIK FROM konum WHERE ARACID=3 AND SICAKLIK IS NOT NULL ORDER BY TARIHSAAT DESC LIMIT 1")[0][0] + " °C", rows[i]);
                    else Assert.DoesNotContain("Sicaklik", rows[i]);
                }
                Assert.Equal(vehicles.Count + " Araç", run.Text(menu, "lbl_rowcount"));
                // Each item is rendered through the ListView's ItemTemplate. Its image must be an
                // embedded resource named with the vehicle's seeded icon and ending in _48.png,
                // and it must open as a stream.
                foreach (var item in run.Items(menu).Cast<pg_main_menu.tLISTITEM>())
                {
                    var image = (StreamImageSource)run.UI(() =>
                    {
                        var cell = (ViewCell)menu.FindByName<ListView>("lstView").ItemTemplate.CreateContent();
                        cell.BindingContext = item;
                        return Descendant<Image>(cell.View).Source;
                    });
                    Assert.StartsWith("WelraLin.images." + NOW[item.ID].Icon, image.ResourceName);
                    Assert.EndsWith("_48.png", image.ResourceName);
                    Assert.NotNull(image.Stream(CancellationToken.None).Result);
                }

                string n = vehicles.Count + " Araç / ";
                // Search ignores case both ways, including the Turkish capital İ in "YÖNETİCİ".
                // The count label updates after typing, so each case waits for it.
                foreach (var (search, codes) in new[] { ("YÖNETİCİ", new[] { "34 YNT 405" }), ("flt", new[] { "34 FLT 101", "34 FLT 102" }) })
                {
                    run.Type(menu, "edt_search", search);
                    run.Until(() => menu.FindByName<Label>("lbl_rowcount").Text == n + codes.Length + " Görünen", "arama: " + search);
                    Assert.Equal(codes, run.Items(menu).Cast<pg_main_menu.tLISTITEM>().Select(r => r.KOD).OrderBy(k => k));
                }
                run.Type(menu, "edt_search", "");
                run.Until(() => menu.FindByName<Label>("lbl_rowcount").Text == vehicles.Count + " Araç", "arama temizlendi");

                var picker = run.Find<Picker>(menu, "cmb_grup");
                // Picker items are the all-vehicles and moving-vehicles entries, then each group
                // once, in the order of first appearance by vehicle ID.
                var groups = run.ServerQuery("SELECT GRUP FROM arac ORDER BY ID").Select(g => (string)g[0]).Distinct();
                Assert.Equal(new[] { "[Tüm Araçlar]", "[Hareket Halindeki Araçlar]" }.Concat(groups), run.UI(() => picker.Items.ToList()));
                run.UI(() => picker.SelectedIndex = 1);
                Assert.Equal(n + "1 Görünen", run.Text(menu, "lbl_rowcount"));
                Assert.Equal("34 FLT 101", run.Items(menu).Cast<pg_main_menu.tLISTITEM>().Single().KOD);
                run.UI(() => picker.SelectedIndex = picker.Items.IndexOf("Dağıtım"));
                var dagitim = vehicles.Where(v => (string)v[3] == "Dağıtım").Select(v => (string)v[1]).ToList();
                Assert.Equal(n + dagitim.Count + " Görünen", run.Text(menu, "lbl_rowcount"));
                // A group filter keeps the list's name order.
                Assert.Equal(dagitim, run.Items(menu).Cast<pg_main_menu.tLISTITEM>().Select(r => r.KOD));
                run.UI(() => picker.SelectedIndex = 0);
                Assert.Equal(vehicles.Count, run.Items(menu).Count);

                // The side menu is opened first, so the test can check that tapping a row closes
                // it, shows the detail panel and selects that vehicle's pin.
                run.UI(() => pg_main_masterdetail.ME.IsPresented = true);
                run.Tap(menu, run.Items(menu).Cast<pg_main_menu.tLISTITEM>().Single(r => r.ID == 4));
                Assert.False(run.UI(() => pg_main_masterdetail.ME.IsPresented));
                Assert.True(run.Find<StackLayout>(main, "pnl_detay").IsVisible);
                Assert.Equal("34 SRV 304", run.Text(main, "lbl_detay_arackod"));
                Assert.Equal("34 SRV 304", run.UI(() => main.FindByName<Map>("map").SelectedPin.Label));
            }
        }

        [Fact]
        public void detail_panel_shows_the_tapped_vehicle_and_follows_it()
        {
            using (var run = new AppRun())
            {
                var main = run.LoggedIn();
                var map = run.Find<Map>(main, "map");
                // Fires a pin click on the UI thread and returns the pin.
                Pin Tap(string code) => run.UI(() => { var p = map.Pins.Single(x => x.Label == code); map.SendPinClicked(p); return p; });

                var pin = Tap("34 KRY 506");
                var fix = Fix(run, 6);
                Assert.True(run.Find<StackLayout>(main, "pnl_detay").IsVisible);
                Assert.Equal("Kurye Motosikleti", run.Text(main, "lbl_detay_aracisim"));
                Assert.Equal("Honda / PCX 125", run.Text(main, "lbl_detay_aracmarkamodel"));
                Assert.StartsWith(NOW[6].Status, run.Text(main, "lbl_detay_durum"));
                // Height is read as a long; Line writes "-" for a height of zero or less.
                Assert.Equal(Line((double)fix[0], (double)fix[1], (long)fix[2]), run.Text(main, "lbl_detay_konum"));
                var bat = run.ServerQuery("SELECT BAT, BATSARJ, TARIHSAAT FROM konum WHERE ARACID=6 AND BAT IS NOT NULL ORDER BY TARIHSAAT DESC, ID DESC LIMIT 1")[0];
                // Battery text: the percent, " Şarj Oluyor" when BATSARJ is non-zero, then the
                // record time turned from yyyy-MM-dd to dd.MM.yyyy.
                Assert.Equal("Batarya Seviyesi : %" + bat[0] + ((long)bat[1] != 0 ? " Şarj Oluyor" : "") + " ("
                    + DateTime.ParseExact((string)bat[2], "yyyy-MM-dd HH:mm:ss", null).ToString("dd.MM.yyyy HH:mm:ss") + ")", run.Text(main, "lbl_detay_batarya"));
                Assert.False(run.Find<Label>(main, "lbl_detay_sicaklik").IsVisible);
                // The address is filled in after the rest of the panel, hence the wait.
                run.Until(() => main.FindByName<Label>("lbl_detay_adres").Text == Nearest(run, (double)fix[0], (double)fix[1]), "adres");
                Assert.Equal(pin, run.UI(() => map.SelectedPin));
                Assert.Equal(pin.Position, run.UI(() => map.CameraPosition.Target));

                Tap("34 FRG 203");
                Assert.Equal("34 FRG 203", run.Text(main, "lbl_detay_arackod"));
                // For vehicle 3 the panel shows the unknown-battery text and a visible temperature
                // line.
                Assert.Equal("Batarya Seviyesi : Bilinmiyor", run.Text(main, "lbl_detay_batarya"));
                var temp = run.ServerQuery("SELECT SICAKLIK FROM konum WHERE ARACID=3 AND SICAKLIK IS NOT NULL ORDER BY TARIHSAAT DESC LIMIT 1")[0][0];
                Assert.Equal("Sıcaklık : " + temp + " °C", run.Text(main, "lbl_detay_sicaklik"));
                Assert.True(run.Find<Label>(main, "lbl_detay_sicaklik").IsVisible);

                // the selected vehicle reports a position far from every known place: the next refresh redraws the panel
                Report(run, 3, 40.5, 30.5, 33);
                // Height 0 makes the expected line end in "-". After the refresh, the status shows
                // moving at 33 km/s, the address is unknown and the camera follows the new point.
                run.Until(() => main.FindByName<Label>("lbl_detay_konum").Text == Line(40.5, 30.5, 0), "panel yeni konumda", 15);
                Assert.Equal("Hareket Halinde (33 km/s)", run.Text(main, "lbl_detay_durum"));
                run.Until(() => main.FindByName<Label>("lbl_detay_adres").Text == "Adres Bilinmiyor", "adres bilinmiyor");
                Assert.Equal(new Position(40.5, 30.5), run.UI(() => map.CameraPosition.Target));
            }
        }

        [Fact]
        public void opened_notification_shows_its_vehicle()
        {
            using (var run = new AppRun())
            {
                // Simulates opening a push notification that carries a vehicle ID.
                void Open(int id) => run.UI(() => Com.OneSignal.OneSignal.Current.OpenNotification(new Dictionary<string, object> { { "ARACID", id } }));
                Assert.Equal(settings.ONESIGNAL_APPID, Com.OneSignal.OneSignal.Current.AppId);
                // Opened before login, the notification is kept: vehicle 3 is shown once the main
                // screen loads. Opened later, it switches the panel and the selected pin at once.
                Open(3);
                var main = run.LoggedIn();
                Assert.True(run.Find<StackLayout>(main, "pnl_detay").IsVisible);
                Assert.Equal("34 FRG 203", run.Text(main, "lbl_detay_arackod"));

                Open(5);
                Assert.Equal("34 YNT 405", run.Text(main, "lbl_detay_arackod"));
                Assert.Equal("34 YNT 405", run.UI(() => main.FindByName<Map>("map").SelectedPin.Label));
            }
        }
    }
}
