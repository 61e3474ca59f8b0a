/*
 * Lets the user view and edit ten per-vehicle notification settings, each held as an enabled flag,
 * a sound code and a time-window string. The constructor starts loading the vehicle's settings
 * from the server. The loaded text is parsed into the fields, and each setting's button and label
 * are updated. A tap on a setting's button opens the detail page and copies its results back. On
 * leaving with unsaved changes, the user is asked to confirm, and the fields are serialised back
 * into one text and written to the server. After a successful write, a compact list of the enabled
 * codes is passed to the caller's refresh callback.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelraLin
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_settings_notf : ContentPage
    {

        /// <summary>
        /// Vehicle id sent with every server call, together with the logged-in user id.
        /// </summary>
        private int ARACID;
        private string ARACISIM;
        /// <summary>
        /// Callback signature the caller supplies so its row for this vehicle can be updated after
        /// a save; BILGI receives the pipe-terminated code list built in sunucuyayaz.
        /// </summary>
        public delegate void tREFRESHROW(int ARACID, string BILGI);
        public tREFRESHROW DOREFRESHROW;

        /// <summary>
        /// Each setting is a triple: a sound code (default "N0", shown as no sound), a time-window
        /// string (empty means no window) and a flag that decides whether the setting is written
        /// out at all.
        /// </summary>
        private string KONTAKACILDI_SES = "N0";
        private string KONTAKACILDI_ZAMAN = "";
        private bool KONTAKACILDI_GONDER = false;

        private string KONTAKKAPANDI_SES = "N0";
        private string KONTAKKAPANDI_ZAMAN = "";
        private bool KONTAKKAPANDI_GONDER = false;


        private string KONTAKSIZHAREKET_SES = "N0";
        private string KONTAKSIZHAREKET_ZAMAN = "";
        private bool KONTAKSIZHAREKET_GONDER = false;

        private string HIZLIMITASIMI_SES = "N0";
        private string HIZLIMITASIMI_ZAMAN = "";
        private bool HIZLIMITASIMI_GONDER = false;

        private string SARSINTI_SES = "N0";
        private string SARSINTI_ZAMAN = "";
        private bool SARSINTI_GONDER = false;

        private string ALANGIRIS_SES = "N0";
        private string ALANGIRIS_ZAMAN = "";
        private bool ALANGIRIS_GONDER = false;

        private string ALANCIKIS_SES = "N0";
        private string ALANCIKIS_ZAMAN = "";
        private bool ALANCIKIS_GONDER = false;

        private string SICAKLIKALT_SES = "N0";
        private string SICAKLIKALT_ZAMAN = "";
        private bool SICAKLIKALT_GONDER = false;

        private string SICAKLIKUST_SES = "N0";
        private string SICAKLIKUST_ZAMAN = "";
        private bool SICAKLIKUST_GONDER = false;

        private string BATARYA_SES = "N0";
        private string BATARYA_ZAMAN = "";
        private bool BATARYA_GONDER = false;


        /// <summary>
        /// allowclose decides whether the back handler pops the page; DEGISTI is set by butonayarla
        /// whenever a setting's label text changes and is cleared after a load.
        /// </summary>
        private bool allowclose = true;
        private bool DEGISTI = false;

        public pg_settings_notf(int parARACID, string parARACISIM, tREFRESHROW parREFRESHROW)
        {
            ARACID = parARACID;
            ARACISIM = parARACISIM;
            DOREFRESHROW = parREFRESHROW;

            InitializeComponent();

            lbl_aracisim.Text = ARACISIM;
            // The returned task is not awaited, so the constructor returns while the settings are
            // still loading.
            sunucudanoku();
        }


        /// <summary>
        /// Builds one "TYPE=code,sound,window;" record per enabled setting, in a fixed order;
        /// disabled settings are left out entirely, so the result is empty when none are enabled.
        /// Example: only K0 enabled with sound "C1" and no window gives "TYPE=K0,C1,;".
        /// </summary>
        private string kayittextolustur()
        {
            string SONUCTEXT = "";
            if (KONTAKACILDI_GONDER) { SONUCTEXT = SONUCTEXT + "TYPE=K0," + KONTAKACILDI_SES + "," + KONTAKACILDI_ZAMAN + ";"; }
            if (KONTAKKAPANDI_GONDER) { SONUCTEXT = SONUCTEXT + "TYPE=K1," + KONTAKKAPANDI_SES + "," + KONTAKKAPANDI_ZAMAN + ";"; }

            if (HIZLIMITASIMI_GONDER) { SONUCTEXT = SONUCTEXT + "TYPE=H0," + HIZLIMITASIMI_SES + "," + HIZLIMITASIMI_ZAMAN + ";"; }
            if (KONTAKSIZHAREKET_GONDER) { SONUCTEXT = SONUCTEXT + "TYPE=G0," + KONTAKSIZHAREKET_SES + "," + KONTAKSIZHAREKET_ZAMAN + ";"; }
            if (SARSINTI_GONDER) { SONUCTEXT = SONUCTEXT + "TYPE=G1," + SARSINTI_SES + "," + SARSINTI_ZAMAN + ";"; }
            if (ALANGIRIS_GONDER) { SONUCTEXT = SONUCTEXT + "TYPE=G2," + ALANGIRIS_SES + "," + ALANGIRIS_ZAMAN + ";"; }
            if (ALANCIKIS_GONDER) { SONUCTEXT = SONUCTEXT + "TYPE=G3," + ALANCIKIS_SES + "," + ALANCIKIS_ZAMAN + ";"; }


            if (BATARYA_GONDER) { SONUCTEXT = SONUCTEXT + "TYPE=P0," + BATARYA_SES + "," + BATARYA_ZAMAN + ";"; }

            if (SICAKLIKALT_GONDER) { SONUCTEXT = SONUCTEXT + "TYPE=S0," + SICAKLIKALT_SES + "," + SICAKLIKALT_ZAMAN + ";"; }
            if (SICAKLIKUST_GONDER) { SONUCTEXT = SONUCTEXT + "TYPE=S1," + SICAKLIKUST_SES + "," + SICAKLIKUST_ZAMAN + ";"; }

            return SONUCTEXT;
        }

        /// <summary>
        /// Parses the text built by kayittextolustur and marks every setting it finds as enabled.
        /// Settings absent from the text keep their current values. Splitting on ';' leaves an
        /// empty trailing entry, which is skipped.
        /// </summary>
        private void kayittextoku(string text)
        {
            string[] KAYITLAR = text.Split(';');

            for (int t = 0; t < KAYITLAR.Length; t++)
            {
                if (KAYITLAR[t] == "") { continue; }

                // Each non-empty record needs at least a type and a sound field. The window field
                // is optional: when it is missing, the catch leaves ZAMAN as an empty string.
                string[] DETAY = KAYITLAR[t].Split(',');
                // Strips the "TYPE=" prefix so, for example, "TYPE=G2" becomes "G2"; codes not
                // matched below are ignored.
                string TYPE = DETAY[0].Replace("TYPE=", "");
                string SES = DETAY[1];
                string ZAMAN = "";
                try
                {
                    ZAMAN = DETAY[2];
                }
                catch
                {

                }

                // Each branch updates that setting's fields and then refreshes its button and
                // label, which also sets DEGISTI when the label changes.
                if (TYPE == "K0")
                {
                    KONTAKACILDI_GONDER = true;
                    KONTAKACILDI_SES = SES;
                    KONTAKACILDI_ZAMAN = ZAMAN;
                    butonayarla(lbl_kontakacildi_detay, btn_kontakacildi, KONTAKACILDI_GONDER, KONTAKACILDI_SES, KONTAKACILDI_ZAMAN);
                }
                else if (TYPE == "K1")
                {
                    KONTAKKAPANDI_GONDER = true;
                    KONTAKKAPANDI_SES = SES;
                    KONTAKKAPANDI_ZAMAN = ZAMAN;
                    butonayarla(lbl_kontakkapandi_detay, btn_kontakkapandi, KONTAKKAPANDI_GONDER, KONTAKKAPANDI_SES, KONTAKKAPANDI_ZAMAN);
                }
                else if (TYPE == "H0")
                {
                    HIZLIMITASIMI_GONDER = true;
                    HIZLIMITASIMI_SES = SES;
                    HIZLIMITASIMI_ZAMAN = ZAMAN;
                    butonayarla(lbl_hizasimi_detay, btn_hizasimi, HIZLIMITASIMI_GONDER, HIZLIMITASIMI_SES, HIZLIMITASIMI_ZAMAN);
                }
                else if (TYPE == "G0")
                {
                    KONTAKSIZHAREKET_GONDER = true;
                    KONTAKSIZHAREKET_SES = SES;
                    KONTAKSIZHAREKET_ZAMAN = ZAMAN;
                    butonayarla(lbl_kontaksizhareket_detay, btn_kontaksizhareket, KONTAKSIZHAREKET_GONDER, KONTAKSIZHAREKET_SES, KONTAKSIZHAREKET_ZAMAN);
                }
                else if (TYPE == "G1")
                {
                    SARSINTI_GONDER = true;
                    SARSINTI_SES = SES;
                    SARSINTI_ZAMAN = ZAMAN;
                    butonayarla(lbl_sarsinti_detay, btn_sarsinti, SARSINTI_GONDER, SARSINTI_SES, SARSINTI_ZAMAN);
                }
                else if (TYPE == "G2")
                {
                    ALANGIRIS_GONDER = true;
                    ALANGIRIS_SES = SES;
                    ALANGIRIS_ZAMAN = ZAMAN;
                    butonayarla(lbl_alangiris_detay, btn_alangiris, ALANGIRIS_GONDER, ALANGIRIS_SES, ALANGIRIS_ZAMAN);
                }
                else if (TYPE == "G3")
                {
                    ALANCIKIS_GONDER = true;
                    ALANCIKIS_SES = SES;
                    ALANCIKIS_ZAMAN = ZAMAN;
                    butonayarla(lbl_alancikis_detay, btn_alancikis, ALANCIKIS_GONDER, ALANCIKIS_SES, ALANCIKIS_ZAMAN);
                }
                else if (TYPE == "P0")
                {
                    BATARYA_GONDER = true;
                    BATARYA_SES = SES;
                    BATARYA_ZAMAN = ZAMAN;
                    butonayarla(lbl_batarya_detay, btn_batarya, BATARYA_GONDER, BATARYA_SES, BATARYA_ZAMAN);
                }
                else if (TYPE == "S0")
                {
                    SICAKLIKALT_GONDER = true;
                    SICAKLIKALT_SES = SES;
                    SICAKLIKALT_ZAMAN = ZAMAN;
                    butonayarla(lbl_sicaklikalt_detay, btn_sicaklikalt, SICAKLIKALT_GONDER, SICAKLIKALT_SES, SICAKLIKALT_ZAMAN);
                }
                else if (TYPE == "S1")
                {
                    SICAKLIKUST_GONDER = true;
                    SICAKLIKUST_SES = SES;
                    SICAKLIKUST_ZAMAN = ZAMAN;
                    butonayarla(lbl_sicaklikust_detay, btn_sicaklikust, SICAKLIKUST_GONDER, SICAKLIKUST_SES, SICAKLIKUST_ZAMAN);
                }
            }
        }

        /// <summary>
        /// Loads the saved settings for this vehicle and user and applies them to the page; returns
        /// false only when the call yields no table.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> sunucudanoku()
        {
            CalveVik.leddlg.WAIT_SHOW(this, "Ayarlar Alınıyor");

            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("ARACID", ARACID);
            CalveVik.ledws.ADDPARAMETER("KULLANICIID", CalveVik.ledws.LOGINRESULT.USERID);

            System.Data.DataTable DT = await CalveVik.ledws.CALLASYNC("BILDIRIMAYAROKU");
            string KAYITTEXT = "";


            // A null table closes the wait dialog and returns without a message, leaving every
            // setting at its default.
            if (DT == null)
            {
                CalveVik.leddlg.WAIT_CLOSE();
                return false;
            }

            // No stored row is treated as an empty settings text, so all settings stay off.
            if (DT.Rows.Count == 0)
            {
                DT.Dispose();
                KAYITTEXT = "";
            }
            else
            {
                // The stored text is read from row 0, column AYAR.
                KAYITTEXT = CalveVik.led.TOSTR(DT, 0, "AYAR");
                DT.Dispose();
            }

            kayittextoku(KAYITTEXT);

            CalveVik.leddlg.WAIT_CLOSE();
            // Cleared after parsing because applying the loaded values through butonayarla changes
            // the labels and would otherwise mark the page as edited.
            DEGISTI = false;
            return true;
        }

        /// <summary>
        /// Writes the current settings and, on success, notifies the caller; returns false after
        /// showing an error when the call yields no table.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> sunucuyayaz()
        {
            CalveVik.leddlg.WAIT_SHOW(this, "Ayarlar Kaydediliyor");
            string KAYITTEXT = kayittextolustur();

            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("ARACID", ARACID);
            CalveVik.ledws.ADDPARAMETER("KULLANICIID", CalveVik.ledws.LOGINRESULT.USERID);
            CalveVik.ledws.ADDPARAMETER("AYAR", KAYITTEXT);

            System.Data.DataTable DT = await CalveVik.ledws.CALLASYNC("BILDIRIMAYARYAZ");

            // The wait dialog is closed before the result is checked, so it is gone before the
            // error message appears.
            CalveVik.leddlg.WAIT_CLOSE();
            if (DT == null)
            {
                await CalveVik.led.MESSAGEERROR("Ayarlar Kaydedilemedi!");
                return false;
            }


            if (DOREFRESHROW != null)
            {
                // The codes follow the same order as kayittextolustur, each followed by '|'; for
                // example, K0 and H0 enabled gives "K0|H0|", and nothing enabled gives an empty
                // string.
                string REFRESHDATA = "";

                if (KONTAKACILDI_GONDER) { REFRESHDATA += "K0|"; }
                if (KONTAKKAPANDI_GONDER) { REFRESHDATA += "K1|"; }
                if (HIZLIMITASIMI_GONDER) { REFRESHDATA += "H0|"; }
                if (KONTAKSIZHAREKET_GONDER) { REFRESHDATA += "G0|"; }
                if (SARSINTI_GONDER) { REFRESHDATA += "G1|"; }
                if (ALANGIRIS_GONDER) { REFRESHDATA += "G2|"; }
                if (ALANCIKIS_GONDER) { REFRESHDATA += "G3|"; }
                if (BATARYA_GONDER) { REFRESHDATA += "P0|"; }
                if (SICAKLIKALT_GONDER) { REFRESHDATA += "S0|"; }
                if (SICAKLIKUST_GONDER) { REFRESHDATA += "S1|"; }

                DOREFRESHROW(ARACID, REFRESHDATA);
            }


            DT.Dispose();
            return true;
        }

        /// <summary>
        /// Shared exit path for the on-screen back button and the hardware back button. It saves
        /// only when something changed and the user confirms. A declined prompt closes without
        /// saving, while a failed save keeps the page open.
        /// </summary>
        private async void Btn_back_Clicked(object sender, System.EventArgs e)
        {
            // Reset on every attempt so a failure from an earlier attempt does not block closing.
            allowclose = true;

            if (DEGISTI)
            {
                if (await CalveVik.led.CONFIRMATION("Bildirim ayarları kaydedilsin mi?") == true)
                {
                    bool sonuc = await sunucuyayaz();
                    allowclose = sonuc;
                }
            }

            if (allowclose == false) return;

            await Navigation.PopModalAsync(true);
        }

        /// <summary>
        /// Returning true suppresses the default back navigation, so the hardware back button goes
        /// through the same confirm-and-save logic; the async handler is started without awaiting.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Btn_back_Clicked(btn_back, null);
            return (true);
        }
        #region KONTAK
        /// <summary>
        /// Opens the detail page with the current values and this setting's code; a false result
        /// leaves the setting untouched. Otherwise the detail page's results replace all three
        /// fields.
        /// </summary>
        private async void Btn_kontakacildi_Clicked(object sender, System.EventArgs e)
        {
            bool sonuc = await pg_settings_notf_detail.EXEC(ARACISIM, "Kontak Açıldı Bildirimi", KONTAKACILDI_GONDER, KONTAKACILDI_SES, KONTAKACILDI_ZAMAN, "K0", Navigation);

            if (sonuc == false) return;

            KONTAKACILDI_GONDER = pg_settings_notf_detail.GETRESULT_GONDER();
            KONTAKACILDI_SES = pg_settings_notf_detail.GETRESULT_SES();
            KONTAKACILDI_ZAMAN = pg_settings_notf_detail.GETRESULT_ZAMAN();

            butonayarla(lbl_kontakacildi_detay, btn_kontakacildi, KONTAKACILDI_GONDER, KONTAKACILDI_SES, KONTAKACILDI_ZAMAN);
        }

        /// <summary>
        /// Shows a setting's state on its button and label. When enabled, the button reads "Açık"
        /// on dark green and the label lists the state, sound and, if present, the window, for
        /// example "Açık, Kısa Ton 1, 08:00-18:00 Dışı". When disabled, the button takes btn_back's
        /// colour and the label reads "Kapalı".
        /// </summary>
        private void butonayarla(Label par_label, Button par_button, bool gonder, string ses, string zaman)
        {
            string ORILABELTEXT = par_label.Text;

            if (gonder == true)
            {
                par_button.Text = "Açık"; par_button.BackgroundColor = Color.DarkGreen;
                string SONUCTEXT = "Açık"; 
                SONUCTEXT = SONUCTEXT + ", " + SESTOLABEL(ses);
                if (zaman != "") { SONUCTEXT = SONUCTEXT + ", " + ZAMANTOLABEL(zaman); }
                par_label.Text = SONUCTEXT;
            }
            else
            {
                par_button.Text = "Kapalı"; par_button.BackgroundColor = btn_back.BackgroundColor;
                string SONUCTEXT = "Kapalı";
                par_label.Text = SONUCTEXT;
            }

            // Marks the page as changed only when the visible text differs. Re-applying identical
            // values, for example reopening the detail page and confirming without edits, does not
            // trigger the save prompt.
            if (par_label.Text != ORILABELTEXT) { DEGISTI = true; }
        }

        /// <summary>
        /// Maps a sound code to its display text; any unrecognised code shows the same text as
        /// "N0".
        /// </summary>
        private static string SESTOLABEL(string SES)
        {
            if (SES == "N0") { return "Yok"; }
            if (SES == "C1") { return "Kısa Ton 1"; }
            if (SES == "C2") { return "Kısa Ton 2"; }
            if (SES == "C3") { return "Kısa Ton 3"; }
            if (SES == "C4") { return "Kısa Ton 4"; }
            if (SES == "A1") { return "Alarm Tonu 1"; }
            if (SES == "A2") { return "Alarm Tonu 2"; }
            if (SES == "A3") { return "Alarm Tonu 3"; }
            if (SES == "A4") { return "Alarm Tonu 4"; }
            if (SES == "A5") { return "Alarm Tonu 5"; }
            return "Yok";
        }

        /// <summary>
        /// The window string must be at least nine characters: a leading marker followed by two
        /// HHmm times. Example: "N08001800" gives "08:00-18:00", and because it starts with "N", "
        /// Dışı" is appended to give "08:00-18:00 Dışı".
        /// </summary>
        private static string ZAMANTOLABEL(string zaman)
        {
            string LBL = "";
            LBL = zaman.Substring(1, 2) + ":" + zaman.Substring(3, 2) + "-" + zaman.Substring(5, 2) + ":" + zaman.Substring(7, 2);
            if (zaman.StartsWith("N") == true) { LBL = LBL + " Dışı"; }
            return LBL;
        }

        /// <summary>
        /// Same pattern as the ignition-on handler, with code K1 and the kontakkapandi controls.
        /// </summary>
        private async void Btn_kontakkapandi_Clicked(object sender, System.EventArgs e)
        {
            bool sonuc = await pg_settings_notf_detail.EXEC(ARACISIM, "Kontak Kapandı Bildirimi", KONTAKKAPANDI_GONDER, KONTAKKAPANDI_SES, KONTAKKAPANDI_ZAMAN, "K1", Navigation);

            if (sonuc == false) return;

            KONTAKKAPANDI_GONDER = pg_settings_notf_detail.GETRESULT_GONDER();
            KONTAKKAPANDI_SES = pg_settings_notf_detail.GETRESULT_SES();
            KONTAKKAPANDI_ZAMAN = pg_settings_notf_detail.GETRESULT_ZAMAN();

            butonayarla(lbl_kontakkapandi_detay, btn_kontakkapandi, KONTAKKAPANDI_GONDER, KONTAKKAPANDI_SES, KONTAKKAPANDI_ZAMAN);
        }

        /// <summary>
        /// Code H0; the speed-limit setting is stored in the HIZLIMITASIMI fields but shown on the
        /// hizasimi controls.
        /// </summary>
        private async void Btn_hizasimi_Clicked(object sender, System.EventArgs e)
        {
            bool sonuc = await pg_settings_notf_detail.EXEC(ARACISIM, "Hız Sınırı Aşımı Bildirimi", HIZLIMITASIMI_GONDER, HIZLIMITASIMI_SES, HIZLIMITASIMI_ZAMAN, "H0", Navigation);

            if (sonuc == false) return;

            HIZLIMITASIMI_GONDER = pg_settings_notf_detail.GETRESULT_GONDER();
            HIZLIMITASIMI_SES = pg_settings_notf_detail.GETRESULT_SES();
            HIZLIMITASIMI_ZAMAN = pg_settings_notf_detail.GETRESULT_ZAMAN();

            butonayarla(lbl_hizasimi_detay, btn_hizasimi, HIZLIMITASIMI_GONDER, HIZLIMITASIMI_SES, HIZLIMITASIMI_ZAMAN);
        }

        /// <summary>
        /// Code G0 for the kontaksizhareket setting.
        /// </summary>
        private async void Btn_kontaksizhareket_Clicked(object sender, System.EventArgs e)
        {
            bool sonuc = await pg_settings_notf_detail.EXEC(ARACISIM, "Kontaksız Hareket Bildirimi", KONTAKSIZHAREKET_GONDER, KONTAKSIZHAREKET_SES, KONTAKSIZHAREKET_ZAMAN, "G0", Navigation);

            if (sonuc == false) return;

            KONTAKSIZHAREKET_GONDER = pg_settings_notf_detail.GETRESULT_GONDER();
            KONTAKSIZHAREKET_SES = pg_settings_notf_detail.GETRESULT_SES();
            KONTAKSIZHAREKET_ZAMAN = pg_settings_notf_detail.GETRESULT_ZAMAN();

            butonayarla(lbl_kontaksizhareket_detay, btn_kontaksizhareket, KONTAKSIZHAREKET_GONDER, KONTAKSIZHAREKET_SES, KONTAKSIZHAREKET_ZAMAN);
        }

        /// <summary>
        /// Code G1 for the sarsinti setting.
        /// </summary>
        private async void Btn_sarsinti_Clicked(object sender, System.EventArgs e)
        {
            bool sonuc = await pg_settings_notf_detail.EXEC(ARACISIM, "Sarsıntı Bildirimi", SARSINTI_GONDER, SARSINTI_SES, SARSINTI_ZAMAN, "G1", Navigation);

            if (sonuc == false) return;

            SARSINTI_GONDER = pg_settings_notf_detail.GETRESULT_GONDER();
            SARSINTI_SES = pg_settings_notf_detail.GETRESULT_SES();
            SARSINTI_ZAMAN = pg_settings_notf_detail.GETRESULT_ZAMAN();

            butonayarla(lbl_sarsinti_detay, btn_sarsinti, SARSINTI_GONDER, SARSINTI_SES, SARSINTI_ZAMAN);
        }

        /// <summary>
        /// Code P0; on the page it is handled in this region, but in both serialised forms it comes
        /// after G3 and before S0.
        /// </summary>
        private async void Btn_batarya_Clicked(object sender, System.EventArgs e)
        {
            bool sonuc = await pg_settings_notf_detail.EXEC(ARACISIM, "Batarya Bildirimi", BATARYA_GONDER, BATARYA_SES, BATARYA_ZAMAN, "P0", Navigation);

            if (sonuc == false) return;

            BATARYA_GONDER = pg_settings_notf_detail.GETRESULT_GONDER();
            BATARYA_SES = pg_settings_notf_detail.GETRESULT_SES();
            BATARYA_ZAMAN = pg_settings_notf_detail.GETRESULT_ZAMAN();

            butonayarla(lbl_batarya_detay, btn_batarya, BATARYA_GONDER, BATARYA_SES, BATARYA_ZAMAN);
        }

        /// <summary>
        /// Code S0 for the lower temperature setting.
        /// </summary>
        private async void Btn_sicaklikalt_Clicked(object sender, System.EventArgs e)
        {
            bool sonuc = await pg_settings_notf_detail.EXEC(ARACISIM, "En düşük Sıcaklık Altı Bildirimi", SICAKLIKALT_GONDER, SICAKLIKALT_SES, SICAKLIKALT_ZAMAN, "S0", Navigation);

            if (sonuc == false) return;

            SICAKLIKALT_GONDER = pg_settings_notf_detail.GETRESULT_GONDER();
            SICAKLIKALT_SES = pg_settings_notf_detail.GETRESULT_SES();
            SICAKLIKALT_ZAMAN = pg_settings_notf_detail.GETRESULT_ZAMAN();

            butonayarla(lbl_sicaklikalt_detay, btn_sicaklikalt, SICAKLIKALT_GONDER, SICAKLIKALT_SES, SICAKLIKALT_ZAMAN);
        }

        /// <summary>
        /// Code S1 for the upper temperature setting.
        /// </summary>
        private async void Btn_sicaklikust_Clicked(object sender, System.EventArgs e)
        {
            bool sonuc = await pg_settings_notf_detail.EXEC(ARACISIM, "En Yüksek Sıcaklık Üstü Bildirimi", SICAKLIKUST_GONDER, SICAKLIKUST_SES, SICAKLIKUST_ZAMAN, "S1", Navigation);

            if (sonuc == false) return;

            SICAKLIKUST_GONDER = pg_settings_notf_detail.GETRESULT_GONDER();
            SICAKLIKUST_SES = pg_settings_notf_detail.GETRESULT_SES();
            SICAKLIKUST_ZAMAN = pg_settings_notf_detail.GETRESULT_ZAMAN();

            butonayarla(lbl_sicaklikust_detay, btn_sicaklikust, SICAKLIKUST_GONDER, SICAKLIKUST_SES, SICAKLIKUST_ZAMAN);
        }

        /// <summary>
        /// Code G2 for the area-entry setting.
        /// </summary>
        private async void Btn_alangiris_Clicked(object sender, System.EventArgs e)
        {
            bool sonuc = await pg_settings_notf_detail.EXEC(ARACISIM, "Güvenli Alana Giriş Bildirimi", ALANGIRIS_GONDER, ALANGIRIS_SES, ALANGIRIS_ZAMAN, "G2", Navigation);

            if (sonuc == false) return;

            ALANGIRIS_GONDER = pg_settings_notf_detail.GETRESULT_GONDER();
            ALANGIRIS_SES = pg_settings_notf_detail.GETRESULT_SES();
            ALANGIRIS_ZAMAN = pg_settings_notf_detail.GETRESULT_ZAMAN();

            butonayarla(lbl_alangiris_detay, btn_alangiris, ALANGIRIS_GONDER, ALANGIRIS_SES, ALANGIRIS_ZAMAN);
        }

        /// <summary>
        /// Code G3 for the area-exit setting; like every handler, it changes only local fields, and
        /// nothing reaches the server until the back handler saves.
        /// </summary>
        private async void Btn_alancikis_Clicked(object sender, System.EventArgs e)
        {
            bool sonuc = await pg_settings_notf_detail.EXEC(ARACISIM, "Güvenli Alandan Çıkış Bildirimi", ALANCIKIS_GONDER, ALANCIKIS_SES, ALANCIKIS_ZAMAN, "G3", Navigation);

            if (sonuc == false) return;

            ALANCIKIS_GONDER = pg_settings_notf_detail.GETRESULT_GONDER();
            ALANCIKIS_SES = pg_settings_notf_detail.GETRESULT_SES();
            ALANCIKIS_ZAMAN = pg_settings_notf_detail.GETRESULT_ZAMAN();

            butonayarla(lbl_alancikis_detay, btn_alancikis, ALANCIKIS_GONDER, ALANCIKIS_SES, ALANCIKIS_ZAMAN);

        }
        #endregion
    }
}
