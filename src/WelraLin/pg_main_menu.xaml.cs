/*
 * Shows the rows of the shared table in pg_main.ME.DT as a side menu list, with text search and a
 * group picker. loadlist must run first: it fills the picker, builds ROWLIST in table row order
 * and sets loaded. refreshlist later copies only status and image back by row position. Typing
 * restarts a one-second delay before filtering. Tapping an item maps its ID back to a table row
 * and passes that row to pg_main.ME.selectpin after closing the menu.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_main_menu : ContentPage
    {
        /// <summary>
        /// Stays false until loadlist has built ROWLIST, so cmb_grup_SelectedIndexChanged does not
        /// filter while loadlist sets SelectedIndex before the list exists.
        /// </summary>
        public bool loaded = false;
        /// <summary>
        /// Points to the most recently constructed page, assigned at the end of the constructor.
        /// </summary>
        public static pg_main_menu ME;

        public ObservableCollection<tLISTITEM> ROWLIST { get; set; }

        /// <summary>
        /// Only DURUMKOD, IMAGE and MENUACIKLAMA raise PropertyChanged, so only those can update a
        /// row already on screen; the other fields are set once in loadlist.
        /// </summary>
        public class tLISTITEM : INotifyPropertyChanged
        {
            public int ID { get; set; }
            public string KOD { get; set; }
            public string ISIM { get; set; }
            public string MARKAMODEL { get; set; }
            public string GRUP { get; set; }
            public string durumkod;
            public string DURUMKOD { get => durumkod; set { if (durumkod != value) { durumkod = value; NotifyPropertyChanged("DURUMKOD"); } } }
            private string image;
            public string IMAGE { get => image; set { if (image != value) { image = value; NotifyPropertyChanged("IMAGE"); } } }

            private string menuaciklama;
            public string MENUACIKLAMA { get => menuaciklama; set { if (menuaciklama != value) { menuaciklama = value; NotifyPropertyChanged("MENUACIKLAMA"); } } }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged(string propName)
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        public pg_main_menu()
        {
            InitializeComponent();

            if (settings.APPCODE == "WELRALIN") IconImageSource = "btn_list_black.png"; else IconImageSource = "btn_list_white.png";

            img_logo.Source = settings.APPIMAGECODE;

            // Indexes 0 and 1 are fixed entries that searchfilter reads as all rows and moving
            // rows; loadlist appends group names from index 2 on.
            cmb_grup.Items.Clear();
            cmb_grup.Items.Add("[Tüm Araçlar]");
            cmb_grup.Items.Add("[Hareket Halindeki Araçlar]");

            lbl_user.Text = CalveVik.ledws.LOGINRESULT.USER;

            ME = this;
        }
        public void loadlist()
        {
            // Collects distinct GRUP values in first-seen order by linear scan; rows with groups
            // A, B, A give picker items A at index 2 and B at index 3.
            List<string> GRP_KOD = new List<string>();
            for (int i = 0; i < pg_main.ME.DT.Rows.Count; i++)
            {
                string grp = CalveVik.led.TOSTR(pg_main.ME.DT, i, "GRUP");
                int gidx = -1;
                for (int glc = 0; glc < GRP_KOD.Count; glc++)
                {
                    if (GRP_KOD[glc] == grp) { gidx = glc; break; }
                }
                if (gidx == -1)
                {
                    GRP_KOD.Add(grp);
                }
            }
            for (int i = 0; i < GRP_KOD.Count; i++)
            {
                this.cmb_grup.Items.Add(GRP_KOD[i]);
            }
            this.cmb_grup.SelectedIndex = 0;

            ROWLIST = new ObservableCollection<tLISTITEM>();
            for (int i = 0; i < pg_main.ME.DT.Rows.Count; i++)
            {
                tLISTITEM li = new tLISTITEM();
                li.ID = CalveVik.led.TOINT(pg_main.ME.DT, i, "ID");
                li.KOD = CalveVik.led.TOSTR(pg_main.ME.DT, i, "KOD");
                li.ISIM = CalveVik.led.TOSTR(pg_main.ME.DT, i, "ISIM");
                li.MARKAMODEL = CalveVik.led.TOSTR(pg_main.ME.DT, i, "MARKAMODEL");
                li.DURUMKOD = CalveVik.led.TOSTR(pg_main.ME.DT, i, "ARACDURUMKOD");
                li.GRUP = CalveVik.led.TOSTR(pg_main.ME.DT, i, "GRUP");
                li.MENUACIKLAMA = CalveVik.led.TOSTR(pg_main.ME.DT, i, "MENUACIKLAMA");
                // Appends a size suffix to the icon name, so "car" becomes "car_48".
                li.IMAGE = CalveVik.led.TOSTR(pg_main.ME.DT, i, "SIMGE") + "_48";

                ROWLIST.Add(li);
            }

            this.lbl_rowcount.Text = ROWLIST.Count.ToString() + " Araç";

            this.lstView.ItemsSource = ROWLIST;

            loaded = true;

            searchfilter();
        }
        public void refreshlist()
        {
            // Items are matched to table rows by position, so the table must keep the same row
            // order and no more rows than ROWLIST had when it was built.
            for (int i = 0; i < pg_main.ME.DT.Rows.Count; i++)
            {
                ROWLIST[i].DURUMKOD = CalveVik.led.TOSTR(pg_main.ME.DT, i, "ARACDURUMKOD");
                ROWLIST[i].IMAGE = CalveVik.led.TOSTR(pg_main.ME.DT, i, "SIMGE") + "_48";
            }

            searchfilter();
        }

        private void LstView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Looks the row up by ID because the list shows a filtered, name-sorted view whose
            // positions differ from table rows; with no match idx stays -1.
            int ID = (e.Item as tLISTITEM).ID;
            int idx = -1;
            for (int i = 0; i < pg_main.ME.DT.Rows.Count; i++)
            {
                if (CalveVik.led.TOINT(pg_main.ME.DT, i, "ID") == ID) { idx = i; break; }
            }

            // Clearing the text fires TextChanged, which schedules a filter one second later so
            // the full list returns.
            this.edt_search.Text = "";

            pg_main_masterdetail.ME.IsPresented = false;
            pg_main.ME.selectpin(idx);
        }

        private void Edt_search_TextChanged(object sender, TextChangedEventArgs e)
        {
            searchfilter_timer();
        }

        /// <summary>
        /// Each call increments this, and a timer filters only if no newer call came after it;
        /// typing "ab" quickly starts timers 1 and 2, and when timer 1 fires the counter is already
        /// 2, so only timer 2 filters.
        /// </summary>
        int TIMERINDEX = 0;
        public async void searchfilter_timer()
        {
            TIMERINDEX++;
            int timerindex = TIMERINDEX;
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (timerindex != this.TIMERINDEX) return false;

                searchfilter();

                // Returning false stops the timer from repeating.
                return false;
            });
        }

        public async void searchfilter()
        {
            // The search text is normalized with TOSEARCHSTR, the same as KOD and ISIM in the
            // predicates below, so both sides are compared in the same form.
            string src = CalveVik.led.TOSTR(this.edt_search.Text);
            src = CalveVik.led.TOSEARCHSTR(src);

            string grup = "_ALL";
            if (this.cmb_grup.SelectedIndex == 1) grup = "_MOVING";
            // Group entries are matched by their picker text against GRUP with exact string
            // equality.
            if (this.cmb_grup.SelectedIndex > 1) grup = this.cmb_grup.Items[this.cmb_grup.SelectedIndex];

            lstView.BeginRefresh();
            // With no search text and all rows selected, the whole list is shown sorted by name
            // and the count is shown in silver.
            if (string.IsNullOrWhiteSpace(src) && grup == "_ALL")
            {
                lstView.ItemsSource = ROWLIST.OrderBy(o => o.ISIM);

                this.lbl_rowcount.Text = ROWLIST.Count.ToString() + " Araç";
                this.lbl_rowcount.TextColor = Color.Silver;
            }

            else
            {
                // The count is taken with the same predicate as the shown list, so the label
                // reads, for example, "12 Araç / 3 Görünen".
                int fcount = 0;

                if (grup == "_ALL")
                {
                    lstView.ItemsSource = ROWLIST.Where(i => src == "" || CalveVik.led.TOSEARCHSTR(i.KOD).Contains(src) || CalveVik.led.TOSEARCHSTR(i.ISIM).Contains(src)).OrderBy(o => o.ISIM);
                    fcount = ROWLIST.Count(i => src == "" || CalveVik.led.TOSEARCHSTR(i.KOD).Contains(src) || CalveVik.led.TOSEARCHSTR(i.ISIM).Contains(src));
                }
                else if (grup == "_MOVING")
                {
                    // Moving rows are those whose status code is exactly "M".
                    lstView.ItemsSource = ROWLIST.Where(i => i.DURUMKOD == "M" && (src == "" || CalveVik.led.TOSEARCHSTR(i.KOD).Contains(src) || CalveVik.led.TOSEARCHSTR(i.ISIM).Contains(src))).OrderBy(o => o.ISIM);
                    fcount = ROWLIST.Count(i => i.DURUMKOD == "M" && (src == "" || CalveVik.led.TOSEARCHSTR(i.KOD).Contains(src) || CalveVik.led.TOSEARCHSTR(i.ISIM).Contains(src)));
                }
                else
                {
                    lstView.ItemsSource = ROWLIST.Where(i => i.GRUP == grup && (src == "" || CalveVik.led.TOSEARCHSTR(i.KOD).Contains(src) || CalveVik.led.TOSEARCHSTR(i.ISIM).Contains(src))).OrderBy(o => o.ISIM);
                    fcount = ROWLIST.Count(i => i.GRUP == grup && (src == "" || CalveVik.led.TOSEARCHSTR(i.KOD).Contains(src) || CalveVik.led.TOSEARCHSTR(i.ISIM).Contains(src)));
                }

                this.lbl_rowcount.Text = ROWLIST.Count.ToString() + " Araç / " + fcount.ToString() + " Görünen";
                this.lbl_rowcount.TextColor = Color.Black;
            }
            lstView.EndRefresh();

        }

        async void cmb_grup_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!loaded) return;

            searchfilter();
        }
    }
}
