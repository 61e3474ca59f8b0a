/*
 * Login page that restores remembered credentials, keeps a persistent device id and sets the
 * web-service keys on construction. On submit it authenticates, opens a local database for that
 * licence and user, saves the credentials, registers the push-notification identity and opens the
 * main master-detail page. GOTOLOGIN is handed to ledws as the logout path: it clears remember-me,
 * withdraws push consent, and either creates a login page or pops back to the existing one.
 */
using System;
using CalveVik;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelraLin
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class pg_login : ContentPage
	{
		static bool REMEMBERME = false;
		/// <summary>
		/// Set by every construction and never reset, so GOTOLOGIN can tell whether a login page
		/// already sits under the main modal.
		/// </summary>
		static bool LOGINCREATED = false;
		public pg_login()
		{
			LOGINCREATED = true;			
			InitializeComponent();
			img_logo.Source = settings.APPIMAGECODE;
			if (settings.APPCODE == "WELRALIN")
			{
                img_logo.HeightRequest = 50;
                img_logo.WidthRequest = 50;
            }
			// Gives ledws this page's logout routine as its callback.
			ledws.SVC_GOTOLOGIN = GOTOLOGIN;
			lbl_surum.Text = "Sürüm : " + updatelog.SNO + " - " + settings.WEBSITE;
			lbl_appname.Text = settings.LOGINTEXT;
			// A licence number fixed in settings is shown nowhere, and the remembered licence is
			// only loaded while the field stays visible.
			if (settings.LICENCENO != "")
			{
				edt_licenceno.Text = settings.LICENCENO;
				edt_licenceno.IsVisible = false;
			}
			if (led.GETPROPERTYBOOL(settings.APPCODE+"_REMEMBERME"))
			{
				REMEMBERME = true;
				if (edt_licenceno.IsVisible) {
					edt_licenceno.Text = led.GETPROPERTYSTR(settings.APPCODE+"_REMEMBERME_LICENCENO");
                }
				edt_username.Text = led.GETPROPERTYSTR(settings.APPCODE + "_REMEMBERME_USERNAME");
				// Not awaited, so the password field may fill in after the constructor returns.
				LOADREMEMBEREDPASSWORD();
			}
			// The id is generated once and saved, so later launches reuse the same value.
			if (led.GETPROPERTYSTR(settings.APPCODE + "_UDID") == "")
			{
				updatelog.UDID = Guid.NewGuid().ToString();
				led.SAVEPROPERTY(settings.APPCODE + "_UDID", updatelog.UDID);
				ledws.UDID = updatelog.UDID;
			}
			else
			{
				updatelog.UDID = led.GETPROPERTYSTR(settings.APPCODE + "_UDID");
				ledws.UDID = updatelog.UDID;
			}
			ledws.WS_SPKEY = "filo.sp_lafgeneric_service";
			ledws.WS_LOGINSPKEY = "filo.sp_lafgeneric_service_login";
			ledws.WS_TOKENDB = "filo.ws_token";
			updatelog.LOGLISTEOLUSTUR();
		}
		public static void GOTOLOGIN()
		{
			led.SAVEPROPERTY(settings.APPCODE + "_REMEMBERME", false);
			Com.OneSignal.OneSignal.Current.UserDidProvidePrivacyConsent(false);
			Com.OneSignal.OneSignal.Current.RemoveExternalUserId();
			pg_main.TIMERWORK = false;
			// Without a login page, a new one is pushed; otherwise popping the main modal reveals
			// the login page beneath it.
			if (!LOGINCREATED)
				Application.Current.MainPage.Navigation.PushModalAsync(new pg_login());
            else
                pg_main.ME.Navigation.PopModalAsync();
		}

		async void Btn_ok_Clicked(object sender, EventArgs e)
		{
			if (edt_licenceno.Text == "" || edt_username.Text == "" || edt_password.Text == "")
			{
				await led.MESSAGE("Lisans No, Kullanıcı Adı veya Parola Boş Geçilemez", "Sistem", "Tamam");
				return;
			}
			btn_ok.IsEnabled = false;
			AI.IsVisible = true;
			AI.IsRunning = true;
			lbl_durum.Text = "Sunucuya Bağlanılıyor";
			lbl_durum.IsVisible = true;
			if (!await ledws.LOGINASYNC(edt_licenceno.Text,edt_username.Text, edt_password.Text))
			{
				AI.IsVisible = false;
				AI.IsRunning = false;
				lbl_durum.IsVisible = false;
				btn_ok.IsEnabled = true;
				await led.MESSAGEERROR(ledws.LOGINRESULT.ERRORMESSAGE);
                return;
			}
			lbl_durum.Text = "Yerel Veritabanı Hazırlanıyor";
			// The database name joins the app code, licence and user; for example "X", "12" and
			// "ali" give "X_DB_12_ali", one local database per account.
			if(!leddb.SETCONNECTION(settings.APPCODE + "_DB_" + ledws.LOGINRESULT.LICENCENO + "_" + ledws.LOGINRESULT.USERNAME))
			{
				await DisplayAlert("LED","Yerel Veritabanı Hazırlama Hatası!\n"+leddb.ERRORMSG,"Tamam");
				AI.IsRunning = false;
				lbl_durum.IsVisible = false;
				btn_ok.IsEnabled = true;
				return;
			}
			data.SISTEMTABLOOLUSTUR();
			AI.IsVisible = false;
			AI.IsRunning = false;
			lbl_durum.IsVisible = false;
			btn_ok.IsEnabled = true;
			// Remembered values are saved only after login and database setup have both succeeded.
			led.SAVEPROPERTY(settings.APPCODE + "_REMEMBERME", true);
			led.SAVEPROPERTY(settings.APPCODE + "_REMEMBERME_LICENCENO", edt_licenceno.Text);
			led.SAVEPROPERTY(settings.APPCODE + "_REMEMBERME_USERNAME", edt_username.Text);
			try
			{
				// If secure storage throws, the error is swallowed and the plain property keeps
				// its old value.
				await Xamarin.Essentials.SecureStorage.SetAsync(settings.APPCODE + "_REMEMBERME_PASSWORD", edt_password.Text);
				led.SAVEPROPERTY(settings.APPCODE + "_REMEMBERME_PASSWORD", "");
			}
			catch (Exception)
			{
			}
			Com.OneSignal.OneSignal.Current.UserDidProvidePrivacyConsent(true);
			// For licence "12" and user id 7 the external id is "12_7".
			Com.OneSignal.OneSignal.Current.SetExternalUserId(ledws.LOGINRESULT.LICENCENO+"_"+ledws.LOGINRESULT.USERID.ToString());
			await Navigation.PushModalAsync(new pg_main_masterdetail());
		}
		private async void LOADREMEMBEREDPASSWORD()
		{
			string key = settings.APPCODE + "_REMEMBERME_PASSWORD";
			try
			{
				string password = await Xamarin.Essentials.SecureStorage.GetAsync(key);
				// A password found only in plain properties is moved into secure storage and the
				// plain copy cleared.
				if (string.IsNullOrEmpty(password))
				{
					password = led.GETPROPERTYSTR(key);
					if (!string.IsNullOrEmpty(password))
					{
						await Xamarin.Essentials.SecureStorage.SetAsync(key, password);
						led.SAVEPROPERTY(key, "");
					}
				}
				// Text the user has already typed is not overwritten.
				if (string.IsNullOrEmpty(edt_password.Text))
					edt_password.Text = password ?? "";
			}
			catch (Exception)
			{
			}
		}
		private bool localdatabaseexists(string licenceno,string username)
		{
			// Looks in MyDocuments for a file with the same name that SETCONNECTION receives.
			if (System.IO.File.Exists(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
			   , settings.APPCODE+"_DB_" + licenceno+"_"+username)))
				return true;
			return false;
		}
	}
}
