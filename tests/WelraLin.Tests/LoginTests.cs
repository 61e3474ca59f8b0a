/*
 * Drives the app's login flow end to end against a test server, through an AppRun harness that
 * each test creates and disposes. Each test reads and sets the server's kullanici rows with
 * ServerQuery. It then moves the UI with Login, Click and Answer, and checks the page on top with
 * TopIs, open dialogs with Shown and control text with Text. The steps within a test build on each
 * other: state left by one step, such as the remembered credentials or the changed password, is
 * what the next step checks. The four tests cover first start and remembered login, refused
 * logins, the user page, and a session taken over by a login from another device.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using CalveVik;
using Xamarin.Forms;
using Xunit;

namespace WelraLin.Tests
{
    // start, login, user page, session taken over by another login
    public class LoginTests
    {
        /// <summary>
        /// Secure storage key for the remembered password; the first test expects the password
        /// under this key and in none of the string values of Application.Current.Properties.
        /// </summary>
        const string PASSWORDKEY = "WELRALIN_REMEMBERME_PASSWORD";

        /// <summary>
        /// First column of the first row a server query returns, or null when it returns no rows;
        /// the UPDATE call below uses it too and ignores the result.
        /// </summary>
        static object ServerValue(AppRun run, string sql) => run.ServerQuery(sql).FirstOrDefault()?[0];

        /// <summary>
        /// The UDID stored for user 1, or null when the column is NULL.
        /// </summary>
        static string Udid(AppRun run) => ServerValue(run, "SELECT UDID FROM kullanici WHERE ID = 1") as string;

        [Fact]
        public void start_shows_login_and_remembers_the_last_login()
        {
            using (var run = new AppRun())
            {
                var login = run.TopIs<pg_login>();
                Assert.Equal("Sürüm : A1.0.22.0318 - http://www.fleet-tracking.example", run.Text(login, "lbl_surum"));
                // On a first start all three entries must be empty, and the device UDID must
                // already be set before any login.
                Assert.Equal(new[] { "", "", "" }, new[] { "edt_licenceno", "edt_username", "edt_password" }.Select(e => run.UI(() => login.FindByName<Entry>(e).Text)));
                string udid = run.UI(() => ledws.UDID);
                Assert.NotEqual("", udid);

                // After logging in, the server row for user 1 must carry this device's UDID.
                run.LoggedIn();
                Assert.Equal(udid, Udid(run));
                Assert.Equal("admin123", Xamarin.Essentials.SecureStorage.GetAsync(PASSWORDKEY).Result);
                Assert.DoesNotContain("admin123", run.UI(() => Application.Current.Properties.Values.Select(v => v as string).ToList()));

                // START restarts the app inside the same run, so the login page refills from what
                // was remembered; the password comes from secure storage asynchronously, hence the
                // wait instead of a direct assert.
                run.START();
                login = run.TopIs<pg_login>();
                run.Until(() => login.FindByName<Entry>("edt_password").Text == "admin123", "parola güvenli depodan geldi");
                Assert.Equal("12345", run.UI(() => login.FindByName<Entry>("edt_licenceno").Text));
                Assert.Equal("admin", run.UI(() => login.FindByName<Entry>("edt_username").Text));
                Assert.Equal(udid, run.UI(() => ledws.UDID));

                // The server's UDID is cleared first, so the next check proves the new login
                // writes the same device UDID back.
                ServerValue(run, "UPDATE kullanici SET UDID = NULL");
                run.Click(login, "btn_ok");
                run.TopIs<pg_main_masterdetail>();
                Assert.Equal(udid, Udid(run));
            }
        }

        [Fact]
        public void login_checks_fields_refusal_then_opens_the_main_screen()
        {
            using (var run = new AppRun())
            {
                // Clears any external push user id so the null check after the refused login below
                // reflects that login alone.
                Com.OneSignal.OneSignal.Current.RemoveExternalUserId();
                var login = run.TopIs<pg_login>();
                // Each array is licence number, username, password with exactly one field empty;
                // Login takes username, password, licence in that order.
                foreach (var empty in new[] { new[] { "", "admin", "admin123" }, new[] { "12345", "", "admin123" }, new[] { "12345", "admin", "" } })
                {
                    run.Login(empty[1], empty[2], empty[0]);
                    Assert.Equal("Sistem", run.Shown("Lisans No, Kullanıcı Adı veya Parola Boş Geçilemez").Title);
                    run.Answer("Boş Geçilemez", "Tamam");
                }

                // A wrong password shows the error dialog and leaves the login page on top with
                // the button enabled and the status label hidden. It must also set no external
                // push user id.
                run.Login("admin", "yanlis");
                Assert.Equal("Hata", run.Shown("Kullanıcı adı veya parola hatalı!").Title);
                run.Answer("Kullanıcı adı veya parola hatalı!", "Tamam");
                run.NoDialog();
                Assert.Same(login, run.Top);
                Assert.True(run.UI(() => login.FindByName<Button>("btn_ok").IsEnabled && !login.FindByName<Label>("lbl_durum").IsVisible));
                Assert.Null(Com.OneSignal.OneSignal.Current.ExternalUserId);

                // A successful login sets the external push id ("12345_2" for this user) and
                // creates a local SQLite file named from licence and username under Documents.
                run.Login("mehmet", "mehmet123");
                run.TopIs<pg_main_masterdetail>();
                Assert.Equal("12345_2", Com.OneSignal.OneSignal.Current.ExternalUserId);
                string db = Path.Combine(run.Home, "Documents", "WELRALIN_DB_12345_mehmet");
                Assert.True(File.Exists(db), db);
                // sqlite_master is filtered to the three expected tables; ORDER BY name yields
                // CONST first because SQLite's default binary collation sorts capitals before
                // lowercase.
                Assert.Equal(new object[] { "CONST", "bildirim", "refreshlog" }, AppRun.Query(db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name IN ('CONST', 'refreshlog', 'bildirim') ORDER BY name").Select(r => r[0]));
            }
        }

        [Fact]
        public void user_page_shows_user_changes_password_and_logs_out()
        {
            using (var run = new AppRun())
            {
                // SONGIRIS is read before logging in, because the user page must show the previous
                // login time, formatted as dd.MM.yyyy HH:mm:ss.
                var last = System.DateTime.Parse((string)ServerValue(run, "SELECT SONGIRIS FROM kullanici WHERE ID = 1"), System.Globalization.CultureInfo.InvariantCulture);
                var main = run.LoggedIn();
                run.Click(main, "btn_toolbar_user");
                var user = run.TopIs<pg_user>();
                Assert.Equal("Ahmet Yılmaz", run.Text(user, "lbl_user"));
                Assert.Equal(last.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), run.Text(user, "lbl_lastlogin"));
                Assert.Equal("127.0.0.1", run.Text(user, "lbl_ip"));

                run.Click(user, "btn_changepassword");
                var change = run.TopIs<pg_user_changepassword>();
                // Fills the three password fields, saves, expects a "Sistem" dialog with the given
                // message and dismisses it.
                void Save(string old, string new1, string new2, string message)
                {
                    run.Type(change, "edt_eskiparola", old);
                    run.Type(change, "edt_yeniparola", new1);
                    run.Type(change, "edt_yeniparola2", new2);
                    run.Click(change, "btn_kaydet");
                    Assert.Equal("Sistem", run.Shown(message).Title);
                    run.Answer(message, "Tamam");
                }
                // Three refusals in turn: an empty repeat, a repeat that differs, a wrong old
                // password. After them the page stays open and the server password is unchanged.
                Save("admin123", "yeni456", "", "Mevcut Parola ve Yeni Parola Boş Geçilemez");
                Save("admin123", "yeni456", "yeni457", "Yeni Parola ile Tekrarı Aynı Değil");
                Save("yanlis", "yeni456", "yeni456", "Eski parola hatalı!");
                Assert.Same(change, run.Top);
                Assert.Equal("admin123", ServerValue(run, "SELECT PAROLA FROM kullanici WHERE ID = 1"));
                // The new password contains characters that are special in XML; after saving, the
                // page returns to the user page, and later only this password logs in.
                Save("admin123", "yeni&<456>", "yeni&<456>", "Parolanız değiştirildi.");
                Assert.Same(user, run.TopIs<pg_user>());

                // Answering "Hayır" keeps the user page; answering "Evet" logs out to the login
                // page, clears the remember-me flag and stops the main page timer.
                run.Click(user, "btn_cikis");
                run.Answer("Çıkış yapılacak. Emin misiniz?", "Hayır");
                run.NoDialog();
                Assert.Same(user, run.Top);
                run.Click(user, "btn_cikis");
                run.Answer("Çıkış yapılacak. Emin misiniz?", "Evet");
                run.TopIs<pg_login>();
                Assert.False(run.UI(() => led.GETPROPERTYBOOL("WELRALIN_REMEMBERME")));
                Assert.False(pg_main.TIMERWORK);

                run.Login("admin", "admin123");
                run.Answer("Kullanıcı adı veya parola hatalı!", "Tamam");
                run.Login("admin", "yeni&<456>");
                run.TopIs<pg_main_masterdetail>();
            }
        }

        [Fact]
        public void login_elsewhere_ends_the_session_at_the_next_refresh()
        {
            using (var run = new AppRun())
            {
                run.LoggedIn();
                // Waits until the server holds a push user id for user 1, so registration is
                // finished before the session is taken over.
                run.Until(() => ServerValue(run, "SELECT ONESIGNALUSER FROM kullanici WHERE ID = 1") is string, "push kimliği kaydedildi");

                // A raw SOAP LOGIN as another device would send it: same licence and password, a
                // different UDID, and the USERNAME value as it stands.
                string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                    + "<LOGIN xmlns=\"http://tempuri.org/\"><LICENCEKEY>12345</LICENCEKEY><USERNAME>filo.sp_lafgeneric_service_login:admin</USERNAME>"
                    + "<PASSWORD>admin123</PASSWORD><VERSION>A1.0.22.0318</VERSION><UDID>baska-telefon</UDID></LOGIN></soap:Body></soap:Envelope>";
                using (var http = new HttpClient())
                {
                    // Posted straight to the server, bypassing the app; the reply must report no
                    // error.
                    var reply = http.PostAsync(run.Server.BaseUrl + "service.asmx", new StringContent(body, Encoding.UTF8, "text/xml")).Result;
                    Assert.Contains("<ERROR>false</ERROR>", reply.Content.ReadAsStringAsync().Result);
                }

                // The app notices the takeover by itself: the dialog appears while the main screen
                // is still on top. Only after it is answered does the app return to login, with
                // the timer stopped and no recorded Forms errors.
                var dialog = run.Shown("Anahtar Hatası");
                Assert.Equal("Kullanıcı başka bir istemciden giriş yaptı. Sistemden çıkılıyor", dialog.Message);
                Assert.IsAssignableFrom<pg_main_masterdetail>(run.Top);
                run.Answer("Anahtar Hatası", "Tamam");
                run.TopIs<pg_login>();
                run.NoDialog();
                Assert.False(pg_main.TIMERWORK);
                Assert.Empty(run.UI(() => Forms.Errors));
            }
        }
    }
}
