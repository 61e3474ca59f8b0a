/*
 * Map settings page: the constructor reads the saved map type, traffic and icon-size values
 * through data.CONST_GETVALUE and sets the picker and switches to match. Setting those controls
 * raises their change events, so the loading flag makes each handler return early until the
 * constructor ends. After that, each user change is saved with data.CONST_SETVALUE. Traffic and
 * map-type changes are also applied at once on the pg_main passed in, while icon size is only
 * saved.
 */
using System;


using Xamarin.Essentials;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;

namespace WelraLin {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_settings_map : ContentPage {

        private pg_main PG_MAIN;
        /// <summary>
        /// Stays true until the constructor finishes, so restoring saved values is not written back
        /// or sent to pg_main.
        /// </summary>
        private bool loading = true;
        public pg_settings_map(pg_main parPG_MAIN) {
            this.PG_MAIN = parPG_MAIN;

            InitializeComponent();


            //  STANDART HARITA TIPI
            cmb_haritatip.Items.Add("Sokak Görünümü");
            // Item order must match the indices 0–3 used both here and in
            // Cmb_haritatip_SelectedIndexChanged.
            cmb_haritatip.Items.Add("Uydu Görünümü");
            cmb_haritatip.Items.Add("Arazi Görünümü");
            cmb_haritatip.Items.Add("Hibrit Görünüm");
            // A stored value other than these four leaves no item selected (SelectedIndex stays
            // -1).
            string maptype = data.CONST_GETVALUE("SETTINGS_MAPTYPE", "STREET");
            if (maptype == "STREET") {
                cmb_haritatip.SelectedIndex = 0;
            }

            if (maptype == "SATELLITE") {
                cmb_haritatip.SelectedIndex = 1;
            }

            if (maptype == "TERRAIN") {
                cmb_haritatip.SelectedIndex = 2;
            }

            if (maptype == "HYBRID") {
                cmb_haritatip.SelectedIndex = 3;
            }


            //  TRAFIK GOSTERIMI
            bool showtraffic = data.CONST_GETVALUEBOOL("SETTINGS_SHOWTRAFFIC", true);
            chk_trafik.IsToggled = showtraffic;

            // Only "48" turns the switch on; the empty default or "32" leave it off.
            string imagesizes = data.CONST_GETVALUE("SETTINGS_IMAGESIZES", "");
            if (imagesizes == "48") {
                chk_buyuksimgeler.IsToggled = true;
            }
            // Cleared only after every control is set, so handlers start reacting to user changes
            // from here on.
            this.loading = false;
        }



        // * 1. HARITA

        async private void Btn_back_Clicked(object sender, EventArgs e) {
            await this.Navigation.PopModalAsync();
        }

        private void Chk_trafik_Toggled(object sender, ToggledEventArgs e) {
            if (this.loading) {
                return;
            }

            data.CONST_SETVALUE("SETTINGS_SHOWTRAFFIC", chk_trafik.IsToggled);
            PG_MAIN.SHOWTRAFFIC(chk_trafik.IsToggled);
        }

        // HARITA TIPI
        private void Cmb_haritatip_SelectedIndexChanged(object sender, EventArgs e) {
            if (this.loading) {
                return;
            }

            // If SelectedIndex is -1, no branch matches and nothing is saved or applied.
            if (cmb_haritatip.SelectedIndex == 0) {
                data.CONST_SETVALUE("SETTINGS_MAPTYPE", "STREET");
                PG_MAIN.CHANGEMAPTYPE(MapType.Street);
            }

            if (cmb_haritatip.SelectedIndex == 1) {
                data.CONST_SETVALUE("SETTINGS_MAPTYPE", "SATELLITE");
                PG_MAIN.CHANGEMAPTYPE(MapType.Satellite);
            }

            if (cmb_haritatip.SelectedIndex == 2) {
                data.CONST_SETVALUE("SETTINGS_MAPTYPE", "TERRAIN");
                PG_MAIN.CHANGEMAPTYPE(MapType.Terrain);
            }

            if (cmb_haritatip.SelectedIndex == 3) {
                data.CONST_SETVALUE("SETTINGS_MAPTYPE", "HYBRID");
                PG_MAIN.CHANGEMAPTYPE(MapType.Hybrid);
            }
        }

        /// <summary>
        /// Per page instance, so a newly opened settings page shows the message again.
        /// </summary>
        private bool restartbilgisiverildi = false;
        private async void chk_buyuksimgeler_Toggled(object sender, ToggledEventArgs e) {
            if (this.loading) {
                return;
            }

            if (chk_buyuksimgeler.IsToggled) {
                // "48" and "32" mirror the check in the constructor, where only "48" counts as
                // large.
                data.CONST_SETVALUE("SETTINGS_IMAGESIZES", "48");
            } else {
                data.CONST_SETVALUE("SETTINGS_IMAGESIZES", "32");
            }


            if (!restartbilgisiverildi) {
                await CalveVik.led.MESSAGE("Araç simgeleri büyüklükleri uygulamayı yeniden başlatınca geçerli olacak", "Sistem", "Tamam");
                // Set after the message is awaited, so later toggles on this page skip it.
                restartbilgisiverildi = true;
            }
        }

    }
}
