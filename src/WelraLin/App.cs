/*
 * Sets up the app: it fills the application resources with shared colors and the value converters
 * that page bindings look up by key, and registers with the push service so that opening a
 * notification hands its ARACID to the main map page. It then shows the login page first.
 * TIMERWORK is a shared flag that is false while the app sleeps and true again after it resumes.
 */
using Com.OneSignal.Abstractions;
using Xamarin.Forms;

namespace WelraLin
{
    public class App : Application
    {
        public static bool TIMERWORK = true;

        public App()
        {
            // A fresh dictionary replaces Resources, so the keys added below are the only
            // app-level resources and a lookup by any other key finds nothing here.
            Resources = new ResourceDictionary();
            Resources.Add("ColorStandart", Color.FromHex("#ECEFF1"));
            Resources.Add("TextColor_OnBackGround", Color.Black);
            Resources.Add("TextColor_OnFrame", Color.Black);
            Resources.Add("TextColor", Color.Black);
            Resources.Add("BackgroundColor", Color.White);
            Resources.Add("EmbeddedImageConverter", new EmbeddedImageConverter());
            Resources.Add("StringNullOrEmptyBoolConverter", new StringNullOrEmptyBoolConverter());
            Resources.Add("DoubleToN2Converter", new DoubleToN2Converter());
            Resources.Add("DateToStringConverter", new DateToStringConverter());
            Resources.Add("DateTimeToStringConverter", new DateTimeToStringConverter());

            Com.OneSignal.OneSignal.Current.StartInit(settings.ONESIGNAL_APPID)
                .HandleNotificationOpened(BILDIRIMACILDI)
                .EndInit();

            MainPage = new pg_login();
        }

        // bildirimdeki araç haritada gösterilir: harita yüklenmediyse yüklenince seçilir
        static void BILDIRIMACILDI(OSNotificationOpenedResult RESULT)
        {
            object ARACID;
            // A notification with no additional data, or with no ARACID entry in it, is ignored.
            if (RESULT.notification.payload.additionalData == null || !RESULT.notification.payload.additionalData.TryGetValue("ARACID", out ARACID))
                return;

            if (pg_main.LOADCOMPLETED)
                pg_main.ME.selectpinfromdeviceid(CalveVik.led.TOINT(ARACID));
            else
                pg_main.NOTIFICATION_DEVICEID = CalveVik.led.TOINT(ARACID);
        }

        protected override void OnSleep()
        {
            TIMERWORK = false;
        }

        protected override void OnResume()
        {
            TIMERWORK = true;
        }
    }
}
