/*
 * Loads the vehicle list for notification settings from the web service, turns each row's coded
 * BILGI text into readable lines, and shows the rows in a searchable list. Typing in the search
 * box restarts a one-second delay, after which filtreuygula filters rows by KOD or ISIM and sorts
 * them by SIRALAMA. Tapping a row opens the per-vehicle settings page modally and hands it
 * satiriyenile, which rewrites that row's BILGI and re-filters the list when the page calls back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_settings_notf_list : ContentPage
    {
        /// <summary>
        /// DT keeps the loaded table for finding a row's position by ID, while ROWLIST is the list
        /// built from it that feeds the list view.
        /// </summary>
        DataTable DT;
        List<DataRow> ROWLIST;
        /// <summary>
        /// Sort column; filtreuygula only sets an ordering when it is KOD or ISIM.
        /// </summary>
        string SIRALAMA = "ISIM";

        /// <summary>
        /// Counts search edits so that a pending timer can tell whether a newer edit has replaced
        /// it.
        /// </summary>
        int TIMERINDEX = 0;

        public pg_settings_notf_list()
        {
            InitializeComponent();

            load();
        }

        private async void load()
        {
            CalveVik.leddlg.WAIT_SHOW(this, "Araç Listesi Alınıyor");

            CalveVik.ledws.CLEARPARAMETER();
            DataTable DTTEMP = await CalveVik.ledws.CALLASYNC("BILDIRIMARACLISTE");

            // The wait dialog is closed before the null check, so a failed call does not leave it
            // on screen.
            CalveVik.leddlg.WAIT_CLOSE();
            if (DTTEMP == null)
                return;

            // Rows with an empty BILGI keep it unchanged; the others have their codes replaced in
            // place before ROWLIST is built.
            for (int i = 0; i < DTTEMP.Rows.Count; i++)
            {
                string bilgistr = CalveVik.led.TOSTR(DTTEMP, i, "BILGI");
                if (bilgistr == "")
                    continue;

                DTTEMP.Rows[i]["BILGI"] = bilgidonusum(bilgistr);
            }

            DT = DTTEMP;
            ROWLIST = CalveVik.led.TOLISTVIEWSOURCE(DT);

            filtreuygula();
        }

        void satiriyenile(int id, string metin)
        {
            //findrow
            int rowindex = -1;
            // The index is found in DT but applied to ROWLIST, so both must hold the rows in the
            // same order; an unknown id leaves everything unchanged.
            for (int i = 0; i < DT.Rows.Count; i++)
            {
                if (CalveVik.led.TOINT(DT, i, "ID") == id)
                {
                    rowindex = i;
                    break;
                }
            }

            if (rowindex == -1)
                return;

            lstView.ItemsSource = null;
            ROWLIST[rowindex]["BILGI"] = bilgidonusum(metin);
            filtreuygula();
        }

        /// <summary>
        /// Labels are added in this fixed order whatever order the codes arrive in, and are joined
        /// by newlines, e.g. "H0|K1|" gives "Kontak Kapandı\nHız Sınırı Aşımı"; unknown codes are
        /// ignored, and input with no known code returns an empty string.
        /// </summary>
        string bilgidonusum(string str)
        {
            string ret = "";

            //Kontak Açıldı
            if (str.IndexOf("K0|") >= 0)
                ret += "Kontak Açıldı";

            //Kontak Kapandı
            if (str.IndexOf("K1|") >= 0)
            {
                if (ret != "")
                    ret += "\n";

                ret += "Kontak Kapandı";
            }

            //Hız Sınırı Aşımı
            if (str.IndexOf("H0|") >= 0)
            {
                if (ret != "")
                    ret += "\n";

                ret += "Hız Sınırı Aşımı";
            }

            //Kontaksız Hareket
            if (str.IndexOf("G0|") >= 0)
            {
                if (ret != "")
                    ret += "\n";

                ret += "Kontaksız Hareket";
            }

            //Sarsıntı
            if (str.IndexOf("G1|") >= 0)
            {
                if (ret != "")
                    ret += "\n";

                ret += "Sarsıntı";
            }

            //Güvenli Alana Giriş
            if (str.IndexOf("G2|") >= 0)
            {
                if (ret != "")
                    ret += "\n";

                ret += "Güvenli Alana Giriş";
            }

            //Güvenli Alandan Çıkış
            if (str.IndexOf("G3|") >= 0)
            {
                if (ret != "")
                    ret += "\n";

                ret += "Güvenli Alandan Çıkış";
            }

            //Batarya
            if (str.IndexOf("P0|") >= 0)
            {
                if (ret != "")
                    ret += "\n";

                ret += "Batarya";
            }

            //En Düşük Sıcaklık Altı
            if (str.IndexOf("S0|") >= 0)
            {
                if (ret != "")
                    ret += "\n";

                ret += "En Düşük Sıcaklık Altı";
            }

            //En Yüksek Sıcaklık Üstü
            if (str.IndexOf("S1|") >= 0)
            {
                if (ret != "")
                    ret += "\n";

                ret += "En Yüksek Sıcaklık Üstü";
            }

            return ret;
        }

        private void Btn_back_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        private void Edt_search_TextChanged(object sender, TextChangedEventArgs e)
        {
            filtreuygula_timer();
        }

        async void filtreuygula_timer()
        {
            TIMERINDEX++;
            int timerindex = TIMERINDEX;

            // Returning false makes each timer fire only once. When "a" and then "ab" are typed
            // within a second, TIMERINDEX becomes 1 and then 2, so the first callback sees 1 ≠ 2
            // and does nothing, and only the second one filters.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (timerindex != TIMERINDEX)
                    return false;

                filtreuygula();

                return false;
            });
        }

        private async Task<bool> filtreuygula()
        {
            // ROWLIST is null until load finishes, so searches made before then do nothing.
            if (ROWLIST == null)
                return false;

            // The search text and the KOD and ISIM values all pass through TOSEARCHSTR, so they
            // are compared in the same normalized form.
            string searchtext = CalveVik.led.TOSTR(edt_search.Text, "");
            searchtext = CalveVik.led.TOSEARCHSTR(searchtext);

            lstView.BeginRefresh();
            if (string.IsNullOrWhiteSpace(searchtext))
            {
                if (SIRALAMA == "KOD")
                    lstView.ItemsSource = ROWLIST.OrderBy(o => CalveVik.led.TOSTR(o[SIRALAMA]));

                if (SIRALAMA == "ISIM")
                    lstView.ItemsSource = ROWLIST.OrderBy(o => CalveVik.led.TOSTR(o[SIRALAMA]));

                lbl_rowcount.Text = ROWLIST.Count.ToString() + " Satır";
            }
            else
            {
                if (SIRALAMA == "KOD" || SIRALAMA == "ISIM")
                {
                    lstView.ItemsSource = ROWLIST
                                            .Where(i => (searchtext == "") || (searchtext != "" && ((CalveVik.led.TOSEARCHSTR(i["KOD"].ToString()).Contains(searchtext)) || (CalveVik.led.TOSEARCHSTR(i["ISIM"].ToString()).Contains(searchtext)))))
                                            .OrderBy(o => CalveVik.led.TOSTR(o[SIRALAMA]));
                }

                // The count repeats the same filter so that the label shows the total rows and the
                // visible rows, e.g. "40 Satır / 3 Görünen".
                int subcount = ROWLIST
                                            .Where(i => (searchtext == "") || (searchtext != "" && ((CalveVik.led.TOSEARCHSTR(i["KOD"].ToString()).Contains(searchtext)) || (CalveVik.led.TOSEARCHSTR(i["ISIM"].ToString()).Contains(searchtext)))))
                                            .Count();
                lbl_rowcount.Text = ROWLIST.Count.ToString() + " Satır / " + subcount.ToString() + " Görünen";
            }
            lstView.EndRefresh();

            return true;
        }

        private async void LstView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            int selectedvehid = CalveVik.led.TOINT((e.Item as DataRow)["ID"], 0);
            string selectedvehname = CalveVik.led.TOSTR((e.Item as DataRow)["ISIM"], "");

            // satiriyenile is passed as the callback, so the settings page can send back the
            // vehicle ID with its new info text and have this list's row updated.
            var nPage = new pg_settings_notf(selectedvehid, selectedvehname, new pg_settings_notf.tREFRESHROW(satiriyenile));

            await Navigation.PushModalAsync(nPage);
        }
    }
}
