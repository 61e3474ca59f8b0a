/*
 * Shows a modal page for choosing a date range and reports through a task whether the user
 * confirmed it. EXEC pushes the page and returns the task. Once the task gives true, GETRESULT1
 * and GETRESULT2 return the chosen dates from static fields that each later dialog overwrites.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CalveVik
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pg_dlg_dateinterval : ContentPage
    {
        private static DateTime RESULT1 = DateTime.Today;
        private static DateTime RESULT2 = DateTime.Today;
        public TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
        /// <summary>
        /// Guards against a second tap. Without it the page would pop twice and SetResult would
        /// throw on a task that has already completed.
        /// </summary>
        bool CLOSING = false;

        public pg_dlg_dateinterval(string CAPTION1, string CAPTION2, DateTime DATE1, DateTime DATE2)
        {
            InitializeComponent();

            lbl_caption1.Text = CAPTION1;
            edt_date1.Date = DATE1.Date;

            lbl_caption2.Text = CAPTION2;
            edt_date2.Date = DATE2.Date;
        }

        public static Task<bool> EXEC(string CAPTION1, string CAPTION2, DateTime DATE1, DateTime DATE2,
            INavigation NAVIGATION)
        {
            var page = new pg_dlg_dateinterval(CAPTION1, CAPTION2, DATE1, DATE2);

            // Not awaited, so the task returns at once and completes only when a button closes the
            // page.
            NAVIGATION.PushModalAsync(page);

            return page.tcs.Task;
        }

        public static DateTime GETRESULT1()
        {
            return RESULT1;
        }

        public static DateTime GETRESULT2()
        {
            return RESULT2;
        }


        private async void Btn_ok_Clicked(object sender, EventArgs e)
        {
            if (CLOSING) return; CLOSING = true;
            // Dates are stored only on OK, so cancelling keeps the earlier results.
            RESULT1 = edt_date1.Date;
            RESULT2 = edt_date2.Date;

            await Navigation.PopModalAsync();
            
            // Set after the pop, so the awaiting code resumes once the page is gone.
            tcs.SetResult(true);
        }

        private async void Btn_back_Clicked(object sender, EventArgs e)
        {
            if (CLOSING) return; CLOSING = true;
            await Navigation.PopModalAsync();

            tcs.SetResult(false);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true blocks the default back navigation, so the hardware back button acts
            // as cancel.
            Btn_back_Clicked(btn_back, null);
            return true;
        }
    }
}
