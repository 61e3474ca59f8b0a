/*
 * End-to-end UI tests for the pages reached from the main page's toolbar: the notifications list,
 * map settings, per-vehicle notification settings and sent tracking links. Each test starts its
 * own AppRun, drives the pages through it, and checks what they show against rows it reads from or
 * writes to the server with ServerQuery. The helpers at the bottom build the expected row texts
 * from server data, open the settings pages, and set pickers and switches through run.UI. The
 * tests depend on the seeded server data: six vehicles in the notification settings list, stored
 * settings for vehicle 1, and one valid sent link already present.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xunit;

namespace WelraLin.Tests
{
    // notifications, map settings, notification settings, sent links: from the main page's toolbar
    public class SettingsTests
    {
        [Fact]
        public void notifications_list_filters_and_pull_to_refresh()
        {
            using (var run = new AppRun())
            {
                // The list opens showing 20 rows, so the expected rows are the 20 newest
                // notifications on the server.
                run.Click(run.LoggedIn(), "btn_toolbar_notifications");
                var page = run.TopIs<pg_notifications>();
                Shows(run, page, Newest(run, 20), "son 20 bildirim");

                Options(run, page, "Sonuç Sayısı (Son 20 Kayıt)", "Sonuç Sayısı", "Son 50 Kayıt");
                Shows(run, page, Newest(run, 50), "son 50 bildirim");
                // The expected rows for this filter come from server notifications whose type is
                // H0.
                Options(run, page, "Bildirim Tipi (Tümü)", "Filtre", "Hız Sınırı Aşımı");
                Shows(run, page, Newest(run, 50, type: "H0"), "hız bildirimleri");
                Options(run, page, "Bildirim Tipi (Hız Sınırı Aşımı)", "Filtre", "Tümü");
                Shows(run, page, Newest(run, 50), "tüm tipler");

                run.Click(page, "btn_options");
                // Picking a vehicle opens a list dialog whose items are DataRows; the row is found
                // by its ISIM column and tapped.
                run.Pick("Seçenekler", "Araç (Tümü)");
                var vehicles = run.TopIs<CalveVik.pg_dlg_clu_simple>();
                run.Tap(vehicles, run.Items(vehicles).Cast<DataRow>().Single(r => (string)r["ISIM"] == "Dağıtım Aracı 1"));
                Shows(run, page, Newest(run, 50, vehicle: 1), "araç 1 bildirimleri");

                // A notification stamped with the current time is added on the server, so after a
                // refresh it must be the first row of the vehicle 1 list.
                run.ServerQuery("INSERT INTO bildirim (ARACID, TARIHSAAT, TIP, ACIKLAMA) VALUES (1, @p0, 'K0', 'Yeni Kontak Açıldı')",
                    Db(DateTime.Now));
                var listview = run.Find<ListView>(page, "lstView");
                // IsRefreshing is read right after SendRefreshing, so it must already be true
                // while the reload runs.
                Assert.True(run.UI(() => { listview.SendRefreshing(); return listview.IsRefreshing; }), "yüklenirken yenileme simgesi döner");
                Shows(run, page, Newest(run, 50, vehicle: 1), "çekince yenilendi");
                // Once the rows match, the refresh indicator must be off again.
                Assert.False(run.UI(() => listview.IsRefreshing));
                Assert.EndsWith("| Dağıtım Aracı 1 | Yeni Kontak Açıldı", run.Rows(page)[0]);
            }
        }

        [Fact]
        public void map_settings_apply_to_the_map_and_are_kept_for_the_next_login()
        {
            using (var run = new AppRun())
            {
                var main = run.LoggedIn();
                var map = run.Find<Map>(main, "map");
                // Before any change the map is a street map with traffic shown and 32-pixel-wide
                // pin icons.
                Assert.Equal((MapType.Street, true, 32), run.UI(() => (map.MapType, map.IsTrafficEnabled, PinWidth(map))));

                var page = OpenMapSettings(run, main);
                Assert.Equal((0, true, false), Switches(run, page));
                Choose(run, page, "cmb_haritatip", 1);
                // The map type and traffic switches take effect on the open map at once.
                Assert.Equal(MapType.Satellite, run.UI(() => map.MapType));
                Toggle(run, page, "chk_trafik", false);
                Assert.False(run.UI(() => map.IsTrafficEnabled));
                Toggle(run, page, "chk_buyuksimgeler", true);
                // Turning large icons on shows a dialog saying the change applies after a restart.
                run.Answer("yeniden başlatınca", "Tamam");
                Toggle(run, page, "chk_buyuksimgeler", false);
                Toggle(run, page, "chk_buyuksimgeler", true);
                // Switching large icons off and on again brings no second dialog, and the pins on
                // the open map keep their 32-pixel width.
                Assert.Empty(run.UI(() => Forms.Dialogs.ToList()));
                Assert.Equal(32, run.UI(() => PinWidth(map)));
                run.Click(page, "btn_back");
                run.TopIs<pg_main_masterdetail>();

                // START runs the app again, so the values checked after the next login must have
                // been kept between runs.
                run.START();
                main = run.LoggedIn();
                map = run.Find<Map>(main, "map");
                // After the restart the satellite map, hidden traffic and 48-pixel pin icons are
                // all in force.
                Assert.Equal((MapType.Satellite, false, 48), run.UI(() => (map.MapType, map.IsTrafficEnabled, PinWidth(map))));
                Assert.Equal((1, false, true), Switches(run, OpenMapSettings(run, main)));
            }
        }

        [Fact]
        public void notification_settings_per_type_saved_to_the_server_and_shown()
        {
            using (var run = new AppRun())
            {
                var list = OpenNotificationSettings(run);
                var rows = run.Rows(list);
                // Each row reads plate | name | make / model | the turned-on notification types,
                // one per line; the vehicle 2 row has none.
                Assert.Contains("34 FLT 101 | Dağıtım Aracı 1 | Ford / Transit | Kontak Açıldı\nKontak Kapandı\nHız Sınırı Aşımı", rows);
                Assert.Contains("34 FLT 102 | Dağıtım Aracı 2 | Fiat / Doblo", rows);
                Assert.Contains("34 FRG 203 | Soğutmalı Kamyon | Isuzu / NPR | En Düşük Sıcaklık Altı\nEn Yüksek Sıcaklık Üstü", rows);

                var vehicle = OpenVehicle(run, list, "Dağıtım Aracı 2");
                Assert.Equal("Kapalı", run.Text(vehicle, "lbl_kontakacildi_detay"));
                run.Click(vehicle, "btn_kontakacildi");
                var detail = run.TopIs<pg_settings_notf_detail>();
                Toggle(run, detail, "chk_bildirimgonder", true);
                // A new sound is chosen and played, turning the button into a stop icon; choosing
                // another sound turns it back to play.
                Choose(run, detail, "cmb_bildirimsesi", 2);
                run.Click(detail, "btn_bildirimsesi_play");
                Assert.Equal("btn_stop_black.png", PlayIcon(run, detail));
                Choose(run, detail, "cmb_bildirimsesi", 1);
                Assert.Equal("btn_play_black.png", PlayIcon(run, detail));
                // The range picker and both time pickers are set in one UI call, and the picker's
                // text is then checked.
                run.UI(() =>
                {
                    detail.FindByName<Picker>("cmb_zamanaraligi").SelectedIndex = 1;
                    detail.FindByName<TimePicker>("edt_zamanaraligi_saat1").Time = TimeSpan.FromHours(8);
                    detail.FindByName<TimePicker>("edt_zamanaraligi_saat2").Time = TimeSpan.FromHours(18);
                });
                Assert.Equal("Şu Saatler Arasında Gönder", run.UI(() => detail.FindByName<Picker>("cmb_zamanaraligi").SelectedItem));
                run.Click(detail, "btn_bildirimsesi_play");
                // The private PLAYER field is read by reflection so the test can check the sound
                // after the page is gone.
                var player = (Plugin.SimpleAudioPlayer.ISimpleAudioPlayer)typeof(pg_settings_notf_detail).GetField("PLAYER", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(detail);
                run.ClickTwice(detail, "btn_back");
                // Leaving the detail page while a sound plays must stop it.
                Assert.False(run.UI(() => player.IsPlaying), "sayfa kapanınca ses durur");
                // Going back returns to the same vehicle page instance, whose row for the type is
                // then updated.
                Assert.Same(vehicle, run.TopIs<pg_settings_notf>());
                run.Until(() => vehicle.FindByName<Label>("lbl_kontakacildi_detay").Text == "Açık, Kısa Ton 1, 08:00-18:00", "tip satırı");
                Assert.Equal("Açık", run.UI(() => vehicle.FindByName<Button>("btn_kontakacildi").Text));

                run.Click(vehicle, "btn_back");
                // Leaving a vehicle page with changes asks whether to save; the answer Evet writes
                // the settings to the server.
                run.Answer("kaydedilsin", "Evet");
                run.TopIs<pg_settings_notf_list>();
                ListRow(run, list, "Dağıtım Aracı 2", "Kontak Açıldı");
                // The stored string for vehicle 2 and user 1 is compared exactly.
                Assert.Equal("TYPE=K0,C1,K08001800;", Stored(run, 2));

                vehicle = OpenVehicle(run, list, "Dağıtım Aracı 2");
                // Opening the vehicle again reads the saved value back from the server.
                Assert.Equal("Açık, Kısa Ton 1, 08:00-18:00", run.Text(vehicle, "lbl_kontakacildi_detay"));
            }
        }

        [Fact]
        public void stored_settings_are_read_turned_off_and_ruled_outside_hours()
        {
            using (var run = new AppRun())
            {
                var list = OpenNotificationSettings(run);
                var vehicle = OpenVehicle(run, list, "Dağıtım Aracı 1");
                // The four labels show the settings already stored for vehicle 1, in the order of
                // the type names.
                Assert.Equal(new[] { "Açık, Kısa Ton 1", "Açık, Yok", "Açık, Alarm Tonu 1, 08:00-18:00", "Kapalı" },
                    new[] { "kontakacildi", "kontakkapandi", "hizasimi", "sarsinti" }.Select(t => run.Text(vehicle, "lbl_" + t + "_detay")));
                run.Click(vehicle, "btn_back");
                run.TopIs<pg_settings_notf_list>();
                // Leaving without changes brings no save question.
                Assert.Empty(run.UI(() => Forms.Dialogs.ToList()));

                vehicle = OpenVehicle(run, list, "Dağıtım Aracı 1");
                run.Click(vehicle, "btn_kontakkapandi");
                var detail = run.TopIs<pg_settings_notf_detail>();
                Toggle(run, detail, "chk_bildirimgonder", false);
                run.Click(detail, "btn_back");
                run.Until(() => vehicle.FindByName<Label>("lbl_kontakkapandi_detay").Text == "Kapalı", "kapatıldı");

                run.Click(vehicle, "btn_hizasimi");
                detail = run.TopIs<pg_settings_notf_detail>();
                // The detail page opens with the stored sound index 5, range index 1 and times
                // 08:00 and 18:00.
                Assert.Equal((5, 1, TimeSpan.FromHours(8), TimeSpan.FromHours(18)), run.UI(() => (
                    detail.FindByName<Picker>("cmb_bildirimsesi").SelectedIndex, detail.FindByName<Picker>("cmb_zamanaraligi").SelectedIndex,
                    detail.FindByName<TimePicker>("edt_zamanaraligi_saat1").Time, detail.FindByName<TimePicker>("edt_zamanaraligi_saat2").Time)));
                // Range index 2 makes the type's label end in Dışı after the hours.
                Choose(run, detail, "cmb_zamanaraligi", 2);
                run.Click(detail, "btn_back");
                run.Until(() => vehicle.FindByName<Label>("lbl_hizasimi_detay").Text == "Açık, Alarm Tonu 1, 08:00-18:00 Dışı", "saat dışı");

                run.Click(vehicle, "btn_back");
                run.Answer("kaydedilsin", "Evet");
                run.TopIs<pg_settings_notf_list>();
                // With the second type turned off, the list row for vehicle 1 names only the two
                // types still on.
                ListRow(run, list, "Dağıtım Aracı 1", "Kontak Açıldı\nHız Sınırı Aşımı");
                Assert.Equal("TYPE=K0,C1,;TYPE=H0,A1,N08001800;", Stored(run, 1));
            }
        }

        [Fact]
        public void sent_links_listed_and_deactivated()
        {
            using (var run = new AppRun())
            {
                var main = run.LoggedIn();
                // A link for vehicle 3, valid for one more hour, is added, so with the link
                // already on the server two are valid.
                run.ServerQuery("INSERT INTO izlemelink (UDID, ARACID, KULLANICIID, GONDERIMZAMAN, SONGECERLILIKZAMAN, IPTAL) VALUES ('u2', 3, 1, @p0, @p1, 0)",
                    Db(DateTime.Now), Db(DateTime.Now.AddHours(1)));
                // Valid links are those not cancelled and not yet expired, newest sent first, with
                // ties broken by the higher ID; each is turned into the text the page is expected
                // to show.
                var valid = run.ServerQuery("SELECT l.ID, l.GONDERIMZAMAN, l.SONGECERLILIKZAMAN, k.ADSOYAD, a.ISIM FROM izlemelink l JOIN kullanici k ON k.ID = l.KULLANICIID " +
                                       "JOIN arac a ON a.ID = l.ARACID WHERE l.IPTAL = 0 AND l.SONGECERLILIKZAMAN > @p0 ORDER BY l.GONDERIMZAMAN DESC, l.ID DESC",
                                       Db(DateTime.Now))
                    .Select(r => (Id: r[0].ToString(), Text: "Oluşturma Zamanı : " + Shown(r[1]) + "\nSon Geçerlilik Zamanı : " + Shown(r[2]) +
                                                 "\nOluşturan Kullanıcı : " + r[3] + "\nİzlenen Araç : " + r[4])).ToList();
                Assert.Equal(2, valid.Count);

                run.Click(main, "btn_toolbar_settings");
                run.Pick("Ayarlar", "Gönderilen İzleme Bağlantıları");
                var page = run.TopIs<pg_sentlinks>();
                run.Until(() => run.Rows(page).SequenceEqual(valid.Select(v => v.Text)), "geçerli linkler");

                // The newest link is tapped by its ID, so the other one must be all that remains.
                run.Tap(page, run.Items(page).Cast<DataRow>().Single(r => r["ID"].ToString() == valid[0].Id));
                run.Pick("Seçenekler", "İzleme Linkini Pasif Et");
                run.Answer("Pasif Edilecek", "Evet");
                run.Until(() => run.Rows(page).SequenceEqual(new[] { valid[1].Text }), "link listeden çıktı");
                // The server marks the link cancelled with IPTAL set to 1, read back as a long.
                Assert.Equal(1L, run.ServerQuery("SELECT IPTAL FROM izlemelink WHERE ID = @p0", valid[0].Id).Single()[0]);
            }
        }

        // ---- helpers

        static void Shows(AppRun run, Page page, List<string> expected, string what)
        {
            // An empty expectation would match an empty page, so the server query must return rows
            // for the check to mean anything.
            Assert.NotEmpty(expected);
            run.Until(() => run.Rows(page).SequenceEqual(expected), what);
        }

        /// <summary>
        /// Opens the page's options sheet, picks the option, then picks a choice in the second
        /// sheet titled by sheet.
        /// </summary>
        static void Options(AppRun run, Page page, string option, string sheet, string choice)
        {
            run.Click(page, "btn_options");
            run.Pick("Seçenekler", option);
            run.Pick(sheet, choice);
        }

        // the notifications as the server holds them, newest first, as a row shows them
        static List<string> Newest(AppRun run, int limit, int vehicle = 0, string type = "") =>
            run.ServerQuery("SELECT b.TARIHSAAT, a.ISIM, b.ACIKLAMA FROM bildirim b JOIN arac a ON a.ID = b.ARACID WHERE (@p0 = 0 OR b.ARACID = @p0) " +
                       "AND (@p1 = '' OR b.TIP = @p1) ORDER BY b.TARIHSAAT DESC, b.ID DESC LIMIT @p2", vehicle, type, limit)
                .Select(r => Shown(r[0]) + " | " + r[1] + " | " + r[2]).ToList();

        /// <summary>
        /// Formats a time the way the server stores it, to pass as a query parameter.
        /// </summary>
        static string Db(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Turns a stored time into the day-first form the pages show, reading the stored text with
        /// the invariant culture.
        /// </summary>
        static string Shown(object time) =>
            DateTime.ParseExact((string)time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).ToString("dd.MM.yyyy HH:mm:ss");

        /// <summary>
        /// Reads the one settings string user 1 has for the vehicle; Single fails if there is none
        /// or more than one.
        /// </summary>
        static string Stored(AppRun run, int vehicle) =>
            (string)run.ServerQuery("SELECT AYAR FROM bildirimayar WHERE ARACID = @p0 AND KULLANICIID = 1", vehicle).Single()[0];

        // the width in the PNG header of every pin's icon
        static int PinWidth(Map map) => map.Pins.Select(p =>
        {
            // A PNG file's first 24 bytes end with the IHDR width as a big-endian 32-bit value at
            // offsets 16 to 19.
            var header = new byte[24];
            // The stream is rewound before reading and again after, so the map can still read the
            // full image.
            p.Icon.Stream.Position = 0;
            p.Icon.Stream.ReadExactly(header, 0, 24);
            p.Icon.Stream.Position = 0;
            // Bytes 0, 0, 0, 32 give 32, and 0, 0, 0, 48 give 48.
            return header[16] << 24 | header[17] << 16 | header[18] << 8 | header[19];
        }).Distinct().Single();

        static pg_settings_map OpenMapSettings(AppRun run, pg_main main)
        {
            run.Click(main, "btn_toolbar_settings");
            run.Pick("Ayarlar", "Harita Görünüm Ayarları");
            return run.TopIs<pg_settings_map>();
        }

        /// <summary>
        /// Returns the map type index and the traffic and large icon switches, read together in one
        /// UI call.
        /// </summary>
        static (int, bool, bool) Switches(AppRun run, Page page) => run.UI(() => (page.FindByName<Picker>("cmb_haritatip").SelectedIndex,
            page.FindByName<Switch>("chk_trafik").IsToggled, page.FindByName<Switch>("chk_buyuksimgeler").IsToggled));

        static pg_settings_notf_list OpenNotificationSettings(AppRun run)
        {
            run.Click(run.LoggedIn(), "btn_toolbar_settings");
            run.Pick("Ayarlar", "Bildirim Ayarları");
            var list = run.TopIs<pg_settings_notf_list>();
            // The list is ready once all six vehicles are shown.
            run.Until(() => run.Rows(list).Count == 6, "araç listesi");
            return list;
        }

        /// <summary>
        /// Finds a vehicle's DataRow in the list's items by its ISIM column.
        /// </summary>
        static DataRow Row(Page list, string name) =>
            list.FindByName<ListView>("lstView").ItemsSource.Cast<DataRow>().Single(r => (string)r["ISIM"] == name);

        /// <summary>
        /// Waits until the last cell of the vehicle's row, which lists its turned-on types, equals
        /// info.
        /// </summary>
        static void ListRow(AppRun run, Page list, string name, string info) =>
            run.Until(() => AppRun.CellTexts(list.FindByName<ListView>("lstView"), Row(list, name)).Last() == info, "liste satırı: " + name);

        // taps the vehicle and waits until its page has read its settings from the server
        static pg_settings_notf OpenVehicle(AppRun run, Page list, string name)
        {
            run.Tap(list, run.UI(() => Row(list, name)));
            var page = run.TopIs<pg_settings_notf>();
            // The page shows Ayarlar Alınıyor while it reads the settings, so waiting for that
            // text to go keeps later checks from seeing defaults.
            run.Until(() => !AppRun.Texts(page.Content).Contains("Ayarlar Alınıyor"), "ayarlar okundu");
            return page;
        }

        /// <summary>
        /// Sets the picker's selected index directly instead of opening the picker.
        /// </summary>
        static void Choose(AppRun run, Page page, string picker, int index) => run.UI(() => page.FindByName<Picker>(picker).SelectedIndex = index);

        static void Toggle(AppRun run, Page page, string name, bool on) => run.UI(() => page.FindByName<Switch>(name).IsToggled = on);

        /// <summary>
        /// Gives the file name of the play button's image, which tells play from stop.
        /// </summary>
        static string PlayIcon(AppRun run, Page page) =>
            run.UI(() => ((FileImageSource)page.FindByName<Button>("btn_bildirimsesi_play").ImageSource).File);
    }
}
