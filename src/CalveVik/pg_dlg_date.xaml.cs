/*
 * Shows a modal date picker: EXEC pushes the page and returns a task that completes with true on
 * OK or false on back once the page is popped, after which the chosen date is read through
 * GETRESULT.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace CalveVik
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class pg_dlg_date : ContentPage
	{

		public pg_dlg_date(string CAPTION, DateTime DEF)
		{
			InitializeComponent();
			lbl_caption.Text = CAPTION; 
			edt_date.Date = DEF.Date; 
		}


		/// <summary>
		/// Static, so it outlives the page; a cancelled dialog leaves the previously picked date in
		/// place.
		/// </summary>
		static DateTime RESULT = DateTime.Today;
		public TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
		bool CLOSING = false;

		public static Task<bool> EXEC(string CAPTION, DateTime DEF, INavigation NAVIGATION)
		{
			var page = new pg_dlg_date(CAPTION, DEF);
			NAVIGATION.PushModalAsync(page);
			return page.tcs.Task;
		}

		public static DateTime GETRESULT()
		{
			return RESULT;
		}

		async void Btn_ok_Clicked(object sender, EventArgs e)
		{
			// Stops a second tap from completing tcs twice, which SetResult would reject with an
			// exception.
			if (CLOSING) return; CLOSING = true;
			RESULT = edt_date.Date;
			await Navigation.PopModalAsync();
			tcs.SetResult(true);
		}
		async void Btn_back_Clicked(object sender, EventArgs e)
		{
			if (CLOSING) return; CLOSING = true;
			await Navigation.PopModalAsync();
			tcs.SetResult(false);
		}
		protected override bool OnBackButtonPressed()
		{
			Btn_back_Clicked(btn_back, null);
			// Returning true blocks the default pop, so the back handler does the pop and
			// completes the task with false.
			return true;
		}

	}
}
