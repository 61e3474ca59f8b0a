/*
 * Checks a vehicle's options sheet, the one-day and multi-day route pages, and the date-distance
 * report against the server's konum rows for vehicle 1. Days are counted back from today. Track
 * loads positions with a fix over whole days as a half-open range: Track(5, 3) covers from 00:00
 * five days ago up to 00:00 two days ago. Stops finds the ignition stops, Km sums great-circle leg
 * lengths, and CheckRoute compares the route page's flags, line and info label with what these
 * give. Helpers such as Sheet, Range and TapRow hide the dialog steps the tests repeat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xunit;

namespace WelraLin.Tests;

// a vehicle's options, one day's route, the date-distance report, the date-range route
public class RouteTests
{
    /// <summary>
    /// Day(0) is today at midnight, Day(1) yesterday.
    /// </summary>
    static DateTime Day(int before) => DateTime.Today.AddDays(-before);
    static string D(int before) => Day(before).ToString("dd.MM.yyyy");
    static string DT(DateTime t) => t.ToString("dd.MM.yyyy HH:mm:ss");

    /// <summary>
    /// One stored position: time, coordinates and whether the ignition was on.
    /// </summary>
    record Rec(DateTime T, double Lat, double Lng, bool On);

    // vehicle 1's positions with a fix over whole days, as the server stores them
    static List<Rec> Track(AppRun run, int before1, int before2) =>
        run.ServerQuery("SELECT TARIHSAAT, LAT, LNG, KONTAK FROM konum WHERE ARACID=1 AND GPSFIX=1 AND TARIHSAAT>=@p0 AND TARIHSAAT<@p1 ORDER BY TARIHSAAT, ID",
            Day(before1).ToString("yyyy-MM-dd"), Day(before2 - 1).ToString("yyyy-MM-dd"))
        .Select(r => new Rec(DateTime.Parse((string)r[0], CultureInfo.InvariantCulture), (double)r[1], (double)r[2], (long)r[3] != 0)).ToList();

    // the stops: from each ignition-off after a drive to the next ignition-on
    static List<(DateTime Off, DateTime On)> Stops(List<Rec> track)
    {
        // A stop starts at an on-to-off change and ends at the next off-to-on change. For on, on,
        // off, off, on there is one stop, from the third record to the fifth. Off records before
        // any on, and a trailing off with no later on, add nothing.
        var stops = new List<(DateTime, DateTime)>();
        DateTime? off = null;
        for (int i = 1; i < track.Count; i++)
        {
            if (!track[i].On && track[i - 1].On) off = track[i].T;
            if (track[i].On && !track[i - 1].On && off != null) stops.Add((off.Value, track[i].T));
        }
        return stops;
    }

    // a stop flag's text: "HH:mm:ss-HH:mm:ss (1 Saat 5 Dakika 3 Saniye )"
    static string StopText((DateTime Off, DateTime On) s)
    {
        // Only non-zero parts are written, each followed by a space: 1 hour 0 minutes 3 seconds
        // gives "(1 Saat 3 Saniye )".
        var t = s.On - s.Off;
        return s.Off.ToString("HH:mm:ss") + "-" + s.On.ToString("HH:mm:ss") + " (" + string.Concat(new[] { (t.Days, "Gün"), (t.Hours, "Saat"), (t.Minutes, "Dakika"), (t.Seconds, "Saniye") }
            .Where(p => p.Item1 > 0).Select(p => p.Item1 + " " + p.Item2 + " ")) + ")";
    }

    /// <summary>
    /// Same six-decimal rounding the map uses.
    /// </summary>
    static Position Pos(Rec r) => new Position(Math.Round(r.Lat * 1e6) / 1e6, Math.Round(r.Lng * 1e6) / 1e6);

    // a line's points without repeats in a row (a parked vehicle's records are one point)
    static List<Position> Dedup(IEnumerable<Position> points) => points.Aggregate(new List<Position>(), (l, p) => { if (l.Count == 0 || l[^1] != p) l.Add(p); return l; });

    static Map MapOf(AppRun run, Page page) => run.Find<Map>(page, "map");
    static List<Pin> Pins(AppRun run, Page page) => run.UI(() => MapOf(run, page).Pins.ToList());

    /// <summary>
    /// Haversine on a 6371 km sphere; Math.Min keeps the Asin argument at most 1 despite rounding.
    /// </summary>
    static double Km(Rec a, Rec b) // great-circle
    {
        double R(double d) => d * Math.PI / 180;
        double S(double d) => Math.Sin(R(d) / 2) * Math.Sin(R(d) / 2);
        return 2 * 6371.0 * Math.Asin(Math.Min(1, Math.Sqrt(S(b.Lat - a.Lat) + Math.Cos(R(a.Lat)) * Math.Cos(R(b.Lat)) * S(b.Lng - a.Lng))));
    }

    // the route once loaded, against the server's positions: flags, line, the info of the last point and of each stop
    // tapped (trip km since the previous stop, km since the range's start); returns the total km
    static int CheckRoute(AppRun run, pg_trackhistory_multi page, List<Rec> track)
    {
        // Flags are start, one per stop, and end. Loading counts as done once that many pins exist
        // and the info label names the last point's time.
        var stops = Stops(track);
        run.Until(() => MapOf(run, page).Pins.Count == stops.Count + 2 && page.FindByName<Label>("lbl_konumbilgi").Text.Contains(DT(track[^1].T)), "rota yüklendi");
        var pins = Pins(run, page);
        Assert.Equal(stops.Select(s => "Durma Noktası").Prepend("Başlangıç Noktası").Append("Bitiş Noktası"), pins.Select(p => p.Label));
        Assert.Equal(stops.Select(StopText).Prepend(DT(track[0].T)).Append(DT(track[^1].T)), pins.Select(p => p.Address));
        // Both lines drop repeated points in a row before comparing.
        Assert.Equal(Dedup(track.Select(Pos)), run.UI(() => Dedup(MapOf(run, page).Polylines.Single().Positions)));

        var km = new Dictionary<DateTime, int>();
        double sum = 0;
        // Cumulative km at each record time, rounded away from zero: legs of 0.3 and 0.3 give 0
        // then 1 (0.6 rounded).
        for (int i = 0; i < track.Count; i++) km[track[i].T] = (int)Math.Round(sum += i == 0 ? 0 : Km(track[i - 1], track[i]), MidpointRounding.AwayFromZero);
        int before = 0;
        // The trip distance is taken since the previously tapped flag, so flags must be tapped in
        // route order.
        void Info(DateTime at)
        {
            Assert.Equal("Zaman : " + DT(at) + "\nSon Yolculuk Mesafesi : " + (km[at] - before) + " km\nToplam Mesafe : " + km[at] + " km", run.Text(page, "lbl_konumbilgi"));
            before = km[at];
        }
        // The label shown before any tap must be the end point's info, since tapping the end flag
        // has to give it back unchanged.
        string last = run.Text(page, "lbl_konumbilgi");
        for (int i = 0; i < stops.Count; i++)
        {
            // pins[i + 1] skips the start flag.
            run.UI(() => MapOf(run, page).SendPinClicked(pins[i + 1]));
            Info(stops[i].Off);
        }
        run.UI(() => MapOf(run, page).SendPinClicked(pins[^1]));
        Info(track[^1].T);
        Assert.Equal(last, run.Text(page, "lbl_konumbilgi"));
        return km[track[^1].T];
    }

    static Pin SelectVehicle1(AppRun run, pg_main main)
    {
        var pin = run.UI(() => MapOf(run, main).Pins.Single(p => p.Label == "34 FLT 101"));
        run.UI(() => MapOf(run, main).SendPinClicked(pin));
        run.Until(() => main.FindByName<StackLayout>("pnl_detay").IsVisible, "detay paneli");
        return pin;
    }

    // a button that opens a sheet, and the pick in it
    static void Sheet(AppRun run, Page page, string button, string title, string caption) { run.Click(page, button); run.Pick(title, caption); }
    static void Option(AppRun run, pg_main main, string caption) => Sheet(run, main, "btn_detay", "34 FLT 101 Seçenekleri", caption);
    static void Report(AppRun run, pg_main main, string caption) => Sheet(run, main, "btn_toolbar_report", "Raporlar", caption);
    static void PickRangeChange(AppRun run, Page route) => Sheet(run, route, "btn_options", "Seçenekler", "Tarih Aralığını Değiştir");

    /// <summary>
    /// Taps the first row whose text starts with the given text.
    /// </summary>
    static void TapRow(AppRun run, Page page, string start) => run.Tap(page, run.Items(page)[run.Rows(page).FindIndex(r => r.StartsWith(start))]);

    /// <summary>
    /// Waits until the page is no longer on top.
    /// </summary>
    static void Back(AppRun run, Page page)
    {
        run.Click(page, "btn_back");
        run.Until(() => Forms.TopPage != page, "sayfa kapandı");
    }

    // answers the date range dialog with whole days before today
    static void Range(AppRun run, int before1, int before2)
    {
        var dialog = run.TopIs<CalveVik.pg_dlg_dateinterval>();
        run.UI(() => dialog.FindByName<DatePicker>("edt_date1").Date = Day(before1));
        run.UI(() => dialog.FindByName<DatePicker>("edt_date2").Date = Day(before2));
        run.Click(dialog, "btn_ok");
    }

    static List<string> Column(List<string> rows, int i) => rows.Select(r => r.Split(" | ")[i]).ToList();

    const string NoMovement = "Seçili tarih aralığı için hareket bulunamadı";
    static string NoMovementInfo(int before) => "Tarih Aralığı : " + D(before) + "-" + D(before) + "\nHareket Bilgisi Bulunamadı";

    [Fact]
    public void vehicle_options_route_navigation_link_and_notifications()
    {
        // The using declaration disposes the run when the method ends.
        using var run = new AppRun();
        var main = run.LoggedIn();
        var pin = SelectVehicle1(run, main);
        var home = run.Top;
        // "Vazgeç" closes the sheet with nothing opened.
        Option(run, main, "Vazgeç");
        run.NoDialog();
        Assert.Same(home, run.Top);

        // today's route, from the options and from the pin's info window
        Option(run, main, "Konum Geçmişini İzle");
        // With no range chosen, the route shows today as both ends.
        string title = "Hareket Geçmişi\nDağıtım Aracı 1 (" + D(0) + "-" + D(0) + ")";
        Assert.Equal(title, run.Text(run.TopIs<pg_trackhistory>(), "lbl_title"));
        Back(run, run.Top);
        run.UI(() => MapOf(run, main).SendInfoWindowClicked(pin));
        Assert.Equal(title, run.Text(run.TopIs<pg_trackhistory>(), "lbl_title"));
        Back(run, run.Top);

        Option(run, main, "Konuma Yol Tarifi Al");
        run.Answer("Navigasyon uygulamasına geçilecek", "Evet");
        // The navigation target is today's last position, rounded; the invariant culture keeps a
        // decimal point in the URI.
        var at = Pos(Track(run, 0, 0)[^1]);
        run.Until(() => Forms.LastOpenedUri?.ToString() == string.Format(CultureInfo.InvariantCulture, "http://maps.google.com/?daddr={0},{1}", at.Latitude, at.Longitude), "navigasyon");

        // a web tracking link for one hour: made by the server, shared, listed among the sent links
        Option(run, main, "Web İzleme Bağlantısı Gönder");
        run.Pick("Bağlantı Geçerlilik Zamanı", "1 Saat");
        run.Answer("web izleme bağlantısı oluşturulacak", "Evet");
        // Only rows above ID 3 count, so exactly one new link is expected; its vehicle and user
        // are both 1 and it is valid for one hour.
        var link = run.Wait(() => run.ServerQuery("SELECT UDID, ARACID, KULLANICIID, GONDERIMZAMAN, SONGECERLILIKZAMAN FROM izlemelink WHERE ID > 3").SingleOrDefault(), "bağlantı oluşturuldu");
        Assert.Equal(new object[] { 1L, 1L }, link[1..3]);
        DateTime created = DateTime.Parse((string)link[3], CultureInfo.InvariantCulture), end = DateTime.Parse((string)link[4], CultureInfo.InvariantCulture);
        Assert.Equal(TimeSpan.FromHours(1), end - created);
        // Polls until a share request whose URI ends with the new link's udid.
        var shared = run.Wait(() => Xamarin.Essentials.Share.LastRequest?.Uri?.EndsWith("&udid=" + link[0]) == true ? Xamarin.Essentials.Share.LastRequest : null, "paylaşıldı");
        Assert.StartsWith("Dağıtım Aracı 1 aracını ", shared.Text);
        Sheet(run, main, "btn_toolbar_settings", "Ayarlar", "Gönderilen İzleme Bağlantıları");
        var links = run.TopIs<pg_sentlinks>();
        run.Until(() => run.Items(links).Count == 2, "bağlantı listesi");
        Assert.Contains("Oluşturma Zamanı : " + DT(created) + "\nSon Geçerlilik Zamanı : " + DT(end) + "\nOluşturan Kullanıcı : Ahmet Yılmaz\nİzlenen Araç : Dağıtım Aracı 1", run.Rows(links));
        Back(run, links);

        Option(run, main, "Bildirim Seçenekleri");
        var settings = run.TopIs<pg_settings_notf>();
        Assert.Equal("Dağıtım Aracı 1", run.Text(settings, "lbl_aracisim"));
        run.Until(() => settings.FindByName<Label>("lbl_kontakacildi_detay").Text == "Açık, Kısa Ton 1", "aracın ayarları");
        Back(run, settings);

        Option(run, main, "Bildirim Geçmişi");
        var log = run.TopIs<pg_notifications>();
        // Twenty notifications are listed, all for this vehicle.
        run.Until(() => run.Items(log).Count == 20, "bildirimler");
        Assert.All(run.Rows(log), row => Assert.Contains(" | Dağıtım Aracı 1 | ", row));
    }

    [Fact]
    public void day_route_with_flags_info_and_day_choice()
    {
        using var run = new AppRun();
        var main = run.LoggedIn();
        SelectVehicle1(run, main);
        Option(run, main, "Konum Geçmişini İzle");
        var route = run.TopIs<pg_trackhistory>();
        var today = Track(run, 0, 0);
        run.Until(() => route.FindByName<Label>("lbl_konumbilgi").Text?.StartsWith("Zaman : " + DT(today[^1].T)) == true, "bugünün son noktası");

        // the days with movement and their km (today's aside); the one picked reloads the route
        PickRangeChange(run, route);
        var days = run.TopIs<pg_trackhistory_date>();
        // The days with movement and their km, each row date | weekday | km | KM.
        run.Until(() => run.Items(days).Count >= 4, "günler");
        Assert.Equal(new[] { (1, 34), (2, 34), (3, 40), (5, 34) }.Select(d => D(d.Item1) + " | " + Day(d.Item1).ToString("ddd") + " | " + d.Item2 + " | KM"),
            run.Rows(days).Where(r => !r.StartsWith(D(0))));
        // the same list with the vehicle's id passed as a short
        var asShort = run.UI(() => { CalveVik.ledws.CLEARPARAMETER(); CalveVik.ledws.ADDPARAMETER("ARACID", (short)1); return CalveVik.ledws.CALLASYNC("KONUMGECMIS_GUNLISTE"); });
        // The same service call with ARACID passed as a short must return as many rows as the
        // list, within 15 seconds.
        Assert.True(asShort.Wait(TimeSpan.FromSeconds(15)));
        Assert.Equal(run.Items(days).Count, asShort.Result.Rows.Count);
        // Picking a day reloads the open route page instead of opening a new one; that day's total
        // is 34 km.
        TapRow(run, days, D(5));
        Assert.Same(route, run.Top);
        Assert.Equal(34, CheckRoute(run, route, Track(run, 5, 5)));
        Assert.Equal("Hareket Geçmişi\nDağıtım Aracı 1 (" + D(5) + "-" + D(5) + ")", run.Text(route, "lbl_title"));

        // a day without movement
        PickRangeChange(run, route);
        days = run.TopIs<pg_trackhistory_date>();
        // Setting the date on the picker loads it at once; a day without movement shows the
        // dialog, the no-movement info and no pins.
        run.UI(() => days.FindByName<DatePicker>("edt_date").Date = Day(4));
        run.Answer(NoMovement, "Tamam");
        Assert.Same(route, run.Top);
        Assert.Equal(NoMovementInfo(4), run.Text(route, "lbl_konumbilgi"));
        Assert.Empty(Pins(run, route));
    }

    [Fact]
    public void date_distance_report_sorts_searches_and_opens_days()
    {
        using var run = new AppRun();
        var main = run.LoggedIn();
        Report(run, main, "Tarih Mesafe Raporu");
        // Days 5 to 1 before today, inclusive.
        Range(run, 5, 1);
        var report = run.TopIs<pg_rapor_tarihmesafe>();
        run.Until(() => run.Items(report).Count == 6, "rapor satırları");
        var rows = run.Rows(report);
        Assert.Equal("34 SRV 304 | Servis Minibüsü | Mercedes-Benz / Sprinter | 264 | KM", rows[0]);
        Assert.Contains("34 FLT 101 | Dağıtım Aracı 1 | Ford / Transit | 142 | KM", rows);
        // By default rows are sorted by km, largest first.
        Assert.Equal(Column(rows, 3).Select(int.Parse).OrderDescending(), Column(rows, 3).Select(int.Parse));
        Assert.Equal("6 Satır", run.Text(report, "lbl_rowcount"));

        Sheet(run, report, "btn_siralama", "Sıralama", "Plaka (Artan Sıralı)");
        Assert.Equal(new[] { "34 FLT 101", "34 FLT 102", "34 FRG 203", "34 KRY 506", "34 SRV 304", "34 YNT 405" }, Column(run.Rows(report), 0));
        Sheet(run, report, "btn_siralama", "Sıralama", "İsim (Artan Sıralı)");
        Assert.Equal(new[] { "Dağıtım Aracı 1", "Dağıtım Aracı 2", "Kurye Motosikleti", "Servis Minibüsü", "Soğutmalı Kamyon", "Yönetici Aracı" }, Column(run.Rows(report), 1));
        run.Type(report, "edt_search", "DAĞITIM");
        // Capitals, including the Turkish Ğ, match the mixed-case names; the count shows total and
        // visible rows.
        run.Until(() => report.FindByName<Label>("lbl_rowcount").Text == "6 Satır / 2 Görünen", "arama");
        Assert.Equal(new[] { "Dağıtım Aracı 1", "Dağıtım Aracı 2" }, Column(run.Rows(report), 1));

        // a vehicle's km per day; a day opens its route
        TapRow(run, report, "34 FLT 101");
        var detail = run.TopIs<pg_rapor_tarihmesafe_detay>();
        run.Until(() => run.Text(detail, "lbl_rowcount") == "4 Satır", "günler");
        // Day rows come oldest first, and day 4, which has no movement, is absent.
        Assert.Equal(new[] { (5, 34), (3, 40), (2, 34), (1, 34) }.Select(d => D(d.Item1) + " | " + d.Item2 + " | KM"), run.Rows(detail));
        TapRow(run, detail, D(3));
        var route = run.TopIs<pg_trackhistory>();
        // The opened day's route totals the same 40 km the report gives.
        run.Until(() => run.Text(route, "lbl_konumbilgi")?.EndsWith("Toplam Mesafe : 40 km") == true, "günün rotası");
        Back(run, route);
        Back(run, detail);

        // another range reloads the report
        run.Type(report, "edt_search", "");
        run.Click(report, "btn_tarih");
        Range(run, 3, 3);
        run.Until(() => run.Rows(report).Contains("34 FLT 101 | Dağıtım Aracı 1 | Ford / Transit | 40 | KM"), "yeni aralığın km");
        // A vehicle without movement in the range still gets a row with 0.
        Assert.Contains("34 YNT 405 | Yönetici Aracı | Toyota / Corolla | 0 | KM", run.Rows(report));
        Assert.Equal(D(3) + " - " + D(3), run.UI(() => report.FindByName<Button>("btn_tarih").Text));
    }

    [Fact]
    public void date_range_route_with_stops_and_options()
    {
        using var run = new AppRun();
        var main = run.LoggedIn();
        var home = run.Top;

        // cancelling the vehicle list or the date range opens nothing
        Report(run, main, "Tarih Aralığı Konum Geçmişi");
        // The vehicle picker lists all six vehicles with its search hidden; backing out of it, or
        // out of the date dialog, returns to the main page.
        var list = run.TopIs<CalveVik.pg_dlg_clu_simple>();
        Assert.Equal(6, run.Items(list).Count);
        Assert.False(run.UI(() => list.FindByName<Frame>("grp_search").IsVisible));
        Back(run, list);
        Report(run, main, "Tarih Aralığı Konum Geçmişi");
        TapRow(run, run.TopIs<CalveVik.pg_dlg_clu_simple>(), "34 FLT 101");
        Back(run, run.TopIs<CalveVik.pg_dlg_dateinterval>());
        Assert.Same(home, run.Top);

        Report(run, main, "Tarih Aralığı Konum Geçmişi");
        TapRow(run, run.TopIs<CalveVik.pg_dlg_clu_simple>(), "34 FLT 101");
        Range(run, 5, 3);
        var route = run.TopIs<pg_trackhistory_multi>();
        Assert.Equal("Hareket Geçmişi\nDağıtım Aracı 1 (" + D(5) + "-" + D(3) + ")", run.Text(route, "lbl_title"));
        CheckRoute(run, route, Track(run, 5, 3));

        // hide and show the stop flags
        Sheet(run, route, "btn_options", "Seçenekler", "Durma Notalarını Gizle");
        run.Until(() => MapOf(run, route).Pins.Count(p => p.IsVisible) == 2, "durma noktaları gizlendi");
        Assert.Equal(new[] { "Başlangıç Noktası", "Bitiş Noktası" }, Pins(run, route).Where(p => p.IsVisible).Select(p => p.Label));
        Sheet(run, route, "btn_options", "Seçenekler", "Durma Noktalarını Göster");
        run.Until(() => MapOf(run, route).Pins.All(p => p.IsVisible), "durma noktaları gösterildi");

        // a range without movement, then another range
        PickRangeChange(run, route);
        // A range with no movement shows the dialog and the no-movement info; the next range
        // reloads the same page, with a 34 km total.
        Range(run, 4, 4);
        run.Answer(NoMovement, "Tamam");
        Assert.Equal(NoMovementInfo(4), run.Text(route, "lbl_konumbilgi"));
        PickRangeChange(run, route);
        Range(run, 1, 1);
        run.Until(() => run.Text(route, "lbl_konumbilgi").EndsWith("Toplam Mesafe : 34 km"), "yeni aralığın rotası");
        Assert.Equal("Hareket Geçmişi\nDağıtım Aracı 1 (" + D(1) + "-" + D(1) + ")", run.Text(route, "lbl_title"));
    }
}
