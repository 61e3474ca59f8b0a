/*
 * Loads rows from the "IZLEMELINKLISTE" service call, adds a multi-line description column built
 * from each row's times, user and vehicle fields, and binds the rows to the list view. Tapping a
 * row offers one action. After confirmation, it sends that row's ID to "IZLEMELINKIPTAL" and
 * reloads the list. The back button closes the modal page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_sentlinks : ContentPage
    {
        DataTable DT;
        List<DataRow> ROWLIST;
        public pg_sentlinks()
        {
            InitializeComponent();
            // Started without await, so the list fills in after the constructor returns.
            load();
        }
        private async Task<bool> load()
        {
            // Parameters are cleared first so none left over from an earlier call are sent.
            CalveVik.ledws.CLEARPARAMETER();
            DT = await CalveVik.ledws.CALLASYNC("IZLEMELINKLISTE");
            // A null result leaves the list view bound to whatever it showed before.
            if(DT == null) { return false; }

            // DT is a new table on each load, so this column is added once per table.
            DT.Columns.Add("ACIKLAMA", typeof(string));
            for (int i = 0; i < DT.Rows.Count; i++)
            {
                String l_aciklama = "Oluşturma Zamanı : " + CalveVik.led.TODATETIME(DT, i, "GONDERIMZAMAN").ToString("dd.MM.yyyy HH:mm:ss") + "\n";
                l_aciklama = l_aciklama + "Son Geçerlilik Zamanı : " + CalveVik.led.TODATETIME(DT, i, "SONGECERLILIKZAMAN").ToString("dd.MM.yyyy HH:mm:ss") + "\n";
                l_aciklama = l_aciklama + "Oluşturan Kullanıcı : " + CalveVik.led.TOSTR(DT, i, "KULLANICI") + "\n";
                l_aciklama = l_aciklama + "İzlenen Araç : " + CalveVik.led.TOSTR(DT, i, "ARAC");
                DT.Rows[i]["ACIKLAMA"] = l_aciklama;
            }

            ROWLIST = CalveVik.led.TOLISTVIEWSOURCE(DT);
            lstView.ItemsSource = ROWLIST;
            return true;
        }
        private async void LstView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            CalveVik.led.SINGLESELECT_CLEAR();
            CalveVik.led.SINGLESELECT_ADDITEM("D9", "İzleme Linkini Pasif Et");
            if (!await CalveVik.led.SINGLESELECT_EXEC("Seçenekler", false)) { return; }

            if (CalveVik.led.SINGLESELECT_GETRESULT() == "D9")
            {
                if (!await CalveVik.led.CONFIRMATION("İzleme Linki Pasif Edilecek. Onaylıyor musunuz?")) { return; }

                // Items come from the DataRow list bound in load, so the cast gives the tapped
                // row.
                int seciliRowID = CalveVik.led.TOINT((e.Item as DataRow)["ID"]);
                CalveVik.ledws.CLEARPARAMETER();
                CalveVik.ledws.ADDPARAMETER("ID", seciliRowID);
                if (await CalveVik.ledws.CALLASYNC("IZLEMELINKIPTAL") == null) { return; }

                // Rebuilds the table and rebinds it so the list reflects the service's current
                // data.
                await load();
            }
        }
        private void Btn_back_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync(true);
        }
    }
}
