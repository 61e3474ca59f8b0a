/*
 * Password-change page shown modally. It checks that the current password, the new one and its
 * repeat are filled in and that the new two match. It then sends old and new to the service's
 * PAROLADEGISTIR call and shows the message that comes back, closing only when the service reports
 * success.
 */
using System;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_user_changepassword : ContentPage
    {
        public pg_user_changepassword()
        {
            InitializeComponent();
        }

        async void Btn_back_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        async void Btn_kaydet_Clicked(object sender, EventArgs e)
        {
            string ESKIPAROLA = CalveVik.led.TOSTR(edt_eskiparola.Text);
            string YENIPAROLA = CalveVik.led.TOSTR(edt_yeniparola.Text);
            if (ESKIPAROLA == "" || YENIPAROLA == "" || CalveVik.led.TOSTR(edt_yeniparola2.Text) == "")
            {
                await CalveVik.led.MESSAGE("Mevcut Parola ve Yeni Parola Boş Geçilemez", "Sistem", "Tamam");
                return;
            }
            // Both fields are known to be non-empty here, so this is an exact, case-sensitive
            // comparison of plain strings.
            if (YENIPAROLA != edt_yeniparola2.Text)
            {
                await CalveVik.led.MESSAGE("Yeni Parola ile Tekrarı Aynı Değil", "Sistem", "Tamam");
                return;
            }

            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("ESKIPAROLA", ESKIPAROLA);
            CalveVik.ledws.ADDPARAMETER("YENIPAROLA", YENIPAROLA);
            DataTable DT = await CalveVik.ledws.CALLASYNC("PAROLADEGISTIR");
            if (DT == null) return;

            // Only row 0 is read. A missing SONUC or MESAJ falls back to false and "", which
            // leaves the page open.
            bool SONUC = CalveVik.led.TOBOOL(DT, 0, "SONUC");
            await CalveVik.led.MESSAGE(CalveVik.led.TOSTR(DT, 0, "MESAJ"), "Sistem", "Tamam");
            DT.Dispose();

            if (SONUC) await Navigation.PopModalAsync();
        }
    }
}
