/*
 * Shows the detail rows of a per-vehicle distance report for a date range, and opens a track
 * history for a tapped row's date. The constructor stores the vehicle id and both dates, adds the
 * vehicle name to the title, then starts load without awaiting it. load fills the shared request
 * parameters, awaits the call and binds the returned rows. A tap looks up the vehicle's row index
 * in the main page's table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_rapor_tarihmesafe_detay : ContentPage
    {
        private DateTime TARIH1, TARIH2;
        private int ARACID;
        private DataTable DT;
        private List<DataRow> ROWLIST;

        public pg_rapor_tarihmesafe_detay(int parARACID, string ARACISIM, DateTime parTARIH1, DateTime parTARIH2)
        {
            ARACID = parARACID;
            TARIH1 = parTARIH1;
            TARIH2 = parTARIH2;

            InitializeComponent();
            lbl_title.Text = lbl_title.Text + "\n" + ARACISIM;

            load();
        }
        public async void load()
        {
            // The parameter set is shared, so it is cleared before this call's three values are
            // added.
            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("ARACID", ARACID);
            CalveVik.ledws.ADDPARAMETER("TARIH1", TARIH1);
            CalveVik.ledws.ADDPARAMETER("TARIH2", TARIH2);

            var result = await CalveVik.ledws.CALLASYNC("ARACMESAFERAPOR_DETAY");

            // If the call returns null, the list and count label keep their current contents.
            if (result == null) return;
            DT = result;
            ROWLIST = CalveVik.led.TOLISTVIEWSOURCE(DT);
            this.lstView.ItemsSource = ROWLIST;
            this.lbl_rowcount.Text = ROWLIST.Count.ToString() + " Satır";
        }

        private void Btn_back_Clicked(object sender, EventArgs e)
        {
            this.Navigation.PopModalAsync(true);
        }

        private void LstView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            DateTime PARTARIH = Convert.ToDateTime(((DataRow)e.Item)["TARIH"]);

            // Stays -1 unless a main-table row's ID equals ARACID, and the first match wins.
            int SATIR = -1;
            for (int a = 0; a < pg_main.ME.DT.Rows.Count; a++)
            {
                if (CalveVik.led.TOINT(pg_main.ME.DT, a, "ID") == ARACID)
                {
                    SATIR = a;
                    break;
                }
            }
            if (SATIR == -1) return;
            // The history page is given the row index within pg_main.ME.DT, not the vehicle id.
            pg_trackhistory page = new pg_trackhistory(SATIR, PARTARIH);
            this.Navigation.PushModalAsync(page);
        }
    }
}
