/*
 * Shows a per-vehicle distance report for a date range. load sends TARIH1 and TARIH2 to the
 * "ARACMESAFERAPOR" call and turns the returned table into ROWLIST. filtreuygula then filters
 * ROWLIST by the search text, sorts it by the column in SIRALAMA and binds it to the list. The
 * date button reloads the report, search edits are debounced by one second, and the sort button
 * reapplies the filter. Tapping a row opens the detail page with that row's ID and ISIM and the
 * same two dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Data;

namespace WelraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_rapor_tarihmesafe : ContentPage
    {
        /// <summary>
        /// The range is kept here so both the report call and the detail page use the dates
        /// currently shown on btn_tarih.
        /// </summary>
        DateTime TARIH1;
        DateTime TARIH2;

        DataTable DT;
        List<DataRow> ROWLIST;

        /// <summary>
        /// Increments on each search edit, so a pending timer can tell whether newer typing has
        /// superseded it.
        /// </summary>
        int TIMERINDEX;

        /// <summary>
        /// Holds the column name used as the sort key and matches the keys offered in
        /// Btn_siralama_Clicked.
        /// </summary>
        string SIRALAMA="MESAFE";

        public pg_rapor_tarihmesafe(DateTime parTARIH1,DateTime parTARIH2)
        {
            TARIH1 = parTARIH1;
            TARIH2 = parTARIH2;
            InitializeComponent();

            load();
        }

        async void load()
        {
            btn_tarih.Text = TARIH1.ToString("dd.MM.yyyy") + " - " + TARIH2.ToString("dd.MM.yyyy");

            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("TARIH1", TARIH1);
            CalveVik.ledws.ADDPARAMETER("TARIH2", TARIH2);
            DataTable TMP = await CalveVik.ledws.CALLASYNC("ARACMESAFERAPOR");
            // When the call returns null, DT and ROWLIST are left as they were, so the list keeps
            // showing the earlier rows.
            if (TMP == null)
                return;

            DT = TMP;
            ROWLIST = CalveVik.led.TOLISTVIEWSOURCE(DT);

            filtreuygula();
        }

        async private void Btn_tarih_Clicked(object sender, EventArgs e)
        {
            bool RESULT = await CalveVik.pg_dlg_dateinterval.EXEC("Başlangıç Tarihi", "Bitiş Tarihi", TARIH1, TARIH2, Navigation);
            // If the dialog is cancelled, the dates stay unchanged and nothing is reloaded.
            if (RESULT == false)
                return;

            TARIH1 = CalveVik.pg_dlg_dateinterval.GETRESULT1();
            TARIH2 = CalveVik.pg_dlg_dateinterval.GETRESULT2();

            load();
        }

        private void Edt_search_TextChanged(object sender, TextChangedEventArgs e)
        {
            filtreuygula_timer();
        }

        private void Btn_back_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync(true);
        }

        private void LstView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Items are DataRows because ItemsSource is always built from ROWLIST.
            int ARACID = CalveVik.led.TOINT((e.Item as DataRow)["ID"], 0);
            string ISIM = CalveVik.led.TOSTR((e.Item as DataRow)["ISIM"], "");
            pg_rapor_tarihmesafe_detay FRM = new pg_rapor_tarihmesafe_detay(ARACID, ISIM, TARIH1, TARIH2);
            Navigation.PushModalAsync(FRM);
        }

        async void filtreuygula_timer()
        {
            // Example: three keystrokes within a second raise TIMERINDEX from n to n+3. Only the
            // timer that captured n+3 still matches when it fires, so the filter runs once, one
            // second after the last keystroke.
            TIMERINDEX++;
            int timerindex = TIMERINDEX;

            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (timerindex != TIMERINDEX)
                    return false;

                filtreuygula();

                // Returning false makes each timer fire only once.
                return false;
            });
        }

        async private void Btn_siralama_Clicked(object sender, EventArgs e)
        {
            CalveVik.led.SINGLESELECT_CLEAR();
            CalveVik.led.SINGLESELECT_ADDITEM("KOD", "Plaka (Artan Sıralı)");
            CalveVik.led.SINGLESELECT_ADDITEM("ISIM", "İsim (Artan Sıralı)");
            CalveVik.led.SINGLESELECT_ADDITEM("MESAFE", "Mesafe (Azalan Sıralı)");

            bool RESULT = await CalveVik.led.SINGLESELECT_EXEC("Sıralama", true);
            if (RESULT == false)
                return;

            SIRALAMA = CalveVik.led.SINGLESELECT_GETRESULT();
            filtreuygula();
        }

        async Task<bool> filtreuygula()
        {
            string searchtext = CalveVik.led.TOSTR(edt_search.Text, "");
            // The search text is normalised with TOSEARCHSTR, as KOD and ISIM are below, so both
            // sides are compared in the same form.
            searchtext = CalveVik.led.TOSEARCHSTR(searchtext);

            lstView.BeginRefresh();
            if (String.IsNullOrWhiteSpace(searchtext))
            {
                // For an SIRALAMA value that matches none of these checks, ItemsSource is left
                // unchanged.
                if (SIRALAMA == "KOD")
                    lstView.ItemsSource = ROWLIST.OrderBy(o => CalveVik.led.TOSTR(o[SIRALAMA]));

                if (SIRALAMA == "ISIM")
                    lstView.ItemsSource = ROWLIST.OrderBy(o => CalveVik.led.TOSTR(o[SIRALAMA]));

                if (SIRALAMA == "MESAFE")
                    lstView.ItemsSource = ROWLIST.OrderByDescending(o => CalveVik.led.TODOUBLE(o[SIRALAMA]));

                lbl_rowcount.Text = ROWLIST.Count.ToString() + " Satır";
            }
            else
            {
                // KOD and ISIM sort ascending as strings. MESAFE sorts descending as a number, so
                // the longest distances come first.
                if (SIRALAMA == "KOD" || SIRALAMA == "ISIM")
                    lstView.ItemsSource = ROWLIST.Where(i => (searchtext == "" || (searchtext != "" && (CalveVik.led.TOSEARCHSTR(i["KOD"].ToString()).Contains(searchtext) || CalveVik.led.TOSEARCHSTR(i["ISIM"].ToString()).Contains(searchtext))))).OrderBy(o => CalveVik.led.TOSTR(o[SIRALAMA]));

                if (SIRALAMA == "MESAFE")
                    lstView.ItemsSource = ROWLIST.Where(i => (searchtext == "" || (searchtext != "" && (CalveVik.led.TOSEARCHSTR(i["KOD"].ToString()).Contains(searchtext) || CalveVik.led.TOSEARCHSTR(i["ISIM"].ToString()).Contains(searchtext))))).OrderByDescending(o => CalveVik.led.TODOUBLE(o[SIRALAMA]));

                // The matches are counted separately for the label, giving for example "40 Satır /
                // 7 Görünen".
                int COUNT = ROWLIST.Count(i => (searchtext == "" || (searchtext != "" && (CalveVik.led.TOSEARCHSTR(i["KOD"].ToString()).Contains(searchtext) || CalveVik.led.TOSEARCHSTR(i["ISIM"].ToString()).Contains(searchtext)))));
                lbl_rowcount.Text = ROWLIST.Count.ToString() + " Satır / " + COUNT.ToString() + " Görünen";
            }
            lstView.EndRefresh();

            return true;
        }
    }
}
