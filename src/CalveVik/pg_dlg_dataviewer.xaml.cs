/*
 * Shows a DataTable in a modal page as a list with one text item per row, and reports when the
 * page closes through a task. OPEN builds the page, pushes it modally and returns the page's
 * tcs.Task. Both the hardware back button and btn_back pop the page, then complete that task with
 * false. CLOSING makes sure the close path runs once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalveVik
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_dlg_dataviewer : ContentPage
    {
        List<DataRow> rowlist;
        public TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
        bool CLOSING = false;

        public pg_dlg_dataviewer(DataTable DT)
        {
            InitializeComponent();


            DataTable _DT = new DataTable("TABLE");
            _DT.Columns.Add("ROWSTR", typeof(string));

            // A null table gives no items, only the label text.
            if (DT == null) { lbl_alttoplam.Text = "Tablo Yok!"; }
            else if (DT.Rows.Count == 0)
            {
                // With no rows, one item lists the column names, one per line.
                string SS = "";
                for (int I = 0; I < DT.Columns.Count; I++)
                {
                    if (SS != "") { SS += "\n"; }
                    SS += DT.Columns[I].ColumnName;
                }
                _DT.Rows.Add(SS);
                lbl_alttoplam.Text = "0 Satır";
            }
            else
            {
                for (int I = 0; I < DT.Rows.Count; I++)
                {
                    // For row 0 with columns A and B, the item reads "Row : 0", then "A : value",
                    // then "B : value", each on its own line.
                    string ROW = "Row : " + I.ToString() + "\n";
                    string COLS = "";
                    for (int J = 0; J < DT.Columns.Count; J++)
                    {
                        if (COLS != "") { COLS += "\n"; }
                        COLS = COLS + DT.Columns[J].ColumnName + " : " + led.TOSTR(DT.Rows[I][J], "NULL");
                    }
                    ROW += COLS;
                    _DT.Rows.Add(ROW);
                }
                lbl_alttoplam.Text = _DT.Rows.Count.ToString() + " Satır";
            }

            rowlist = led.TOLISTVIEWSOURCE(_DT);
            lstView.ItemsSource = rowlist;
        }
        protected override bool OnBackButtonPressed()
        {
            Btn_back_Clicked(btn_back, null);
            // Returning true cancels the default back navigation, so closing always goes through
            // Btn_back_Clicked.
            return true;
        }
        private async void Btn_back_Clicked(object sender, EventArgs e)
        {
            // A second call would call SetResult again, which throws on a completed task source.
            if (CLOSING) return; CLOSING = true;
            await this.Navigation.PopModalAsync();
            // The task completes only after the pop finishes, so the caller resumes once the page
            // is gone.
            tcs.SetResult(false);
        }

        public static Task<bool> OPEN(DataTable DT, INavigation NAVIGATION)
        {
            pg_dlg_dataviewer page = new pg_dlg_dataviewer(DT);
            // The push is not awaited here; callers wait on the returned task until the page
            // closes.
            NAVIGATION.PushModalAsync(page);
            return page.tcs.Task;
        }

    }
}
