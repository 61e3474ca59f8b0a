/*
 * Shows a vehicle's movement history for a date range on a Google map. load sends ARACID, TARIH1
 * and TARIH2 to the KONUMGECMISCOKLU query. It then collapses each run of rows with KONTAK false
 * into a single stop row, works out the distance of each leg, and draws the route as a polyline
 * with start, end and stop pins. The resulting DataTable stays in DT and is shared with
 * selectpoint, which pans to a row and fills the info label. Each pin carries its row index in
 * Tag, so tapping a pin leads back to its row, and the options menu either reloads with a new date
 * range or shows and hides stop pins.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.GoogleMaps;

namespace WelraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_trackhistory_multi : ContentPage
    {
        protected int ARACID;
        protected DateTime TARIH1 = DateTime.Today;
        protected DateTime TARIH2 = DateTime.Today;
        private string ARACISIM;
        /// <summary>
        /// Filled by load and read later by selectpoint; pin Tag values match row positions only in
        /// the table built by the latest load.
        /// </summary>
        private DataTable DT;
        private Pin PIN;
        /// <summary>
        /// Row shown in lbl_konumbilgi: set to the last row after each load and to the tapped pin's
        /// row on selection.
        /// </summary>
        private int DTINDEX;
        private List<DataRow> ROWLIST;
        /// <summary>
        /// Applied to stop pins when load creates them and flipped by the options menu; start and
        /// end pins ignore it.
        /// </summary>
        private bool BAYRAKLAR = true;
        public pg_trackhistory_multi(int parARACID, string parARACISIM, DateTime parTARIH1, DateTime parTARIH2)
        {
            ARACID = parARACID;
            TARIH1 = parTARIH1;
            TARIH2 = parTARIH2;
            ARACISIM = parARACISIM;
            InitializeComponent();

            map.UiSettings.ZoomControlsEnabled = false;
            map.UiSettings.CompassEnabled = true;
            map.UiSettings.TiltGesturesEnabled = true;
            map.UiSettings.MyLocationButtonEnabled = false;
            map.MyLocationEnabled = false;
            map.IsTrafficEnabled = false;

            map.SelectedPinChanged += Map_SelectedPinChanged;

            // Not awaited, so load runs up to its first await here and finishes after the
            // constructor returns, while the page is already showing.
            load();

        }


        protected async System.Threading.Tasks.Task<bool> load()
        {
            lbl_title.Text = "Hareket Geçmişi\n" + ARACISIM + " ("+ TARIH1.ToString("dd.MM.yyyy") + "-" + TARIH2.ToString("dd.MM.yyyy") + ")";

            CalveVik.leddlg.WAIT_SHOW(this, "Konum Geçmişi Alınıyor");

            // Clearing first lets a reload after a date change replace the previous route instead
            // of drawing over it.
            map.Polylines.Clear();
            map.Pins.Clear();
            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("ARACID", ARACID);
            CalveVik.ledws.ADDPARAMETER("TARIH1", TARIH1);
            CalveVik.ledws.ADDPARAMETER("TARIH2", TARIH2);
            DT = await CalveVik.ledws.CALLASYNC("KONUMGECMISCOKLU");
            // The wait dialog has to be closed on this early return as well, or it would stay on
            // screen.
            if (DT == null)
            {
                lbl_konumbilgi.Text = "Tarih Aralığı : " + TARIH1.ToString("dd.MM.yyyy") + "-" + TARIH2.ToString("dd.MM.yyyy") + "\nSorgu Hatası!";
                CalveVik.leddlg.WAIT_CLOSE();
                return false;
            }

            if(DT.Rows.Count==0)
            {
                lbl_konumbilgi.Text = "Tarih Aralığı : " + TARIH1.ToString("dd.MM.yyyy") + "-" + TARIH2.ToString("dd.MM.yyyy") + "\nHareket Bilgisi Bulunamadı";
                CalveVik.leddlg.WAIT_CLOSE();
                await CalveVik.led.MESSAGEERROR("Seçili tarih aralığı için hareket bulunamadı");
                DT.Dispose();
                return false;
            }

            // Working columns for the passes below; rows the passes never set keep DBNull in them.
            DT.Columns.Add("BEKLEME", typeof(bool));
            DT.Columns.Add("BEKLEMEBITISZAMAN", typeof(DateTime));
            DT.Columns.Add("IPTAL", typeof(bool));
            DT.Columns.Add("ARAMESAFE", typeof(int));


            // Önce sadece bekleme noktalarını belirle
            int baslangicindex = 0;
            // Only inner rows are checked, so the first and last rows are never flagged. For
            // KONTAK T,F,F,F,T at rows 0..4, row 1 opens the run, row 2 is dropped, and row 3 is
            // dropped while row 1 becomes the stop, ending at row 4's TARIHSAAT. A single false
            // row between two true rows is not marked as a stop.
            for (int i=1;i<DT.Rows.Count-1;i++)
            {
                bool EVVELKONTAK = CalveVik.led.TOBOOL(DT, i-1, "KONTAK");
                bool ORTAKONTAK = CalveVik.led.TOBOOL(DT, i, "KONTAK");
                bool SONRAKONTAK = CalveVik.led.TOBOOL(DT, i+1, "KONTAK");
                if (ORTAKONTAK==false)
                {
                    if(EVVELKONTAK==true)
                    {
                        baslangicindex = i;
                    }
                    else if (EVVELKONTAK==false && SONRAKONTAK==false)
                    {
                        DT.Rows[i]["IPTAL"] = true;
                    }
                    else if (SONRAKONTAK==true)
                    {
                        // bekleme noktasının tespit edilmesi
                        DT.Rows[i]["IPTAL"] = true;
                        // baslangicindex starts at 0, so for KONTAK F,F,T row 0 becomes the stop,
                        // with row 2's time as its end.
                        DT.Rows[baslangicindex]["BEKLEME"] = true;
                        DT.Rows[baslangicindex]["BEKLEMEBITISZAMAN"] = CalveVik.led.TODATETIME(DT, i+1, "TARIHSAAT");
                    }
                }
            }
            // Elenecek satırları data tablodan sil
            for(int i=DT.Rows.Count-1; i>=0; i--)
            {
                // Walking backwards keeps the indexes still to visit valid while RemoveAt shifts
                // later rows. Since rows 0 and last are never flagged, the table keeps at least
                // its first and last rows.
                if (CalveVik.led.TOBOOL(DT, i, "IPTAL"))
                {
                    DT.Rows.RemoveAt(i);
                }
            }

            // şimdi söz konusu bekleme noktalarına kadar yapılan yolculukların gidilen yolları belirle
            int evvelmesafe = 0;
            // MESAFE is used as a running total: each row gets its distance since the previous
            // stop, and each stop resets the base. With stops at 120 and 185 and a later row at
            // 200, ARAMESAFE becomes 120, 65 and 15.
            for (int i=0;i<DT.Rows.Count;i++)
            {
                if(CalveVik.led.TOBOOL(DT, i, "BEKLEME"))
                {
                    DT.Rows[i]["ARAMESAFE"] = CalveVik.led.TOINT(DT, i, "MESAFE") - evvelmesafe;
                    evvelmesafe = CalveVik.led.TOINT(DT, i, "MESAFE");
                }
                else
                {
                    DT.Rows[i]["ARAMESAFE"] = CalveVik.led.TOINT(DT, i, "MESAFE") - evvelmesafe;
                }
            }


            // hareket yolunu polyline olarak çizdir
            Polyline p = new Polyline();
            p.ZIndex = 1;
            double enlem = 0;
            double boylam = 0;

            for (int i = 0; i < DT.Rows.Count; i++)
            {
                // Stored coordinates are divided by 1,000,000. The values left in boylam and enlem
                // after the loop, which come from the last row, center the map below.
                boylam = CalveVik.led.TODOUBLE(DT, i, "BOYLAM") / 1000000;
                enlem = CalveVik.led.TODOUBLE(DT, i, "ENLEM") / 1000000;
                // Row 0 always gets the start pin and the last row the end pin, even if they are
                // flagged as stops. With one row only the start pin exists. Pins are added in row
                // order, so start comes first and end comes last, and the options toggle depends
                // on that.
                if (i == 0)
                {
                    Pin pin = new Pin();
                    pin.Icon = BitmapDescriptorFactory.FromStream(pg_main.ME.IMG_G_FLAG_RED);
                    pin.Anchor = new Xamarin.Forms.Point(0.22, 1);
                    pin.Position = new Position(boylam, enlem);
                    pin.Label = "Başlangıç Noktası";
                    pin.Address = CalveVik.led.TODATETIME(DT, i, "TARIHSAAT").ToString("dd.MM.yyyy HH:mm:ss");
                    pin.Type = PinType.Place;
                    pin.Flat = true;
                    // Row index in the filtered DT, read back in Map_SelectedPinChanged.
                    pin.Tag = i;
                    map.Pins.Add(pin);
                }
                else if (i == DT.Rows.Count - 1)
                {
                    Pin pin = new Pin();
                    pin.Icon = BitmapDescriptorFactory.FromStream(pg_main.ME.IMG_G_FLAG_RED);
                    pin.Anchor = new Xamarin.Forms.Point(0.22, 1);
                    pin.Position = new Position(boylam, enlem);
                    pin.Label = "Bitiş Noktası";
                    pin.Address = CalveVik.led.TODATETIME(DT, i, "TARIHSAAT").ToString("dd.MM.yyyy HH:mm:ss");
                    pin.Type = PinType.Place;
                    pin.Flat = true;
                    pin.Tag = i;
                    map.Pins.Add(pin);
                }
                else if (CalveVik.led.TOBOOL(DT, i, "BEKLEME"))
                {
                    Pin pin = new Pin();
                    pin.Icon = BitmapDescriptorFactory.FromStream(pg_main.ME.IMG_G_FLAG_RED);
                    pin.Anchor = new Xamarin.Forms.Point(0.22, 1);
                    pin.Position = new Position(boylam, enlem);
                    pin.Label = "Durma Noktası";
                    DateTime tarihsaat1 = CalveVik.led.TODATETIME(DT, i, "TARIHSAAT");
                    DateTime tarihsaat2 = CalveVik.led.TODATETIME(DT, i, "BEKLEMEBITISZAMAN");
                    // Example: a stop from 10:05:00 to 11:20:30 gives "1 Saat 15 Dakika 30
                    // Saniye". Zero parts are left out, so a zero span leaves empty parentheses.
                    TimeSpan t = tarihsaat2 - tarihsaat1;
                    int GUN = t.Days;
                    int SAAT = t.Hours;
                    int DAKIKA = t.Minutes;
                    int SANIYE = t.Seconds;
                    string MESAJ = "";
                    if (GUN > 0) MESAJ = MESAJ + GUN.ToString() + " Gün ";
                    if (SAAT > 0) MESAJ = MESAJ + SAAT.ToString() + " Saat ";
                    if (DAKIKA > 0) MESAJ = MESAJ + DAKIKA.ToString() + " Dakika ";
                    if (SANIYE > 0) MESAJ = MESAJ + SANIYE.ToString() + " Saniye ";
                    pin.Address = CalveVik.led.TODATETIME(DT, i, "TARIHSAAT").ToString("HH:mm:ss") + '-'
                        + CalveVik.led.TODATETIME(DT, i, "BEKLEMEBITISZAMAN").ToString("HH:mm:ss")
                        + " (" + MESAJ + ")";
                    pin.Type = PinType.Place;
                    pin.Flat = true;
                    pin.Tag = i;
                    pin.IsVisible = BAYRAKLAR;
                    map.Pins.Add(pin);
                }
                // Every remaining row, pinned or not, adds a vertex, so the line follows table
                // order.
                p.Positions.Add(new Position(boylam, enlem));
            }
            p.StrokeWidth = 4;
            p.StrokeColor = Color.SteelBlue;
            map.Polylines.Add(p);
            map.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(boylam, enlem), Distance.FromMiles(0.25)), true);
            // Selecting the last row shows the end point's details; selectpoint's camera animation
            // then zooms in after MoveToRegion.
            DTINDEX = DT.Rows.Count - 1;
            selectpoint(DTINDEX);
            DT.Dispose();
            CalveVik.leddlg.WAIT_CLOSE();
            return true;
        }

        private void Map_SelectedPinChanged(object sender, SelectedPinChangedEventArgs e)
        {
            try
            {
                // When SelectedPin is null, reading Tag throws, and the empty catch leaves the
                // current selection unchanged.
                selectpoint(CalveVik.led.TOINT(e.SelectedPin.Tag));

            }
            catch
            {

            }
        }

        async void selectpoint(int index)
        {
            // index has to be a valid row of the current DT; pins supply only indexes of the rows
            // they were built from.
            DTINDEX = index;
            double boylam = CalveVik.led.TODOUBLE(DT, DTINDEX, "BOYLAM") / 1000000;
            double enlem = CalveVik.led.TODOUBLE(DT, DTINDEX, "ENLEM") / 1000000;
            // Animates to zoom level 15 over one second before the label text is updated.
            await map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(new Position(boylam, enlem), 15)), TimeSpan.FromSeconds(1));

            // Both branches add the same two lines: the leg distance from ARAMESAFE and the
            // running total from MESAFE.
            string BILGIMESAJ = "Zaman : " + CalveVik.led.TODATETIME(DT, DTINDEX, "TARIHSAAT").ToString("dd.MM.yyyy HH:mm:ss") + '\n';
            if (CalveVik.led.TOBOOL(DT, DTINDEX, "BEKLEME"))
            {
                BILGIMESAJ = BILGIMESAJ + "Son Yolculuk Mesafesi : " + CalveVik.led.TOINT(DT, DTINDEX, "ARAMESAFE").ToString() + " km" + "\n";
                BILGIMESAJ = BILGIMESAJ + "Toplam Mesafe : " + CalveVik.led.TOINT(DT, DTINDEX, "MESAFE").ToString() + " km";
            }
            else
            {
                BILGIMESAJ = BILGIMESAJ + "Son Yolculuk Mesafesi : " + CalveVik.led.TOINT(DT, DTINDEX, "ARAMESAFE").ToString() + " km" + "\n";
                BILGIMESAJ = BILGIMESAJ + "Toplam Mesafe : " + CalveVik.led.TOINT(DT, DTINDEX, "MESAFE").ToString() + " km";
            }

            lbl_konumbilgi.Text = BILGIMESAJ;
        }

        private async void Btn_back_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync(true);
        }

        protected virtual async void TARIHDEGISTIR()
        {
            // A false result returns without changing the dates or reloading.
            if (!await CalveVik.pg_dlg_dateinterval.EXEC("Tarih Aralığı", "", TARIH1, TARIH2, Navigation))
            {
                return;
            }
            TARIH1 = CalveVik.pg_dlg_dateinterval.GETRESULT1();
            TARIH2 = CalveVik.pg_dlg_dateinterval.GETRESULT2();
            // Not awaited; load clears and redraws the map for the new range.
            load();
        }

        private async void Btn_options_Clicked(object sender, EventArgs e)
        {
            CalveVik.led.SINGLESELECT_CLEAR();
            CalveVik.led.SINGLESELECT_ADDITEM("D", "Tarih Aralığını Değiştir");

            // Durma noktalarının haritada görünüp görünmemesi
            if (BAYRAKLAR) CalveVik.led.SINGLESELECT_ADDITEM("F", "Durma Notalarını Gizle");
            else CalveVik.led.SINGLESELECT_ADDITEM("F", "Durma Noktalarını Göster");

            // The result is read only after the selection dialog completes; any value other than D
            // or F does nothing.
            await CalveVik.led.SINGLESELECT_EXEC("Seçenekler", true);
            string o = CalveVik.led.SINGLESELECT_GETRESULT();
            if (o == "D")
            {
                TARIHDEGISTIR();
            }
            else if (o=="F")
            {
                if (BAYRAKLAR) BAYRAKLAR = false;
                else BAYRAKLAR = true;
                // Skips the first and last pins, which are the start and end flags, so only stop
                // pins change. With one or two pins the loop does nothing.
                for(int i = 1; i < map.Pins.Count - 1; i++)
                {
                    map.Pins[i].IsVisible = BAYRAKLAR;
                }
            }

        }
    }
}
