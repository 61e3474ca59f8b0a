/*
 * Shows the signed-in user's details from the stored login result and the configured website, and
 * offers buttons to close the page, change the password or log out after confirmation; two buttons
 * only show a fixed message.
 */
using System;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace WelraLin {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_user : ContentPage {

        public pg_user() {
            InitializeComponent();

            this.lbl_website.Text = settings.WEBSITE;
            // The labels are filled once when the page is built, so later changes to LOGINRESULT
            // appear only on a new instance.
            this.lbl_user.Text = CalveVik.ledws.LOGINRESULT.USER;
            this.lbl_lastlogin.Text = CalveVik.ledws.LOGINRESULT.LASTLOGIN;
            this.lbl_ip.Text = CalveVik.ledws.LOGINRESULT.IPADDRESS;
        }

        async void Btn_back_Clicked(object sender, EventArgs e) {
            await Navigation.PopModalAsync();
        }

        async void Btn_cikis_Clicked(object sender, EventArgs e) {
            var answer = await CalveVik.led.CONFIRMATION("Çıkış yapılacak. Emin misiniz?");
            if (answer == true) {
                // Logging out runs only on a true answer; this page is closed without animation
                // before GOTOLOGIN is called.
                await this.Navigation.PopModalAsync(false);
                pg_login.GOTOLOGIN();
            }
        }

        void Btn_changepassword_Clicked(object sender, EventArgs e) {
            var page = new pg_user_changepassword();
            // Opens the password page as a modal on top of this one.
            this.Navigation.PushModalAsync(page);
        }

        async void Btn_uyelik_Clicked(object sender, System.EventArgs e){
            await CalveVik.led.MESSAGE("Tasarım Devam Ediyor", "Sistem", "Tamam");
        }

        async void Btn_updatelog_Clicked(object sender, System.EventArgs e) {
            await CalveVik.led.MESSAGE("Tasarım Devam Ediyor", "Sistem", "Tamam");
        }
    }
}
