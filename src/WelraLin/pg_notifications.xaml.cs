/*
 * Shows a list of notifications fetched from a remote call, filtered by vehicle, notification type
 * and a result count. The filter fields ARACID, TIP and LIMIT are shared state: the options
 * handler changes one of them through a two-step menu, then calls load, which sends all three as
 * parameters to "BILDIRIMLISTE" and binds the returned rows to lstView. Pull-to-refresh reruns
 * load with the current filters, and the back button closes the modal page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.GoogleMaps;
using System.Data;

namespace WelraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_notifications : ContentPage
    {
        /// <summary>
        /// Holds the last result table; ROWLIST is the row list made from it and bound to the list
        /// view.
        /// </summary>
        DataTable DT;
        List<DataRow> ROWLIST;
        /// <summary>
        /// Sent as the "TOP" parameter with the prefix added, so 50 becomes "TOP50"; the options
        /// menu only sets 20, 50 or 100.
        /// </summary>
        int LIMIT = 20;
        /// <summary>
        /// Zero means all vehicles, which is how the options menu labels it.
        /// </summary>
        int ARACID;
        /// <summary>
        /// An empty TIP means every type; TIPACIKLAMA keeps the chosen type's caption, used only in
        /// the options menu label.
        /// </summary>
        string TIP = "";
        string TIPACIKLAMA = "";
        string ARACISIM = "";
        public pg_notifications(int parARACID,string parARACISIM)
        {
            // The fields are set before load runs because load reads ARACID and sends it as a
            // parameter.
            ARACID = parARACID;
            ARACISIM = parARACISIM;
            InitializeComponent();
            // Not awaited, so the constructor returns while the call is still pending and the list
            // fills in later.
            load();
            lstView.IsRefreshing = false;
        }

        async System.Threading.Tasks.Task load()
        {
            lstView.IsRefreshing = true;

            // Parameters are cleared first so that only the three added below go with this call.
            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("ARACID", ARACID);
            CalveVik.ledws.ADDPARAMETER("TOP", "TOP" + LIMIT.ToString());
            CalveVik.ledws.ADDPARAMETER("TIP", TIP);
            CalveVik.leddlg.WAIT_SHOW(this, "Lütfen Bekleyin");
            DT = await CalveVik.ledws.CALLASYNC("BILDIRIMLISTE");
            CalveVik.leddlg.WAIT_CLOSE();
            // When no table comes back, the list keeps whatever items it showed before.
            if (DT == null)
            {
                lstView.IsRefreshing = false;
                return;
            }
            ROWLIST = CalveVik.led.TOLISTVIEWSOURCE(DT);
            lstView.ItemsSource = ROWLIST;

            lstView.IsRefreshing = false;
        }

        /// <summary>
        /// The first menu picks which filter to change, and a second dialog picks its new value;
        /// each path ends by reloading.
        /// </summary>
        async void Btn_options_Clicked(object sender, EventArgs e)
        {
            CalveVik.led.SINGLESELECT_CLEAR();
            if (TIP == "")
            {
                CalveVik.led.SINGLESELECT_ADDITEM("TIP", "Bildirim Tipi (Tümü)");
            } else
            {
                CalveVik.led.SINGLESELECT_ADDITEM("TIP", "Bildirim Tipi (" + TIPACIKLAMA + ")");
            }
            CalveVik.led.SINGLESELECT_ADDITEM("TOP", "Sonuç Sayısı (Son " +LIMIT.ToString() + " Kayıt)");
            if (ARACID == 0)
            {
                CalveVik.led.SINGLESELECT_ADDITEM("ARACID", "Araç (Tümü)");
            } else
            {
                CalveVik.led.SINGLESELECT_ADDITEM("ARACID", "Araç (" + ARACISIM + ")");
            }
            // Cancelling either dialog returns without changing any filter or reloading.
            if (!await CalveVik.led.SINGLESELECT_EXEC("Seçenekler", false))
            {
                return;
            }
            string PLAN;
            PLAN = CalveVik.led.SINGLESELECT_GETRESULT();
            if (PLAN == "TIP")
            {
                CalveVik.led.SINGLESELECT_CLEAR();
                // The empty key resets TIP to its "all types" state.
                CalveVik.led.SINGLESELECT_ADDITEM("", "Tümü");
                CalveVik.led.SINGLESELECT_ADDITEM("K0", "Kontak Açıldı");
                CalveVik.led.SINGLESELECT_ADDITEM("K1", "Kontak Kapandı");
                CalveVik.led.SINGLESELECT_ADDITEM("H0", "Hız Sınırı Aşımı");
                CalveVik.led.SINGLESELECT_ADDITEM("G0", "Kontaksız Hareket");
                CalveVik.led.SINGLESELECT_ADDITEM("G1", "Sarsıntı");
                CalveVik.led.SINGLESELECT_ADDITEM("G2", "Güvenli Alan Giriş");
                CalveVik.led.SINGLESELECT_ADDITEM("G3", "Güvenli Alan Çıkış");
                CalveVik.led.SINGLESELECT_ADDITEM("P0", "Batarya Durumu");
                CalveVik.led.SINGLESELECT_ADDITEM("S0", "Düşük Sıcaklık");
                CalveVik.led.SINGLESELECT_ADDITEM("S1", "Yüksek Sıcaklık");
                CalveVik.led.SINGLESELECT_ADDITEM("L0", "Üyelik Bildirimleri");
                CalveVik.led.SINGLESELECT_ADDITEM("L1", "Sistem Bildirimleri");

                if (!await CalveVik.led.SINGLESELECT_EXEC("Filtre", true))
                {
                    return;
                }
                TIP = CalveVik.led.SINGLESELECT_GETRESULT();
                TIPACIKLAMA = CalveVik.led.SINGLESELECT_GETRESULTCAPTION();
                load();
            } else if (PLAN == "TOP")
            {
                CalveVik.led.SINGLESELECT_CLEAR();
                CalveVik.led.SINGLESELECT_ADDITEM("TOP20", "Son 20 Kayıt");
                CalveVik.led.SINGLESELECT_ADDITEM("TOP50", "Son 50 Kayıt");
                CalveVik.led.SINGLESELECT_ADDITEM("TOP100", "Son 100 Kayıt");
                if (!await CalveVik.led.SINGLESELECT_EXEC("Sonuç Sayısı", true))
                {
                    return;
                }
                // A result that matches none of the three keys leaves LIMIT unchanged.
                if (CalveVik.led.SINGLESELECT_GETRESULT() == "TOP20"){LIMIT = 20;}
                if (CalveVik.led.SINGLESELECT_GETRESULT() == "TOP50") { LIMIT = 50; }
                if (CalveVik.led.SINGLESELECT_GETRESULT() == "TOP100") { LIMIT = 100; }
                load();
            } else if (PLAN == "ARACID")
            {
                // Builds a selection table in memory from the vehicle table on pg_main.ME, copying
                // ID, KOD and ISIM row by row.
                DataTable ARACDT = new DataTable();
                ARACDT.Columns.Add("ID", typeof(int));
                ARACDT.Columns.Add("KOD", typeof(string));
                ARACDT.Columns.Add("ISIM", typeof(string));
                // This first row has ID 0, so picking it sets ARACID back to all vehicles.
                ARACDT.Rows.Add(new object[] { "0", "", "Tüm Araçlar" });
                for (int i = 0; i < pg_main.ME.DT.Rows.Count; i++)
                {
                    ARACDT.Rows.Add(new object[] { CalveVik.led.TOINT(pg_main.ME.DT,i,"ID"),
                                                   CalveVik.led.TOSTR(pg_main.ME.DT, i, "KOD"),
                                                   CalveVik.led.TOSTR(pg_main.ME.DT, i, "ISIM") });
                }

                if (!await CalveVik.pg_dlg_clu_simple.EXEC("Araç Kartları", this.Navigation,ARACDT,"", "", false, CalveVik.pg_dlg_clu_simple.SHOWSEARCH.AUTO))
                {
                    return;
                }
                // The name is stored as well, so the options menu can show it next time.
                ARACID = CalveVik.pg_dlg_clu_simple.GETRESULTINT("ID");
                ARACISIM = CalveVik.pg_dlg_clu_simple.GETRESULTSTR("ISIM");
                load();
            } else if (PLAN == "S9")
            {
                if (!await CalveVik.led.CONFIRMATION("Tüm bildirim kayıtları silinecek. Onaylıyor musunuz?"))
                {
                    return;
                }
                await CalveVik.leddb.DBEXECUTEASYNC("delete from bildirim");
                load();
            }
        }

        async void Btn_back_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        void LstView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
        }

        /// <summary>
        /// Sets the refresh flag around an awaited load; load also sets and clears it itself.
        /// </summary>
        async void LstView_Refreshing(object sender, EventArgs e)
        {
            lstView.IsRefreshing = true;
            await load();
            lstView.IsRefreshing = false;
        }
    }
}
