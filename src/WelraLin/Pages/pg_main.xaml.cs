/*
 * Shows a live map of vehicles from a web service, with one pin for each row of the shared
 * DataTable DT, a detail panel for the selected vehicle, and menus that open other pages. The
 * constructor applies branding for the app code, loads the icon streams and map settings, then
 * starts a one-shot timer that runs load. load fetches every position, builds pins whose Tag is
 * the DT row index, and starts a ten-second refresh timer. refresh asks only for changes since
 * MAXDATETIME, merges them into DT by ID, moves the matching pins and redraws the selected pin's
 * details. Pin index, DT row index and the menu page's ROWLIST index are expected to match, so
 * rows and pins are only ever created together in the same order.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Xaml;
namespace WelraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_main : ContentPage
    {
        /// <summary>
        /// Set to true only at the end of a successful load and never reset on this page; a failed
        /// first fetch leaves it false.
        /// </summary>
        public static bool LOADCOMPLETED = false;
        /// <summary>
        /// Vehicle rows returned by GUNCELKONUM. load adds the local MARKAMODEL and MENUACIKLAMA
        /// columns. Row i belongs to map.Pins[i] and to the pin whose Tag is i.
        /// </summary>
        public DataTable DT;
        /// <summary>
        /// Sent as MAXTARIHSAAT so the service returns only rows changed since this time. load
        /// sends a fixed early date to get every row; refresh moves it forward only after a call
        /// returns a table.
        /// </summary>
        DateTime MAXDATETIME;
        /// <summary>
        /// The most recently constructed instance, assigned in the constructor.
        /// </summary>
        public static pg_main ME;
        public INavigation NAVIGATION;
        /// <summary>
        /// Coordinates of the last geocoding request, used to skip repeat lookups. Because they
        /// start at 0, a first request for exactly 0,0 returns early.
        /// </summary>
        double geocode_lastlatitude = 0;
        double geocode_lastlongitude = 0;

        /// <summary>
        /// Set while refresh is merging results, so that a timer tick during a slow service call
        /// returns early instead of starting a second merge.
        /// </summary>
        bool REFRESHBUSY = false;

        /// <summary>
        /// Icon streams are opened once from embedded resources by loadimagestreams. GETICONSTREAM
        /// hands the same stream object to every pin that uses that icon.
        /// </summary>
        Stream IMG_G_ALRM;
        Stream IMG_G_GRAY;
        Stream IMG_G_STOP;
        Stream IMG_G_M000;
        Stream IMG_G_M030;
        Stream IMG_G_M060;
        Stream IMG_G_M090;
        Stream IMG_G_M120;
        Stream IMG_G_M150;
        Stream IMG_G_M180;
        Stream IMG_G_M210;
        Stream IMG_G_M240;
        Stream IMG_G_M270;
        Stream IMG_G_M300;
        Stream IMG_G_M330;
        /// <summary>
        /// Public, and always loaded from the single default-size resource whatever the size
        /// setting.
        /// </summary>
        public Stream IMG_G_FLAG_RED;


        /// <summary>
        /// When greater than zero, load selects the vehicle with this ID after building the pins
        /// and resets this to 0, so the request is honoured once.
        /// </summary>
        public static int NOTIFICATION_DEVICEID = 0;

        public pg_main()
        {
            InitializeComponent();

            // Branding is chosen by settings.APPCODE. Any other code keeps the XAML defaults for
            // the column width, logo and label colours.
            if (settings.APPCODE == "WELRALIN")
            {
                grd_titleview.ColumnDefinitions[0].Width = 100;

                btn_toolbar_logo.Source = "splash_logo_led.png";
                btn_toolbar_notifications.Source = "btn_notifications_black.png";
                btn_toolbar_user.Source = "btn_user_black.png";
                btn_toolbar_settings.Source = "btn_settings_black.png";
                btn_toolbar_report.Source = "btn_report_black.png";

            }
            else if (settings.APPCODE == "MTS")
            {
                grd_titleview.ColumnDefinitions[0].Width = 50;

                btn_toolbar_logo.Source = "splash_logo_mts2.png";

                lbl_altbilgi.TextColor = Color.White;
                lbl_detay_adres.TextColor = Color.White;
                lbl_detay_aracisim.TextColor = Color.White;
                lbl_detay_arackod.TextColor = Color.White;
                lbl_detay_aracmarkamodel.TextColor = Color.White;
                lbl_detay_batarya.TextColor = Color.White;
                lbl_detay_durum.TextColor = Color.White;
                lbl_detay_sicaklik.TextColor = Color.White;
                lbl_detay_konum.TextColor = Color.White;
                btn_toolbar_notifications.Source = "btn_notifications_white.png";
                btn_toolbar_user.Source = "btn_user_white.png";
                btn_toolbar_settings.Source = "btn_settings_white.png";
                btn_toolbar_report.Source = "btn_report_white.png";
            }
            else if (settings.APPCODE == "MPOWER")
            {
                btn_toolbar_logo.Source = "splash_logo_mpower.png";
                grd_titleview.ColumnDefinitions[0].Width = 50;

                btn_toolbar_notifications.Source = "btn_notifications_white.png";
                btn_toolbar_user.Source = "btn_user_white.png";
                btn_toolbar_settings.Source = "btn_settings_white.png";
                btn_toolbar_report.Source = "btn_report_white.png";
            }


            Title = settings.MAINPAGETITLE;


            // ME and NAVIGATION are set here so other code can reach this page before load has
            // finished.
            ME = this;
            NAVIGATION = this.Navigation;
            // The icon streams must exist before load builds pins, because each pin's icon is read
            // from them.
            loadimagestreams();
            readmapsettings();
            // load is not called directly but from a timer after the constructor returns.
            this.load_timer();

        }
        /// <summary>
        /// The lambda returns false, so the timer fires once and load runs once, one second after
        /// the call.
        /// </summary>
        void load_timer()
        {
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(1),
            () =>
            {
                this.load();
                return false;
            });
        }
        protected override bool OnBackButtonPressed()
        {
            // Return true if you don't want to close this Page when you do the Back Button Pressed
            return true;
        }
        /// <summary>
        /// Asks the OneSignal SDK for its ids; getID receives them in a callback and posts the
        /// player id to the service. This runs at the end of each successful load.
        /// </summary>
        async void ONESIGNALUSER_KAYDET()
        {
            Com.OneSignal.OneSignal.Current.IdsAvailable(getID);
        }
        async void getID(string playerID, string pushToken)
        {
            // ledws keeps its parameters in shared state, so each call clears the list, adds its
            // parameters, then calls. The result table is only disposed.
            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("ONESIGNALUSER", playerID);
            DataTable DTR = await CalveVik.ledws.CALLASYNC("ONESIGNALUSERKAYDET");
            if (DTR != null) DTR.Dispose();
        }
        /// <summary>
        /// Reads stored map settings, with defaults of street view and traffic on. An unrecognised
        /// map type string matches no branch and leaves the current map type unchanged.
        /// </summary>
        async void readmapsettings()
        {
            string maptype = data.CONST_GETVALUE("SETTINGS_MAPTYPE", "STREET");

            if (maptype == "STREET") { map.MapType = MapType.Street; }
            if (maptype == "SATELLITE") { map.MapType = MapType.Satellite; }
            if (maptype == "TERRAIN") { map.MapType = MapType.Terrain; }
            if (maptype == "HYBRID") { map.MapType = MapType.Hybrid; }

            bool showtraffic = data.CONST_GETVALUEBOOL("SETTINGS_SHOWTRAFFIC", true);

            map.IsTrafficEnabled = showtraffic;
        }

        /// <summary>
        /// Returns false when location permission is refused or when anything throws. For example,
        /// if no last known location exists, reading currlocation.Latitude throws and the catch
        /// returns false, leaving the map on its previous region.
        /// </summary>
        async Task<bool> locatemylocation()
        {
            try
            {
                if (await CalveVik.ledgps.REQUESTPERMISSION() == false)
                {
                    return false;
                }

                var currlocation = await Geolocation.GetLastKnownLocationAsync();

                this.map.MoveToRegion(Xamarin.Forms.GoogleMaps.MapSpan.FromCenterAndRadius(new Position(currlocation.Latitude, currlocation.Longitude), Distance.FromMiles(0.25)), true);


                return true;

            }
            catch
            {

                return false;
            }
        }

        /// <summary>
        /// Disables the page behind a wait dialog, centres the map on a fixed 100 km region, then
        /// lets locatemylocation replace that region with the user's own position when it can.
        /// </summary>
        async Task<bool> load()
        {
            this.IsEnabled = false;

            CalveVik.leddlg.WAIT_SHOW(this, "Araç Listesi Alınıyor");

            this.map.MoveToRegion(Xamarin.Forms.GoogleMaps.MapSpan.FromCenterAndRadius(new Position(41.0, 28.0), Distance.FromKilometers(100.0)), true);

            await this.locatemylocation();

            map.UiSettings.ZoomControlsEnabled = false;

            // The my-location layer and its button are enabled only when permission is granted.
            if (await CalveVik.ledgps.ISPERMITTED() == true)
            {
                map.MyLocationEnabled = true;
                map.UiSettings.MyLocationButtonEnabled = true;
                map.IsShowingUser = true;
            }
            else
            {
                map.MyLocationEnabled = false;
                map.UiSettings.MyLocationButtonEnabled = false;
                map.IsShowingUser = false;

            }

            map.UiSettings.CompassEnabled = true;
            map.UiSettings.TiltGesturesEnabled = true;


            // The early date goes into the parameter list first. MAXDATETIME is then set to the
            // time before the call, so anything that changes during the call is requested again by
            // the next refresh.
            MAXDATETIME = new DateTime(2000, 1, 1);

            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("MAXTARIHSAAT", MAXDATETIME);
            MAXDATETIME = DateTime.Now;

            DT = await CalveVik.ledws.CALLASYNC("GUNCELKONUM");

            // On a failed fetch the page is re-enabled and the dialog closed. The refresh timer is
            // never started and LOADCOMPLETED stays false.
            if (DT == null)
            {
                this.IsEnabled = true;
                CalveVik.leddlg.WAIT_CLOSE();
                return false;
            }

            // These columns are filled locally and are not part of the service result.
            DT.Columns.Add("MARKAMODEL", typeof(string));
            DT.Columns.Add("MENUACIKLAMA", typeof(string));

            int SELECTINDEX = -1;

            for (int i = 0;i< DT.Rows.Count;i++)
            {
                // Joins brand and model with a slash, for example "A" and "B" become "A/B".
                DT.Rows[i]["MARKAMODEL"] = CalveVik.led.TOSTR(DT, i, "MARKA") + "/" + CalveVik.led.TOSTR(DT, i, "MODEL");
                menuaciklamaolustur(i);
                int DEVICEID = CalveVik.led.TOINT(DT,i,"ID");
                // A pending notification target is matched by the ID column. The pin is selected
                // only after the loop, once every pin exists.
                if ((NOTIFICATION_DEVICEID > 0) && (DEVICEID == NOTIFICATION_DEVICEID))
                {
                    SELECTINDEX = i;
                    NOTIFICATION_DEVICEID = 0;

                }




                // Coordinates arrive as integers scaled by one million. For example, 41012345 /
                // 1000000.0 gives 41.012345.
                double latitude = CalveVik.led.TODOUBLE(DT, i, "ENLEM") / 1000000.0;
                double longitude = CalveVik.led.TODOUBLE(DT, i, "BOYLAM") / 1000000.0;

                string title = CalveVik.led.TOSTR(DT, i, "KOD");
                string infoContent = CalveVik.led.TOSTR(DT, i, "ISIM");
                string icon = CalveVik.led.TOSTR(DT, i, "SIMGE");

                int zindex = 0;

                // Stacking order: ignition on and speed above zero gives 2, ignition on while
                // stopped gives 1, anything else gives 0. Moving vehicles therefore draw above
                // parked ones.
                if ((CalveVik.led.TOBOOL(DT, i, "KONTAK") == true) && (CalveVik.led.TOINT(DT, i, "HIZ") > 0)) { zindex = 2; }
                else if (CalveVik.led.TOBOOL(DT, i, "KONTAK") == true) { zindex = 1; }
                else { zindex = 0; }



                // Tag = i is the link back to the DT row. Every later lookup (details, track
                // history, menu options) reads the row index from Tag.
                Pin pin = new Pin
                {
                    Label = title,
                    Address = infoContent,
                    Position = new Position(longitude, latitude),
                    Type = PinType.Place,
                    Flat = true,
                    Tag = i
                };

                // GETICONSTREAM returns null for any icon code it does not know.
                pin.Icon = BitmapDescriptorFactory.FromStream(GETICONSTREAM(icon));
                // Anchoring at 0.5, 0.5 centres the icon on the position instead of placing its
                // bottom edge there.
                pin.Anchor = new Point(0.5, 0.5);
                pin.ZIndex = zindex;

                map.Pins.Add(pin);


            }

            // load is private and started only from the constructor's one-shot timer, so these
            // handlers are attached once per page.
            map.SelectedPinChanged += Map_SelectedPinChanged;
            map.PinClicked += Map_PinClicked;
            map.InfoWindowClicked += Map_InfoWindowClicked;


            this.altbilgihesaplayaz();

            this.ONESIGNALUSER_KAYDET();

            CalveVik.leddlg.WAIT_CLOSE();

            this.IsEnabled = true;

            // The menu page is told to load its list only after DT and its added columns are
            // complete, which requires pg_main_menu.ME to be set by now.
            pg_main_menu.ME.loadlist();

            // Selecting happens after the dialog closes and the page is re-enabled, so the detail
            // panel and camera animation are visible.
            if (SELECTINDEX >= 0)
            {
                selectpin(SELECTINDEX);
            }


            LOADCOMPLETED = true;

            // The periodic refresh starts only after a successful first load, because refresh
            // merges into DT and map.Pins, which load creates.
            this.StartTimer_refresh();

            return true;


        }
        /// <summary>
        /// Builds the status text shown in the vehicle menu. Status code K replaces the status with
        /// a fixed message, and a temperature other than the -99 marker is appended on a new line.
        /// For example, status "X" with temperature 5 gives "X\nSicaklik : 5 °C". Before the menu
        /// list exists the text goes into DT; afterwards it goes into the matching ROWLIST item
        /// instead. The comparison still reads DT, so after the switch the item is written whenever
        /// the text differs from the value DT last stored.
        /// </summary>
        private void menuaciklamaolustur(int index)
        {
            string durumkod = CalveVik.led.TOSTR(DT, index, "ARACDURUMKOD");
            string durum = CalveVik.led.TOSTR(DT, index, "ARACDURUM");

            if (durumkod == "K") { durum = "Konum Alınamıyor"; }

            int sicaklik = CalveVik.led.TOINT(DT, index, "SICAKLIK");
            if (sicaklik != -99) { durum = durum + "\n" + "Sicaklik : " + sicaklik.ToString() + " °C"; }

            if (CalveVik.led.TOSTR(DT, index, "MENUACIKLAMA") != durum)
            {
                if (pg_main_menu.ME.ROWLIST == null)
                {
                    DT.Rows[index]["MENUACIKLAMA"] = durum;
                }
                else
                {
                    pg_main_menu.ME.ROWLIST[index].MENUACIKLAMA = durum;
                }
            }


        }

        /// <summary>
        /// Opens today's track history for the pin's Tag, which is the DT row index, not the ID
        /// column.
        /// </summary>
        private async void Map_InfoWindowClicked(object sender, InfoWindowClickedEventArgs e)
        {
            int TAG = CalveVik.led.TOINT(e.Pin.Tag);
            pg_trackhistory NEW = new pg_trackhistory(TAG, DateTime.Today);
            await this.Navigation.PushModalAsync(NEW);

        }

        /// <summary>
        /// Marking the click as handled stops the map's own pin-click behaviour, so selectpin alone
        /// controls the selection, the detail panel and the camera.
        /// </summary>
        private async void Map_PinClicked(object sender, PinClickedEventArgs e)
        {
            e.Handled = true;
            this.selectpin(e.Pin);
        }

        /// <summary>
        /// Does a linear search for the row whose ID matches. An unknown id finds no row and does
        /// nothing.
        /// </summary>
        public async void selectpinfromdeviceid(int id)
        {
            int INDEX = -1;
            for (int i=0;i< DT.Rows.Count;i++)
            {
                if (CalveVik.led.TOINT(DT,i,"ID") == id) { INDEX = i; break; }
            }

            if (INDEX >= 0)
            {
                this.selectpin(INDEX);
                return;
            }




        }
        /// <summary>
        /// Relies on pin index and DT row index being the same, as load builds them together.
        /// </summary>
        public async void selectpin(int index)
        {
            Pin pin = map.Pins[index];
            this.selectpin(pin);
        }
        /// <summary>
        /// Fills the detail panel from the DT row named by the pin's Tag, starts an address lookup,
        /// selects the pin and zooms to it.
        /// </summary>
        private async void selectpin(Pin pin)
        {
            int tag = CalveVik.led.TOINT(pin.Tag);

            lbl_detay_arackod.Text = CalveVik.led.TOSTR(this.DT, tag, "KOD");
            lbl_detay_aracisim.Text = CalveVik.led.TOSTR(this.DT, tag, "ISIM");
            lbl_detay_aracmarkamodel.Text = CalveVik.led.TOSTR(this.DT, tag, "MARKA") + " / " + CalveVik.led.TOSTR(this.DT, tag, "MODEL");

            string longitudestr = "";
            double longitude = CalveVik.led.TODOUBLE(this.DT, tag, "BOYLAM") / 1000000.0;
            // Appends a hemisphere letter. Values above zero get K and all others, including
            // exactly zero, get G.
            if (longitude > 0) { longitudestr = longitude.ToString() + "K"; }
            else { longitudestr = longitude.ToString() + "G"; }

            string latitudestr = "";
            double latitude = CalveVik.led.TODOUBLE(this.DT, tag, "ENLEM") / 1000000.0;
            if (latitude > 0) { latitudestr = latitude.ToString() + "D"; }
            else { latitudestr = latitude.ToString() + "B"; }


            // Altitude shows "-" unless the stored value is positive, in which case it gets a
            // metre suffix.
            string height = "-";
            int height_int = CalveVik.led.TOINT(this.DT, tag, "YUKSEKLIK");
            if (height_int > 0) { height = CalveVik.led.TOSTR(this.DT, tag, "YUKSEKLIK") + "m"; }



            lbl_detay_konum.Text = "Enlem: " + longitudestr + " | Boylam:" + latitudestr + " | Yükseklik:" + height;

            // Removes this prefix so the panel shows only the remaining status text.
            lbl_detay_durum.Text = CalveVik.led.TOSTR(this.DT, tag, "ARACDURUM").Replace("Konum Alınamıyor, ", "");

            // A BAT value of -1, which is also the default when the column is empty, means the
            // battery level is unknown. BATSARJ chooses between the charging and normal wording,
            // both followed by the reading's timestamp.
            if (CalveVik.led.TOINT(this.DT, tag, "BAT", -1) == -1)
            {
                lbl_detay_batarya.Text = "Batarya Seviyesi : Bilinmiyor";
            }
            else
            {
                if (CalveVik.led.TOBOOL(this.DT, tag, "BATSARJ") == false)
                {
                    lbl_detay_batarya.Text = "Batarya Seviyesi : %" + CalveVik.led.TOINT(this.DT, tag, "BAT").ToString() + " (" + CalveVik.led.TODATETIME(this.DT, tag, "BATTARIHSAAT").ToString("dd.MM.yyyy HH:mm:ss") + ")";
                }
                else
                {
                    lbl_detay_batarya.Text = "Batarya Seviyesi : %" + CalveVik.led.TOINT(this.DT, tag, "BAT").ToString() + " Şarj Oluyor (" + CalveVik.led.TODATETIME(this.DT, tag, "BATTARIHSAAT").ToString("dd.MM.yyyy HH:mm:ss") + ")";
                }
            }


            // The -99 marker hides the temperature label completely, rather than only changing its
            // text.
            if (CalveVik.led.TOINT(this.DT, tag, "SICAKLIK", -99) == -99)
            {
                lbl_detay_sicaklik.Text = "Sıcaklık : Veri Yok";
                lbl_detay_sicaklik.IsVisible = false;
            }
            else
            {
                lbl_detay_sicaklik.Text = "Sıcaklık : " + CalveVik.led.TOINT(this.DT, tag, "SICAKLIK").ToString() + " °C";
                lbl_detay_sicaklik.IsVisible = true;
            }


            // The arguments are passed in this order to the parameters lat and lng, which fill {0}
            // and {1} of baseUri.
            this.getAddressOfPin(longitude, latitude);

            pnl_detay.IsVisible = true;

            // Setting SelectedPin raises SelectedPinChanged with a non-null pin, so the panel made
            // visible above stays visible.
            map.SelectedPin = pin;






            // Zooms to level 17 centred on the pin over one second. refresh calls this method
            // again for the selected vehicle, so the camera follows it as it moves.
            await map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(pin.Position, 17)), TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Only deselection is handled: when no pin is selected, the detail panel is hidden.
        /// </summary>
        private async void Map_SelectedPinChanged(object sender, SelectedPinChangedEventArgs e)
        {
            if (e.SelectedPin == null)
            {
                pnl_detay.IsVisible = false;
            }



        }


        /// <summary>
        /// Skips the request when the coordinates match the last lookup, so repeated refreshes of a
        /// parked vehicle do not query again. Otherwise it shows "..." and starts an asynchronous
        /// download; wc_DownloadStringCompleted fills in the address. The catch covers only
        /// exceptions thrown while starting the download; failures during the download arrive
        /// through e.Error.
        /// </summary>
        private void getAddressOfPin(double lat, double lng)
        {

            if (lat == geocode_lastlatitude && lng == geocode_lastlongitude) return;
            geocode_lastlatitude = lat;
            geocode_lastlongitude = lng;


            lbl_detay_adres.Text = "...";
            // "n6" gives six decimals, and replacing the comma turns output from comma-decimal
            // cultures into a dot. For example, "41,012345" becomes "41.012345".
            var uri = string.Format(baseUri, lat.ToString("n6").Replace(",", "."), lng.ToString("n6").Replace(",", "."));
            using (var wc = new WebClient())
            {
                try
                {
                    wc.DownloadStringCompleted += wc_DownloadStringCompleted;
                    wc.DownloadStringAsync(new Uri(uri));
                }
                catch
                {
                    lbl_detay_adres.Text = "Adres Bilgisi Alınamadı";
                }
            }
        }

        /// <summary>
        /// Handles the geocoding reply. Errors and cancellation show a failure message; otherwise
        /// the XML is parsed and the first status element is compared case-insensitively with "ok".
        /// </summary>
        private void wc_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                lbl_detay_adres.Text = "Adres Bilgisi Alınamadı";
                return;
            }

            XElement xmlResult = XElement.Parse(e.Result);
            if (xmlResult.Descendants().Where(elm => elm.Name == "status").FirstOrDefault().Value.ToLower() == "ok")
            {
                // Uses the first formatted_address element, which in the reply is the most
                // specific address.
                XElement formatedAddressNode = xmlResult.Descendants().Where(elm => elm.Name == "formatted_address").FirstOrDefault();

                // The text is turned into bytes with Encoding.Default and those bytes are decoded
                // as UTF-8 before display.
                byte[] bytes = Encoding.Default.GetBytes(formatedAddressNode.Value);
                string unicodestring = Encoding.UTF8.GetString(bytes);


                // The label is written only when the text actually changes.
                if (lbl_detay_adres.Text != unicodestring)
                {
                    lbl_detay_adres.Text = unicodestring;
                }
            }
            else
            {
                lbl_detay_adres.Text = "Adres Bilinmiyor";
            }
        }



        /// <summary>
        /// Runs on every timer tick. It returns early when either the app-wide or the page-level
        /// timer flag is false, or when a previous merge is still running. Each run inserts a
        /// refreshlog row with ROWCOUNT -1, keeps its id, and updates that row with the real count
        /// once data arrives.
        /// </summary>
        async void refresh()
        {
            if (App.TIMERWORK == false) { return; }
            if (TIMERWORK == false) { return; }
            if (REFRESHBUSY == true) { return; }

            CalveVik.leddb.SAVE_INIT();
            CalveVik.leddb.SAVE_ADDVALUE("TARIHSAAT", DateTime.Now);
            CalveVik.leddb.SAVE_ADDVALUE("ROWCOUNT", -1);
            int refreshid = await CalveVik.leddb.SAVE_EXECASYNC("refreshlog", 0);


            this.REFRESHBUSY = true;
            CalveVik.ledws.CLEARPARAMETER();
            CalveVik.ledws.ADDPARAMETER("MAXTARIHSAAT", MAXDATETIME);
            // The call time is captured before the request but stored in MAXDATETIME only after a
            // non-null result, so a failed call is retried with the same window.
            DateTime CALLDATETIME = DateTime.Now;

            DataTable _DT = await CalveVik.ledws.CALLASYNC("GUNCELKONUM");


            // On a failed call the busy flag is cleared so the next tick can try again, and the
            // log row keeps ROWCOUNT -1.
            if (_DT == null) { this.REFRESHBUSY = false; return; }
            MAXDATETIME = CALLDATETIME;

            CalveVik.leddb.SAVE_INIT();
            CalveVik.leddb.SAVE_ADDVALUE("ROWCOUNT", _DT.Rows.Count);
            await CalveVik.leddb.SAVE_EXECASYNC("refreshlog", refreshid);


            int UPDATECOUNT = 0;


            try
            {

                // Matches each returned row to an existing row by ID. IDs not already in DT are
                // ignored, so no pin is added and pin indexes stay aligned with DT rows.
                for (int newrow = 0; newrow < _DT.Rows.Count; newrow++)
                {
                    int DEVICEID = CalveVik.led.TOINT(_DT, newrow, "ID");

                    for (int oldrow = 0; oldrow < DT.Rows.Count; oldrow++)
                    {
                        if (CalveVik.led.TOINT(DT, oldrow, "ID") == DEVICEID)
                        {
                            DT.Rows[oldrow]["ENLEM"] = CalveVik.led.TOINT(_DT, newrow, "ENLEM");
                            DT.Rows[oldrow]["BOYLAM"] = CalveVik.led.TOINT(_DT, newrow, "BOYLAM");
                            DT.Rows[oldrow]["YUKSEKLIK"] = CalveVik.led.TOINT(_DT, newrow, "YUKSEKLIK");
                            DT.Rows[oldrow]["ARACDURUM"] = CalveVik.led.TOSTR(_DT, newrow, "ARACDURUM");
                            DT.Rows[oldrow]["ARACDURUMKOD"] = CalveVik.led.TOSTR(_DT, newrow, "ARACDURUMKOD");
                            DT.Rows[oldrow]["HIZ"] = CalveVik.led.TOINT(_DT, newrow, "HIZ");
                            DT.Rows[oldrow]["KONTAK"] = CalveVik.led.TOBOOL(_DT, newrow, "KONTAK");
                            // A missing temperature is stored as the -99 marker that
                            // menuaciklamaolustur and selectpin check for.
                            DT.Rows[oldrow]["SICAKLIK"] = CalveVik.led.TOINT(_DT, newrow, "SICAKLIK", -99);


                            // The new coordinates are scaled down by one million, as in load,
                            // before the pin is moved.
                            double longitude = CalveVik.led.TODOUBLE(_DT, newrow, "ENLEM") / 1000000.0;
                            double latitude = CalveVik.led.TODOUBLE(_DT, newrow, "BOYLAM") / 1000000.0;
                            DT.Rows[oldrow]["SIMGE"] = CalveVik.led.TOSTR(_DT, newrow, "SIMGE");
                            this.menuaciklamaolustur(oldrow);

                            // The pin is addressed by the same index as the matched DT row.
                            map.Pins[oldrow].Position = new Position(latitude, longitude);
                            map.Pins[oldrow].Icon = BitmapDescriptorFactory.FromStream(GETICONSTREAM(CalveVik.led.TOSTR(_DT, newrow, "SIMGE")));

                            UPDATECOUNT++;

                            // If the updated vehicle is the selected one, selectpin runs again to
                            // redraw its details and move the camera to its new position.
                            if (map.SelectedPin != null)
                            {
                                if (oldrow == CalveVik.led.TOINT(map.SelectedPin.Tag))
                                {
                                    this.selectpin(map.SelectedPin);
                                }
                            }



                        }
                    }
                }
            }
            catch
            {

            }

            // The menu list is refreshed only when at least one row changed.
            if (UPDATECOUNT > 0)
            {
                pg_main_menu.ME.refreshlist();
            }

            altbilgihesaplayaz();


            this.REFRESHBUSY = false;
        }
        /// <summary>
        /// Counts the rows with speed above zero. For example, 10 rows with 3 moving gives "Toplam
        /// Araç:10 | Hareketli Araç:3".
        /// </summary>
        void altbilgihesaplayaz()
        {
            int hareketli_arac = 0;

            for (int i = 0; i < DT.Rows.Count; i++)
            {
                if (CalveVik.led.TOINT(DT, i, "HIZ") > 0)
                {
                    hareketli_arac = hareketli_arac + 1;
                }
            }

            this.lbl_altbilgi.Text = "Toplam Araç:" + DT.Rows.Count.ToString() + " | Hareketli Araç:" + hareketli_arac.ToString();

        }

        /// <summary>
        /// Maps a SIMGE code to its preloaded stream. Any code not listed returns null.
        /// </summary>
        public Stream GETICONSTREAM(string icon)
        {
            if (icon == "G_ALRM") { return IMG_G_ALRM; }
            if (icon == "G_STOP") { return IMG_G_STOP; }
            if (icon == "G_GRAY") { return IMG_G_GRAY; }
            if (icon == "G_M000") { return IMG_G_M000; }
            if (icon == "G_M030") { return IMG_G_M030; }
            if (icon == "G_M060") { return IMG_G_M060; }
            if (icon == "G_M090") { return IMG_G_M090; }
            if (icon == "G_M120") { return IMG_G_M120; }
            if (icon == "G_M150") { return IMG_G_M150; }
            if (icon == "G_M180") { return IMG_G_M180; }
            if (icon == "G_M210") { return IMG_G_M210; }
            if (icon == "G_M240") { return IMG_G_M240; }
            if (icon == "G_M270") { return IMG_G_M270; }
            if (icon == "G_M300") { return IMG_G_M300; }
            if (icon == "G_M330") { return IMG_G_M330; }

            if (icon == "G_FLAG_RED") { return IMG_G_FLAG_RED; }

            return null;
        }

        /// <summary>
        /// A stored size setting of "48" selects the _48 variants of the vehicle icons, and any
        /// other value selects the default ones. GetManifestResourceStream returns null for a
        /// resource name that does not exist. The method always returns true.
        /// </summary>
        bool loadimagestreams()
        {
            Assembly assembly = typeof(pg_main).GetTypeInfo().Assembly;
            if (data.CONST_GETVALUE("SETTINGS_IMAGESIZES", "") == "48")
            {
                IMG_G_M000 = assembly.GetManifestResourceStream("WelraLin.images.G_M000_48.png");
                IMG_G_M030 = assembly.GetManifestResourceStream("WelraLin.images.G_M030_48.png");
                IMG_G_M060 = assembly.GetManifestResourceStream("WelraLin.images.G_M060_48.png");
                IMG_G_M090 = assembly.GetManifestResourceStream("WelraLin.images.G_M090_48.png");
                IMG_G_M120 = assembly.GetManifestResourceStream("WelraLin.images.G_M120_48.png");
                IMG_G_M150 = assembly.GetManifestResourceStream("WelraLin.images.G_M150_48.png");
                IMG_G_M180 = assembly.GetManifestResourceStream("WelraLin.images.G_M180_48.png");
                IMG_G_M210 = assembly.GetManifestResourceStream("WelraLin.images.G_M210_48.png");
                IMG_G_M240 = assembly.GetManifestResourceStream("WelraLin.images.G_M240_48.png");
                IMG_G_M270 = assembly.GetManifestResourceStream("WelraLin.images.G_M270_48.png");
                IMG_G_M300 = assembly.GetManifestResourceStream("WelraLin.images.G_M300_48.png");
                IMG_G_M330 = assembly.GetManifestResourceStream("WelraLin.images.G_M330_48.png");
                IMG_G_ALRM = assembly.GetManifestResourceStream("WelraLin.images.G_ALRM_48.png");
                IMG_G_STOP = assembly.GetManifestResourceStream("WelraLin.images.G_STOP_48.png");
                IMG_G_GRAY = assembly.GetManifestResourceStream("WelraLin.images.G_GRAY_48.png");
            }
            else
            {
                IMG_G_M000 = assembly.GetManifestResourceStream("WelraLin.images.G_M000.png");
                IMG_G_M030 = assembly.GetManifestResourceStream("WelraLin.images.G_M030.png");
                IMG_G_M060 = assembly.GetManifestResourceStream("WelraLin.images.G_M060.png");
                IMG_G_M090 = assembly.GetManifestResourceStream("WelraLin.images.G_M090.png");
                IMG_G_M120 = assembly.GetManifestResourceStream("WelraLin.images.G_M120.png");
                IMG_G_M150 = assembly.GetManifestResourceStream("WelraLin.images.G_M150.png");
                IMG_G_M180 = assembly.GetManifestResourceStream("WelraLin.images.G_M180.png");
                IMG_G_M210 = assembly.GetManifestResourceStream("WelraLin.images.G_M210.png");
                IMG_G_M240 = assembly.GetManifestResourceStream("WelraLin.images.G_M240.png");
                IMG_G_M270 = assembly.GetManifestResourceStream("WelraLin.images.G_M270.png");
                IMG_G_M300 = assembly.GetManifestResourceStream("WelraLin.images.G_M300.png");
                IMG_G_M330 = assembly.GetManifestResourceStream("WelraLin.images.G_M330.png");
                IMG_G_ALRM = assembly.GetManifestResourceStream("WelraLin.images.G_ALRM.png");
                IMG_G_STOP = assembly.GetManifestResourceStream("WelraLin.images.G_STOP.png");
                IMG_G_GRAY = assembly.GetManifestResourceStream("WelraLin.images.G_GRAY.png");
            }
            IMG_G_FLAG_RED = assembly.GetManifestResourceStream("WelraLin.images.G_FLAG_RED.png");

            return true;
        }

        /// <summary>
        /// Page-level switch for the refresh timer. The timer callback returns this value, so
        /// setting it to false stops the timer after its next tick.
        /// </summary>
        public static bool TIMERWORK = true;

        /// <summary>
        /// Every ten seconds refresh is started as async void, so the timer does not wait for it;
        /// REFRESHBUSY stops overlapping merges. Calling this again sets the flag back to true and
        /// starts another timer.
        /// </summary>
        void StartTimer_refresh()
        {
            TIMERWORK = true;
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(10), () =>
            {
                refresh();
                return TIMERWORK;
            });
        }

        /// <summary>
        /// {0} takes the latitude and {1} the longitude; the reply is XML, which
        /// wc_DownloadStringCompleted parses.
        /// </summary>
        internal static string baseUri = "https://maps.googleapis.com/maps/api/geocode/xml?latlng={0},{1}&key=YOUR_GOOGLE_MAPS_API_KEY";

        /// <summary>
        /// Shows the action menu for the selected vehicle and reads map.SelectedPin without a null
        /// check, so it expects a pin to be selected. A cancelled selection returns without doing
        /// anything.
        /// </summary>
        private async void Btn_detay_Clicked(object sender, EventArgs e)
        {

            CalveVik.led.SINGLESELECT_CLEAR();
            CalveVik.led.SINGLESELECT_ADDITEM("TRACK", "Konum Geçmişini İzle");
            CalveVik.led.SINGLESELECT_ADDITEM("NAVI", "Konuma Yol Tarifi Al");
            CalveVik.led.SINGLESELECT_ADDITEM("LINK", "Web İzleme Bağlantısı Gönder");
            CalveVik.led.SINGLESELECT_ADDITEM("NOTF", "Bildirim Seçenekleri");
            CalveVik.led.SINGLESELECT_ADDITEM("NOTFLOG", "Bildirim Geçmişi");

            if (await CalveVik.led.SINGLESELECT_EXEC(this.map.SelectedPin.Label + " Seçenekleri", true) == false) { return; }
            string DETAYSEC = CalveVik.led.SINGLESELECT_GETRESULT();

            if (DETAYSEC == "TRACK")
            {
                // Like the info-window click, this passes the pin's Tag (the DT row index) to the
                // track history page.
                pg_trackhistory NEW = new pg_trackhistory(CalveVik.led.TOINT(this.map.SelectedPin.Tag), DateTime.Today);
                await this.Navigation.PushModalAsync(NEW);
                return;
            }




            if (DETAYSEC == "NAVI")
            {
                // After confirmation, builds a directions URL to the pin's position. The
                // comma-to-dot replacement keeps the coordinates in URL form. iOS gets the Apple
                // Maps form; every other platform gets the Google Maps form.
                if (await CalveVik.led.CONFIRMATION("Navigasyon uygulamasına geçilecek. Devam edilsin mi?") == false) { return; }

                string uri = "";
                string lat = this.map.SelectedPin.Position.Latitude.ToString().Replace(",", ".");
                string lon = this.map.SelectedPin.Position.Longitude.ToString().Replace(",", ".");

                if (Device.RuntimePlatform == Device.iOS)
                {
                    uri = string.Format("http://maps.apple.com/?daddr={0},{1}", lat, lon);
                }
                else
                {
                    uri = string.Format("http://maps.google.com/?daddr={0},{1}", lat, lon);
                }

                Device.OpenUri(new Uri(uri));
            }
            else if (DETAYSEC == "NOTF")
            {
                // The notification pages are given the vehicle's ID column and name, looked up
                // through the pin's Tag.
                int index = CalveVik.led.TOINT(this.map.SelectedPin.Tag);
                int deviceid = CalveVik.led.TOINT(DT, index, "ID");
                string devicename = CalveVik.led.TOSTR(DT, index, "ISIM");

                pg_settings_notf NEW = new pg_settings_notf(deviceid, devicename, null);
                await this.Navigation.PushModalAsync(NEW);

            }
            else if (DETAYSEC == "NOTFLOG")
            {
                int index = CalveVik.led.TOINT(this.map.SelectedPin.Tag);
                int deviceid = CalveVik.led.TOINT(DT, index, "ID");
                string devicename = CalveVik.led.TOSTR(DT, index, "ISIM");

                pg_notifications NEW = new pg_notifications(deviceid, devicename);
                await this.Navigation.PushModalAsync(NEW);
            }
            else if (DETAYSEC == "LINK")
            {
                // zamanlama seçimi
                CalveVik.led.SINGLESELECT_CLEAR();
                // The code of the chosen validity period is sent to the service as ZAMANSTR. The
                // expiry time computed below is used only in the confirmation and share text.
                CalveVik.led.SINGLESELECT_ADDITEM("15M", "15 Dakika");
                CalveVik.led.SINGLESELECT_ADDITEM("30M", "30 Dakika");
                CalveVik.led.SINGLESELECT_ADDITEM("1H", "1 Saat");
                CalveVik.led.SINGLESELECT_ADDITEM("3H", "3 Saat");
                CalveVik.led.SINGLESELECT_ADDITEM("6H", "6 Saat");
                CalveVik.led.SINGLESELECT_ADDITEM("12H", "12 Saat");
                CalveVik.led.SINGLESELECT_ADDITEM("24H", "24 Saat");
                CalveVik.led.SINGLESELECT_ADDITEM("T", "Gün Sonuna Kadar");
                if (await CalveVik.led.SINGLESELECT_EXEC("Bağlantı Geçerlilik Zamanı", true) == false) { return; }
                string zamanlama_sec = CalveVik.led.SINGLESELECT_GETRESULT();


                int index = CalveVik.led.TOINT(this.map.SelectedPin.Tag);
                int deviceid = CalveVik.led.TOINT(DT, index, "ID");
                string devicename = CalveVik.led.TOSTR(DT, index, "ISIM");



                // Each code sets the expiry relative to now. For example, 3H chosen at 14:10 shows
                // 17:10. T means 23:59:59 today.
                DateTime gecerlilikzaman = DateTime.Now;

                if (zamanlama_sec == "15M")
                {
                    gecerlilikzaman = DateTime.Now.AddMinutes(15);
                }
                if (zamanlama_sec == "30M")
                {
                    gecerlilikzaman = DateTime.Now.AddMinutes(30);
                }
                if (zamanlama_sec == "1H")
                {
                    gecerlilikzaman = DateTime.Now.AddHours(1);
                }
                if (zamanlama_sec == "3H")
                {
                    gecerlilikzaman = DateTime.Now.AddHours(3);
                }
                if (zamanlama_sec == "6H")
                {
                    gecerlilikzaman = DateTime.Now.AddHours(6);
                }
                if (zamanlama_sec == "12H")
                {
                    gecerlilikzaman = DateTime.Now.AddHours(12);
                }

                if (zamanlama_sec == "24H")
                {
                    gecerlilikzaman = DateTime.Now.AddHours(24);
                }

                if (zamanlama_sec == "T")
                {
                    gecerlilikzaman = DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59);
                }

                if (await CalveVik.led.CONFIRMATION(devicename + " için " + gecerlilikzaman.ToString("dd.MM.yyyy HH:mm:ss") + " zamanına kadar web izleme bağlantısı oluşturulacak. Onaylıyor musunuz?") == false) { return; }

                CalveVik.ledws.CLEARPARAMETER();
                CalveVik.ledws.ADDPARAMETER("ARACID", deviceid);
                CalveVik.ledws.ADDPARAMETER("ZAMANSTR", zamanlama_sec);
                // The service creates the tracking link and returns a UDID in its first row. A
                // null result ends the action without a message.
                DataTable DTLINK = await CalveVik.ledws.CALLASYNC("IZLEMELINKOLUSTUR");
                if (DTLINK == null) { return; }
                string UDID = CalveVik.led.TOSTR(DTLINK, 0, "UDID");
                DTLINK.Dispose();
                // The web tracking URL is built from the login licence number and the returned
                // UDID, then passed to the system share sheet together with the expiry text.
                string URL = "http://tracklink.fleetsoft.example/map.aspx?lic=" + CalveVik.ledws.LOGINRESULT.LICENCENO + "&udid=" + UDID;


                await Share.RequestAsync(new ShareTextRequest
                {
                    Uri = URL,
                    Title = devicename,
                    Subject = devicename + " izleme bağlantısı",
                    Text = devicename + " aracını " + gecerlilikzaman.ToString("dd.MM.yyyy HH:mm:ss") + " zamanına kadar aşağıdaki bağlantıdan izleyebilirsiniz\n"
                }
                );


            }
            else
            {
                await CalveVik.led.MESSAGEERROR("Tasarım Devam Ediyor");
                return;
            }



        }

        private async void menu_user_clicked(object sender, EventArgs e)
        {
            pg_user NEW = new pg_user();
            await this.Navigation.PushModalAsync(NEW);
        }

        /// <summary>
        /// Each settings choice opens a modal page. The map settings page receives this page
        /// instance, whose public CHANGEMAPTYPE and SHOWTRAFFIC change the live map.
        /// </summary>
        private async void menu_settings_clicked(object sender, EventArgs e)
        {
            CalveVik.led.SINGLESELECT_CLEAR();
            CalveVik.led.SINGLESELECT_ADDITEM("MAP", "Harita Görünüm Ayarları");
            CalveVik.led.SINGLESELECT_ADDITEM("NOTF", "Bildirim Ayarları");
            CalveVik.led.SINGLESELECT_ADDITEM("LINKS", "Gönderilen İzleme Bağlantıları");

            if (await CalveVik.led.SINGLESELECT_EXEC("Ayarlar",true) == false) { return; }
            string SETTINGS = CalveVik.led.SINGLESELECT_GETRESULT();



            if (SETTINGS == "MAP")
            {
                pg_settings_map NEW = new pg_settings_map(this);
                await this.Navigation.PushModalAsync(NEW);
                return;
            }
            if (SETTINGS == "NOTF")
            {
                pg_settings_notf_list NEW = new pg_settings_notf_list();
                await this.Navigation.PushModalAsync(NEW);
                return;

            }
            
            if (SETTINGS == "GEOFENCE") { await CalveVik.led.MESSAGEERROR("Tasarım Devam Ediyor"); return; }


            if (SETTINGS == "LINKS")
            {
                pg_sentlinks NEW = new pg_sentlinks();
                await this.Navigation.PushModalAsync(NEW);
                return;
            }



        }

        /// <summary>
        /// Report menu. R0 asks for a date range and opens the distance report. K0 asks for a
        /// vehicle, then a date range, and opens the multi-day track history.
        /// </summary>
        private async void menu_report_clicked(object sender, EventArgs e)
        {
            CalveVik.led.SINGLESELECT_CLEAR();
            CalveVik.led.SINGLESELECT_ADDITEM("R0", "Tarih Mesafe Raporu");
            CalveVik.led.SINGLESELECT_ADDITEM("K0", "Tarih Aralığı Konum Geçmişi");

            if (await CalveVik.led.SINGLESELECT_EXEC("Raporlar", true) == false) { return; }
            string SETTINGS = CalveVik.led.SINGLESELECT_GETRESULT();

            if (SETTINGS == "R0")
            {
                if (await CalveVik.pg_dlg_dateinterval.EXEC("Başlangıç Tarihi", "Bitiş Tarihi", DateTime.Today, DateTime.Today, this.Navigation) == false) { return; }
                pg_rapor_tarihmesafe NEW = new pg_rapor_tarihmesafe(CalveVik.pg_dlg_dateinterval.GETRESULT1(), CalveVik.pg_dlg_dateinterval.GETRESULT2());
                await this.Navigation.PushModalAsync(NEW);
                return;
            }
            if (SETTINGS == "K0")
            {
                int aracid = -1; string aracisim = "";

                // Builds a small ID/KOD/ISIM table from DT for the selection dialog. Unlike TRACK,
                // this passes the real ID column value, not a row index.
                DataTable CLUDT = new DataTable(); CLUDT.Columns.Add("ID", typeof(int)); CLUDT.Columns.Add("KOD", typeof(string)); CLUDT.Columns.Add("ISIM", typeof(string));
                for (int i = 0; i < this.DT.Rows.Count; i++)
                {
                    CLUDT.Rows.Add(
                        CalveVik.led.TOINT(this.DT, i, "ID"),
                        CalveVik.led.TOSTR(this.DT, i, "KOD"),
                        CalveVik.led.TOSTR(this.DT, i, "ISIM"));
                }

                if (await CalveVik.pg_dlg_clu_simple.EXEC("Araç Kartı", this.Navigation, CLUDT, "", "",false, CalveVik.pg_dlg_clu_simple.SHOWSEARCH.AUTO) == false) { return; }
                aracid = CalveVik.pg_dlg_clu_simple.GETRESULTINT("ID");
                aracisim = CalveVik.pg_dlg_clu_simple.GETRESULTSTR("ISIM");



                if (await CalveVik.pg_dlg_dateinterval.EXEC("Başlangıç Tarihi", "Bitiş Tarihi", DateTime.Today, DateTime.Today, this.Navigation) == false) { return; }
                pg_trackhistory_multi NEW = new pg_trackhistory_multi(aracid, aracisim, CalveVik.pg_dlg_dateinterval.GETRESULT1(), CalveVik.pg_dlg_dateinterval.GETRESULT2());
                await this.Navigation.PushModalAsync(NEW);
                return;
            }



            // Reached when the selection matches neither report code.
            await CalveVik.led.MESSAGEERROR("Tasarım Devam Ediyor");
        }

        /// <summary>
        /// Changes the map directly without saving anything; readmapsettings reads stored values
        /// only when the page is constructed.
        /// </summary>
        public void CHANGEMAPTYPE(MapType TYPE)
        {
            this.map.MapType = TYPE;
        }
        public void SHOWTRAFFIC(bool SHOW)
        {
            this.map.IsTrafficEnabled = SHOW;
        }

        /// <summary>
        /// Opens the notification list with device id 0 and an empty name, unlike NOTFLOG, which
        /// passes the selected vehicle.
        /// </summary>
        private async void menu_notifications_clicked(object sender, EventArgs e)
        {
            pg_notifications NEW = new pg_notifications(0, "");
            await this.Navigation.PushModalAsync(NEW);
        }
    }
}
