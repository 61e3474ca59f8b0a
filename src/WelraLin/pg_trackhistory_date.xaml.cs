/*
 * A modal page for choosing a date for one vehicle's track history, either from a list of dates
 * returned by a web service or from a date picker. The constructor stores the vehicle id, the
 * initial date and a callback, then starts an async load that fills the list. Each selection path
 * closes the modal first and then passes the chosen date to the callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_trackhistory_date : ContentPage
    {
        // DEGISKENLER
        public delegate void tSELECTDATE(DateTime Date);
        private tSELECTDATE DOSELECTDATE;
        private DateTime DATE;
        private int ARACID;
        private bool LOADCOMPLETED;
        private DataTable DT;
        private List<DataRow> ROWLIST;

        // PROGRAM MODULLERI
        public pg_trackhistory_date(int parARACID, DateTime parDATE, tSELECTDATE parSELECTDATE)
        {
            DOSELECTDATE = parSELECTDATE;
            DATE = parDATE;
            ARACID = parARACID;
            InitializeComponent();

            edt_date.Date = parDATE;
            // The flag goes true only after the picker's initial date is set, so any DateSelected
            // raised by that assignment returns early instead of closing the page.
            LOADCOMPLETED = true;
            load();
        }
        // FORM OLAYLARI
        protected override bool OnBackButtonPressed()
        {
            // Routes the hardware back key through the same pop as the back button; returning true
            // stops the default navigation from also running.
            Btn_back_Clicked(btn_back, null);
            return true;
        }

        // PROGRAM OZEL OLAYLARI
        private async void load()  
        {
            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("ARACID", ARACID);
            CalveVik.leddlg.WAIT_SHOW(this, "Lütfen Bekleyin");
            DT =            await CalveVik.ledws.CALLASYNC("KONUMGECMIS_GUNLISTE");
            CalveVik.leddlg.WAIT_CLOSE();
            // A null result leaves the list empty and the page open.
            if (DT == null)
                return;

            DT.Columns.Add("HAFTAGUN", typeof(string));
            for (int i=0; i< DT.Rows.Count; i++)
            {
                DateTime dt = Convert.ToDateTime(DT.Rows[i]["TARIH"]);
                // "ddd" gives the culture's abbreviated weekday, e.g. a Monday in an English
                // culture becomes "Mon".
                DT.Rows[i]["HAFTAGUN"] = dt.ToString("ddd");
            }
            ROWLIST =  CalveVik.led.TOLISTVIEWSOURCE(DT);
            lstView.ItemsSource = ROWLIST;
        }

        private async void Btn_back_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync(true);
        }
        private async void LstView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            await Navigation.PopModalAsync(true);

            DataRow DR = e.Item as DataRow;
            DOSELECTDATE(Convert.ToDateTime(DR["TARIH"])) ;
        }
        private async void Btn_ok_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync(true);

            DOSELECTDATE(edt_date.Date);
        }
        private async void Edt_date_DateSelected(object sender, DateChangedEventArgs e)
        {
            if (! LOADCOMPLETED)
                return;
            await Navigation.PopModalAsync(true);

            DOSELECTDATE(edt_date.Date);

        }
        private void Btn_date_Clicked(object sender, EventArgs e)
        {
        }
    }
}
