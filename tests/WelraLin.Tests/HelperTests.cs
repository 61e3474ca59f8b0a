/*
 * Tests the CalveVik helpers directly: the dialog pages, the local database wrapper, the message
 * box, the GPS reader and the conversion functions. Each UI test builds an AppRun, takes the login
 * page's Navigation on the UI thread and opens a dialog through its static EXEC or OPEN call,
 * which returns a Task. The test then drives the page through run's helpers and collects the
 * Task's outcome with Done. ClosedOnce checks that a double tap or double item tap pops the dialog
 * only once.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using CalveVik;
using Xamarin.Forms;
using Xunit;

namespace WelraLin.Tests
{
    // the CalveVik helper calls that no page makes yet, and the rules they rest on
    public class HelperTests
    {
        /// <summary>
        /// Blocks the test thread for at most 15 seconds on a helper's Task, failing with a message
        /// if it has not finished; once Wait returns true, reading Result no longer blocks.
        /// </summary>
        static T Done<T>(Task<T> task)
        {
            Assert.True(task.Wait(TimeSpan.FromSeconds(15)), "the call did not return");
            return task.Result;
        }

        [Fact]
        public void dialogs_return_what_the_user_picked()
        {
            using (var run = new AppRun())
            {
                // At start the top page is pg_login, so every dialog in this test is pushed on top
                // of it, and closing one brings pg_login back.
                var nav = run.UI(() => Forms.TopPage.Navigation);

                // EXEC returns at once with a Task that completes when the page closes; the chosen
                // date is read separately through GETRESULT.
                var date = run.UI(() => pg_dlg_date.EXEC("Rapor Tarihi", new DateTime(2026, 3, 4), nav));
                var page = run.TopIs<pg_dlg_date>();
                Assert.Equal("Rapor Tarihi", run.Text(page, "lbl_caption"));
                Assert.Equal(new DateTime(2026, 3, 4), run.UI(() => page.FindByName<DatePicker>("edt_date").Date));
                // Moving the date from the 4th to the 9th before OK shows that GETRESULT returns
                // the edited value, not the one passed in.
                run.UI(() => page.FindByName<DatePicker>("edt_date").Date = new DateTime(2026, 3, 9));
                run.Click(page, "btn_ok");
                Assert.True(Done(date));
                Assert.Equal(new DateTime(2026, 3, 9), pg_dlg_date.GETRESULT());
                date = run.UI(() => pg_dlg_date.EXEC("Rapor Tarihi", DateTime.Today, nav));
                // Two back taps cancel once: the Task gives false and only one page is popped.
                ClosedOnce(run, () => run.ClickTwice(run.TopIs<pg_dlg_date>(), "btn_back"));
                Assert.False(Done(date));
                date = run.UI(() => pg_dlg_date.EXEC("Rapor Tarihi", DateTime.Today, nav));
                page = run.TopIs<pg_dlg_date>();
                // The hardware back button cancels the same way as btn_back and completes the Task
                // with false.
                run.UI(() => page.SendBackButtonPressed());
                Assert.False(Done(date));
                var range = run.UI(() => pg_dlg_dateinterval.EXEC("Başlangıç", "Bitiş", DateTime.Today, DateTime.Today, nav));
                ClosedOnce(run, () => run.ClickTwice(run.TopIs<pg_dlg_dateinterval>(), "btn_ok"));
                Assert.True(Done(range));
                range = run.UI(() => pg_dlg_dateinterval.EXEC("Başlangıç", "Bitiş", DateTime.Today, DateTime.Today, nav));
                var rangepage = run.TopIs<pg_dlg_dateinterval>();
                run.UI(() => rangepage.SendBackButtonPressed());
                Assert.False(Done(range));

                // Row B2 holds DBNull so the viewer's rendering of a null cell can be checked.
                var table = new DataTable();
                table.Columns.Add("KOD", typeof(string));
                table.Columns.Add("ADET", typeof(int));
                table.Rows.Add("A1", 3);
                table.Rows.Add("B2", DBNull.Value);
                var viewer = run.UI(() => pg_dlg_dataviewer.OPEN(table, nav));
                var view = run.TopIs<pg_dlg_dataviewer>();
                // Each row renders as one text: "Row : index", then one "column : value" line per
                // column, with DBNull shown as NULL.
                Assert.Equal(new[] { "Row : 0\nKOD : A1\nADET : 3", "Row : 1\nKOD : B2\nADET : NULL" }, run.Rows(view));
                Assert.Equal("2 Satır", run.Text(view, "lbl_alttoplam"));
                ClosedOnce(run, () => run.ClickTwice(view, "btn_back"));
                Assert.False(Done(viewer));
                // Clone copies the columns but no rows; the viewer then shows a single entry
                // listing the column names.
                viewer = run.UI(() => pg_dlg_dataviewer.OPEN(table.Clone(), nav));
                view = run.TopIs<pg_dlg_dataviewer>();
                Assert.Equal(new[] { "KOD\nADET" }, run.Rows(view));
                run.UI(() => view.SendBackButtonPressed());
                Assert.False(Done(viewer));
                // With a null table the page still opens and reports the missing table in
                // lbl_alttoplam; its Task is not awaited.
                run.UI(() => pg_dlg_dataviewer.OPEN(null, nav));
                Assert.Equal("Tablo Yok!", run.Text(run.TopIs<pg_dlg_dataviewer>(), "lbl_alttoplam"));
            }
        }

        // a second tap before the dialog has gone closes nothing more and fails nothing
        static void ClosedOnce(AppRun run, Action taps)
        {
            // If the second tap had popped a page too, pg_login would be gone or the failure would
            // appear in Forms.Errors.
            taps();
            Assert.IsType<pg_login>(run.Top);
            Assert.Empty(Forms.Errors);
        }

        [Fact]
        public void clu_simple_lists_a_query_of_the_local_database()
        {
            using (var run = new AppRun())
            {
                var nav = run.UI(() => Forms.TopPage.Navigation);
                // Row 7 gets a capital dotted İ and Ş, so the search below must fold Turkish
                // letters to match a lower-case ASCII query.
                Assert.True(leddb.SETCONNECTION("CLU"));
                leddb.DBEXECUTE("CREATE TABLE kart (ID integer, KOD text, ISIM text)");
                for (int i = 1; i <= 25; i++) leddb.DBEXECUTE("INSERT INTO kart VALUES (" + i + ", 'K" + i + "', '" + (i == 7 ? "İSTANBUL Şube" : "Depo " + i) + "')");

                var pick = run.UI(() => pg_dlg_clu_simple.EXEC("Kartlar", nav, "SELECT * FROM kart"));
                var page = run.TopIs<pg_dlg_clu_simple>();
                Assert.Equal(25, run.Items(page).Count);
                Assert.True(run.UI(() => page.FindByName<Frame>("grp_search").IsVisible));
                run.Type(page, "edt_search", "istanbul");
                // The label reads total rows / visible rows; Until polls because the filter may
                // not apply within the Type call.
                run.Until(() => page.FindByName<Label>("lbl_rowcount").Text == "25 Satır / 1 Görünen", "arama");
                var item = run.Items(page).Single();
                // Both taps run inside one UI call, so the second one arrives before the page has
                // been popped.
                ClosedOnce(run, () => run.UI(() => { run.Tap(page, item); run.Tap(page, item); }));
                Assert.True(Done(pick));
                Assert.Equal(7, pg_dlg_clu_simple.GETRESULTINT("ID"));
                Assert.Equal("İSTANBUL Şube", pg_dlg_clu_simple.GETRESULTSTR("ISIM"));

                // With these trailing arguments the items come back as GROUP objects whose
                // GROUPNAME holds the ISIM values, and the search frame stays hidden.
                pick = run.UI(() => pg_dlg_clu_simple.EXEC("Kartlar", nav, "SELECT * FROM kart WHERE ID < 4", "", "", true));
                page = run.TopIs<pg_dlg_clu_simple>();
                Assert.Equal(new[] { "Depo 1", "Depo 2", "Depo 3" }, run.Items(page).Cast<GROUP>().Select(g => g.GROUPNAME));
                Assert.False(run.UI(() => page.FindByName<Frame>("grp_search").IsVisible));
                ClosedOnce(run, () => run.ClickTwice(page, "btn_back"));
                Assert.False(Done(pick));
            }
        }

        [Fact]
        public void message_box_and_device_position()
        {
            using (var run = new AppRun())
            {
                var page = run.TopIs<pg_login>();
                // The child count is recorded first so the test can show that the message box
                // Frame is removed again, not just hidden.
                int children = run.UI(() => ((RelativeLayout)page.Content).Children.Count);
                // MESSAGE adds a Frame to the page's RelativeLayout and returns a Task that stays
                // incomplete until its button is clicked.
                var message = run.UI(() => leddlg.MESSAGE(page, "Kayıt tamamlandı"));
                Frame box = run.UI(() => ((RelativeLayout)page.Content).Children.OfType<Frame>().Last());
                Assert.Contains("Kayıt tamamlandı", run.UI(() => AppRun.Texts(box)));
                Assert.False(message.IsCompleted);
                run.UI(() => Descendant<Button>(box, b => b.Text == "Tamam").SendClicked());
                Assert.False(run.UI(() => box.IsVisible));
                Assert.Equal(children, run.UI(() => ((RelativeLayout)page.Content).Children.Count));
                // Showing and closing the wait overlay in one UI call must leave the layout's
                // child count unchanged.
                run.UI(() => { leddlg.WAIT_SHOW(page); leddlg.WAIT_CLOSE(); });
                Assert.Equal(children, run.UI(() => ((RelativeLayout)page.Content).Children.Count));
                Assert.True(Done(message));

                // DeviceLocation is static, so it is saved here and restored in finally for later
                // tests.
                var device = Xamarin.Essentials.Geolocation.DeviceLocation;
                try
                {
                    // Ankara Kızılay: 32.8541 × 1e6 is not a whole number in binary
                    Xamarin.Essentials.Geolocation.DeviceLocation = new Xamarin.Essentials.Location(39.9208, 32.8541);
                    var gps = Done(ledgps.GPS_GETLOCATIONASYNC());
                    Assert.False(gps.ERROR);
                    // Expected values are degrees times 1,000,000: 39.9208 gives 39920800 and
                    // 32.8541 gives 32854100.
                    Assert.Equal(39920800, gps.LATITUDEINT);
                    Assert.Equal(32854100, gps.LONGITUDEINT);

                    // With no device location the call still completes, but it sets ERROR and the
                    // message text instead of coordinates.
                    Xamarin.Essentials.Geolocation.DeviceLocation = null;
                    gps = Done(ledgps.GPS_GETLOCATIONASYNC());
                    Assert.True(gps.ERROR);
                    Assert.Equal("Konum Bilgisi Alınamadı", gps.ERRORMSG);
                }
                finally
                {
                    Xamarin.Essentials.Geolocation.DeviceLocation = device;
                }
            }
        }

        /// <summary>
        /// Depth-first search over LogicalChildren: returns the element itself if it matches,
        /// otherwise the first match found in child order, or null.
        /// </summary>
        static T Descendant<T>(Element element, Func<T, bool> match) where T : Element
        {
            if (element is T && match((T)element)) return (T)element;
            return element.LogicalChildren.Select(c => Descendant(c, match)).FirstOrDefault(c => c != null);
        }

        [Fact]
        public void local_database_helpers()
        {
            using (var run = new AppRun())
            {
                Assert.True(leddb.SETCONNECTION("DB"));
                Assert.False(leddb.SCHEMA_TABLEEXISTS("arac"));
                Assert.True(leddb.DBEXECUTE("CREATE TABLE arac (ID integer PRIMARY KEY AUTOINCREMENT, KOD text, HIZ float, KONTAK bit, TARIHSAAT datetime)"));
                Assert.True(leddb.SCHEMA_TABLEEXISTS("arac"));

                var when = new DateTime(2026, 5, 6, 7, 8, 9);
                leddb.SAVE_INIT();
                leddb.SAVE_ADDVALUE("KOD", "34 ABC 12");
                leddb.SAVE_ADDVALUE("HIZ", 54.5);
                leddb.SAVE_ADDVALUE("KONTAK", true);
                leddb.SAVE_ADDVALUE("TARIHSAAT", when);
                // Id 0 makes SAVE_EXECASYNC insert and return the new ID, which is 1 in this fresh
                // AUTOINCREMENT table.
                int id = leddb.SAVE_EXECASYNC("arac", 0).Result;
                Assert.Equal(1, id);
                leddb.SAVE_INIT();
                leddb.SAVE_ADDVALUE("HIZ", 0.0);
                // SAVE_ADDSQL inserts an SQL expression rather than a value, so KOD becomes "34
                // ABC 12 X"; a nonzero id updates that row and returns the same id.
                leddb.SAVE_ADDSQL("KOD", "KOD || ' X'");
                Assert.Equal(id, leddb.SAVE_EXECASYNC("arac", id).Result);

                // an insert that fails gives no ID, not the last row's
                leddb.SAVE_INIT();
                // YOK is not a column of arac; the failure raises an error dialog that must be
                // answered before the Task completes with 0.
                leddb.SAVE_ADDVALUE("YOK", 1);
                var failed = leddb.SAVE_EXECASYNC("arac", 0);
                run.Answer("SQLite Hatası", "Tamam");
                Assert.Equal(0, Done(failed));

                DataTable dt = leddb.DBQUERY("SELECT * FROM arac");
                // Declared SQLite types come back as CLR types: integer as int, text as string,
                // float as double, bit as bool, datetime as DateTime, with the seconds kept.
                Assert.Equal(new[] { typeof(int), typeof(string), typeof(double), typeof(bool), typeof(DateTime) }, dt.Columns.Cast<DataColumn>().Select(c => c.DataType));
                Assert.Equal(new object[] { 1, "34 ABC 12 X", 0.0, true, when }, dt.Rows[0].ItemArray);

                Assert.True(leddb.DBQUERYSINGLE("SELECT KOD, KONTAK, TARIHSAAT FROM arac WHERE ID=1"));
                Assert.Equal("34 ABC 12 X", leddb.GETRESULTSTR("KOD"));
                Assert.True(leddb.GETRESULTBOOL("KONTAK"));
                Assert.Equal(when, leddb.GETRESULTDATETIME("TARIHSAAT"));
                // DBQUERYSINGLE returns false when the query finds no row.
                Assert.False(leddb.DBQUERYSINGLE("SELECT * FROM arac WHERE ID=99"));

                var bulk = new DataTable();
                bulk.Columns.Add("KOD", typeof(string));
                bulk.Columns.Add("FAZLA", typeof(string));
                bulk.Rows.Add("06 XY 1", "x");
                bulk.Rows.Add("35 ZZ 9", "y");
                Assert.True(leddb.DBBULKINSERT(bulk, "arac"));
                Assert.Equal(3, leddb.DBQUERY("SELECT * FROM arac").Rows.Count);
                // An unknown table fails with false and an ERRORMSG prefix, without the dialog
                // that CREATETABLE raises below.
                Assert.False(leddb.DBBULKINSERT(bulk, "yok"));
                Assert.StartsWith("DBBULKINSERTERR", leddb.ERRORMSG);
                leddb.CREATETABLE_ADDFIELD("ID", "int", false, true);
                Assert.False(leddb.CREATETABLE("hatali", false));
                run.Answer("SQLite Hatası", "Tamam");

                Assert.True(leddb.ALTERTABLE_ADDFIELD("arac", "SICAKLIK", "int"));
                // Adding a column that already exists returns false.
                Assert.False(leddb.ALTERTABLE_ADDFIELD("arac", "SICAKLIK", "int"));
                Assert.True(leddb.SCHEMA_FIELDEXISTS("arac", "SICAKLIK"));
                Assert.False(leddb.SCHEMA_FIELDEXISTS("arac", "FAZLA"));

                Assert.True(leddb.DELETE_EXECASYNC("arac", 1).Result);
                Assert.Equal(2, leddb.DBQUERY("SELECT * FROM arac").Rows.Count);
                // A failing query returns null rather than throwing and records the error in
                // ERRORMSG.
                Assert.Null(leddb.DBQUERY("SELECT * FROM yok"));
                Assert.StartsWith("DBQUERYERR", leddb.ERRORMSG);
            }
        }

        [Fact]
        public void Conversions_fall_back_to_the_default()
        {
            var dt = new DataTable();
            // An object-typed column lets one cell hold DBNull and another hold the string "12.5".
            dt.Columns.Add("A", typeof(object));
            dt.Rows.Add(DBNull.Value);
            dt.Rows.Add("12.5");
            // Each conversion falls back to its default: DBNull in row 0, row 5 out of range and
            // an unknown column all return the value passed as the default.
            Assert.Equal(-1, led.TOINT(dt, 0, "A", -1));
            Assert.Equal(-1, led.TOINT(dt, 5, "A", -1));
            Assert.Equal(-99, led.TOINT(dt, 1, "YOK", -99));
            Assert.Equal(12.5, led.TODOUBLE(dt, 1, "A"));
            Assert.Equal("NULL", led.TOSTR(DBNull.Value, "NULL"));
            Assert.Equal(7, led.TOINT("abc", 7));
            Assert.True(led.TOBOOL("1"));
            Assert.True(led.TOBOOL(null, true));
            Assert.Equal(new DateTime(2026, 1, 2), led.TODATETIME("x", new DateTime(2026, 1, 2)));
            Assert.Equal("istanbul sisli", "İSTANBUL Şişli".TOSEARCHSTR());
            Assert.Equal("cagri igdir", "ÇAĞRI IĞDIR".TOSEARCHSTR());
        }
    }
}
