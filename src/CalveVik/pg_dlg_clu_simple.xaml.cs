/*
 * A modal picker page lists rows from either a SQL query or a caller's DataTable, optionally
 * grouped, and reports which row the user tapped. Each EXEC overload fills the page, calls Refresh
 * to build the list, pushes the page modally and returns a task. That task completes with true on
 * a tap and false on back. Typing in the search box starts a one-second timer, and only the most
 * recent timer runs the filter. After a true result, callers read the chosen row through the
 * static GETRESULT helpers.
 */
using SimpleAdo;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalveVik
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_dlg_clu_simple : ContentPage
    {
        /// <summary>
        /// SQLCODE is only queried when DT is null. GROUPING decides whether Refresh fills
        /// rowlistgr or rowlist, so only one of the two is ever set for a given page.
        /// </summary>
        string SQLCODE = ""; bool GROUPING = false;
        DataTable DT; List<GROUP> rowlistgr = null; List<DataRow> rowlist = null;
        /// <summary>
        /// Counter used to debounce the search: each keystroke bumps it, and only the timer holding
        /// the current value runs the filter.
        /// </summary>
        int TIMERINDEX = 0;
        /// <summary>
        /// Static, so it is shared by every instance and keeps the last tapped row. A cancelled
        /// dialog does not reset it, so GETRESULT then returns the earlier pick.
        /// </summary>
        static DataRow SELECTION;
        /// <summary>
        /// Set before the first await so a second tap or back press during the pop animation cannot
        /// pop twice or call SetResult twice, which would throw.
        /// </summary>
        bool CLOSING = false;

        pg_dlg_clu_simple.SHOWSEARCH CLU_SHOWSEARCH = SHOWSEARCH.AUTO;
        public enum SHOWSEARCH
        {
            /// <summary>
            /// SHOW leaves the search box as laid out, HIDE hides it in EXEC, and AUTO lets Refresh
            /// decide from the row count.
            /// </summary>
            SHOW = 0, HIDE = -1, AUTO = 1
        }

        public TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

        public pg_dlg_clu_simple()
        {
            InitializeComponent();
        }

        /// <summary>
        /// SQL overload: DT stays null so Refresh runs the query. Refresh fills the list before the
        /// push, and the push is not awaited, so the returned task finishes on the user's action
        /// rather than when the page appears.
        /// </summary>
        public static Task<bool> EXEC(string parCAPTION, Xamarin.Forms.INavigation NAVIGATION, string parSQLCODE, string parSUBCAPTION = "", string parBOTTOMCAPTION = "", bool parGROUPING = false, pg_dlg_clu_simple.SHOWSEARCH parSHOWSEARCH = SHOWSEARCH.AUTO)
        {
            pg_dlg_clu_simple pg = new pg_dlg_clu_simple();
            pg.lbl_title.Text = parCAPTION; pg.SQLCODE = parSQLCODE; pg.DT = null;
            pg.GROUPING = parGROUPING;
            if (parSUBCAPTION != "") { pg.lbl_subcaption.Text = parSUBCAPTION; pg.lbl_subcaption.IsVisible = true; }
            if (parBOTTOMCAPTION != "") { pg.lbl_bottomcaption.Text = parBOTTOMCAPTION; pg.lbl_bottomcaption.IsVisible = true; }
            pg.lstView.IsGroupingEnabled = parGROUPING;
            pg.CLU_SHOWSEARCH = parSHOWSEARCH;
            if (pg.CLU_SHOWSEARCH == SHOWSEARCH.HIDE) pg.grp_search.IsVisible = false;
            pg.Refresh();
            NAVIGATION.PushModalAsync(pg);
            return pg.tcs.Task;
        }

        /// <summary>
        /// DataTable overload: the caller's own table is used, so Refresh adds missing columns to
        /// it and rewrites empty RENK values in place.
        /// </summary>
        public static Task<bool> EXEC(string parCAPTION, Xamarin.Forms.INavigation NAVIGATION, System.Data.DataTable parDATATABLE, string parSUBCAPTION = "", string parBOTTOMCAPTION = "", bool parGROUPING = false, pg_dlg_clu_simple.SHOWSEARCH parSHOWSEARCH = SHOWSEARCH.AUTO)
        {
            pg_dlg_clu_simple pg = new pg_dlg_clu_simple();
            pg.lbl_title.Text = parCAPTION; pg.SQLCODE = ""; pg.DT = parDATATABLE;
            pg.GROUPING = parGROUPING;
            if (parSUBCAPTION != "") { pg.lbl_subcaption.Text = parSUBCAPTION; pg.lbl_subcaption.IsVisible = true; }
            if (parBOTTOMCAPTION != "") { pg.lbl_bottomcaption.Text = parBOTTOMCAPTION; pg.lbl_bottomcaption.IsVisible = true; }
            pg.lstView.IsGroupingEnabled = parGROUPING;
            pg.CLU_SHOWSEARCH = parSHOWSEARCH;
            if (pg.CLU_SHOWSEARCH == SHOWSEARCH.HIDE) pg.grp_search.IsVisible = false;
            pg.Refresh();
            NAVIGATION.PushModalAsync(pg);
            return pg.tcs.Task;
        }

        /// <summary>
        /// Returning true suppresses the default back navigation, so closing always goes through
        /// backclicked and the task gets completed.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            backclicked();
            return true;
        }
        async void backclicked()
        {
            if (CLOSING) return; CLOSING = true;
            await Navigation.PopModalAsync(true);
            // The result is set only after the pop finishes, so the awaiting caller resumes with
            // the page already gone.
            tcs.SetResult(false); //Iptal Edildi                                                                       
        }

        public async void Refresh()
        {
            DataTable dt;
            if (DT == null)
                dt = leddb.DBQUERY(SQLCODE);
            else
                dt = DT;
            
            // Guarantees the columns read later, such as KOD, ISIM and RENK, exist even if the
            // source lacks them. Existing columns keep their own types.
            addfieldifnotexists(dt, "ID", typeof(Int32), null);
            addfieldifnotexists(dt, "KOD", typeof(string), null);
            addfieldifnotexists(dt, "ISIM", typeof(string), null);
            addfieldifnotexists(dt, "ACIKLAMA", typeof(string), null);
            addfieldifnotexists(dt, "ACIKLAMA2", typeof(string), null);
            addfieldifnotexists(dt, "KODRENK", typeof(String), null);
            addfieldifnotexists(dt, "ISIMRENK", typeof(String), null);
            addfieldifnotexists(dt, "ACIKLAMARENK", typeof(String), null);
            addfieldifnotexists(dt, "ACIKLAMA2RENK", typeof(String), null);
            addfieldifnotexists(dt, "DEGER", typeof(Double), null);
            addfieldifnotexists(dt, "RENK", typeof(string), null);

            if (GROUPING)
                rowlistgr = dt.TOLISTVIEWSOURCE("ISIM",true); // grup ortak kolon adı
            else
                rowlist = dt.TOLISTVIEWSOURCE();

            if (CLU_SHOWSEARCH == SHOWSEARCH.AUTO)
            {
                // For example, 19 rows hides the search box and 20 rows shows it.
                if (dt.Rows.Count < 20) grp_search.IsVisible = false;
                else grp_search.IsVisible = true;
            }

            // Any row whose RENK reads as empty is given the colour name "Transparent".
            for (int i = 0; i < dt.Rows.Count; i++) { if (dt.TOSTR(i, "RENK") == "") dt.Rows[i]["RENK"] = "Transparent"; }

            if (GROUPING)
            {
                lstView.ItemsSource = rowlistgr;
                // In grouped mode the label counts non-empty groups, not individual rows.
                lbl_rowcount.Text = rowlistgr.Count(x => x.Any()).ToString() + " Satır";
            }
            else
            {
                lstView.ItemsSource = rowlist;
                lbl_rowcount.Text = rowlist.Count.ToString()+" Satır";
            }
        }

        /// <summary>
        /// Matches column names with exact, case-sensitive comparison. defaultvalue is written only
        /// when the column is newly added; otherwise the new cells stay DBNull.
        /// </summary>
        public void addfieldifnotexists(DataTable dt, string fieldname, Type datatype, object defaultvalue = null)
        {
            bool bFound = false;
            for (int i = 0; i < dt.Columns.Count; i++) { if (dt.Columns[i].ColumnName == fieldname) { bFound = true; break; } }
            if (!bFound)
            {
                dt.Columns.Add(fieldname, datatype);
                if (defaultvalue != null) for (int i = 0; i < dt.Rows.Count; i++) dt.Rows[i][fieldname] = defaultvalue;
            }
        }

        private async void Edt_search_TextChanged(object sender, TextChangedEventArgs e) // ayarlanan süre bitiminde search yap
        {
            searchfilter_timer();
        }

        public async void searchfilter_timer()
        {
            // Example: typing "a" then "b" within a second sets TIMERINDEX to 1, then 2. When the
            // first timer fires it sees 1 ≠ 2 and does nothing; the second one filters. Returning
            // false makes each timer run only once.
            TIMERINDEX++;
            int timerindex = TIMERINDEX;
            Device.StartTimer(TimeSpan.FromSeconds(1), () => {
                if (timerindex != TIMERINDEX) return false;
                searchfilter();
                return false; 
            });
        }
        public async void searchfilter()
        {
            string src = edt_search.Text.TOSTR();
            // The query and each row's KOD and ISIM go through TOSEARCHSTR, so they are compared
            // in the same normalized form; a row matches if either field contains the query.
            src=src.TOSEARCHSTR();
                        
            lstView.BeginRefresh();

            if (GROUPING)
            {
                if (string.IsNullOrWhiteSpace(src))
                {
                    lstView.ItemsSource = rowlistgr;
                    int i = rowlistgr.Count(x => x.Any()); //grup sayısı
                    lbl_rowcount.Text = i.ToString() + " Satır";
                }
                else
                {
                    // Where is lazy, so ItemsSource receives a deferred query. A group is shown
                    // whole when at least one of its rows matches.
                    lstView.ItemsSource = rowlistgr.Where
                    (x => x.Any 
                    (p => p["KOD"].ToString().TOSEARCHSTR().Contains(src) || p["ISIM"].ToString().TOSEARCHSTR().Contains(src)));
                    // Uses the same predicate as the filter above, so the visible count matches
                    // what the list shows. Here subcount counts groups, not rows.
                    int subcount = rowlistgr.Count(x => x.Any(p => p["KOD"].ToString().TOSEARCHSTR().Contains(src) || p["ISIM"].ToString().TOSEARCHSTR().Contains(src))); //grup sayısı
                    int i = rowlistgr.Count(x => x.Any()); //grup sayısı
                    lbl_rowcount.Text = i.ToString() + " Satır / " + subcount.ToString()+ " Görünen";
                }
            }
            else
                if (string.IsNullOrWhiteSpace(src))
                {
                    lstView.ItemsSource = rowlist;
                    lbl_rowcount.Text = rowlist.Count.ToString() + " Satır";
                }
                else
                {
                    lstView.ItemsSource = rowlist.Where(i => i["KOD"].ToString().TOSEARCHSTR().Contains(src) || i["ISIM"].ToString().TOSEARCHSTR().Contains(src));
                    int subcount = rowlist.Count(i => i["KOD"].ToString().TOSEARCHSTR().Contains(src) || i["ISIM"].ToString().TOSEARCHSTR().Contains(src));
                    // Shows total rows followed by rows matching the query.
                    lbl_rowcount.Text = rowlist.Count.ToString() + " Satır / "+ subcount.ToString()+ " Görünen";
                }

            lstView.EndRefresh();
        }

        public static object GETRESULT(string FIELDNAME)
        {
            try
            {
                // Any exception, such as no selection yet or an unknown field name, is turned into
                // a null result.
                return SELECTION[FIELDNAME];
            }            
            catch 
            {
                return null;
            }
        }
        public static string GETRESULTSTR(string FIELDNAME)
        {
            return GETRESULT(FIELDNAME).TOSTR();
        }
        public static int GETRESULTINT(string FIELDNAME)
        {
            return GETRESULT(FIELDNAME).TOINT();
        }

        private async void LstView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (CLOSING) return; CLOSING = true;
            // SELECTION is stored before the pop and SetResult, so it is already readable when the
            // caller resumes on true.
            SELECTION = (e.Item as DataRow);
            await Navigation.PopModalAsync(true);
            tcs.SetResult(true); //SEÇİM TAMAM
        }
        private void Btn_back_Clicked(object sender, EventArgs e)
        {
            backclicked();
        }
    }
}
