/*
 * A modal page edits one notification's settings: whether it is sent, which tone it plays, and an
 * optional daily time window. EXEC builds the page, fills its pickers from the codes passed in,
 * pushes it modally and returns a task that completes when the user leaves the page. Leaving
 * writes the chosen values into static fields, so a caller awaits the task and then reads
 * GETRESULT_GONDER, GETRESULT_SES and GETRESULT_ZAMAN. One audio player per page previews the
 * tones and is disposed on exit.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.SimpleAudioPlayer;
using Xamarin.Forms.Xaml;

namespace WelraLin
{
  [XamlCompilation(XamlCompilationOptions.Compile)]

  public partial class pg_settings_notf_detail : ContentPage
  {
    /// <summary>
    /// Completed with true only in Btn_back_Clicked; the IsCompleted check there keeps a second
    /// exit from setting it again.
    /// </summary>
    public TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

    ISimpleAudioPlayer PLAYER;
    /// <summary>
    /// Stays true while EXEC sets the tone picker's index, when PLAYER is not yet created, so the
    /// picker's change handler returns early instead of reading PLAYER.
    /// </summary>
    bool LOADING = true;
    /// <summary>
    /// These statics are shared by every page instance and keep the last saved values until the
    /// next exit overwrites them.
    /// </summary>
    static bool RESULT_GONDER = false;
    static string RESULT_SES = "N0";
    static string RESULT_ZAMAN = "";

    public pg_settings_notf_detail()
    {
      InitializeComponent();
    }

    public static Task<bool> EXEC(string ARACISIM, string ACIKLAMA, bool GONDER, string SES, string ZAMAN, string TIP, INavigation NAVIGATION)
    {

      pg_settings_notf_detail pg = new pg_settings_notf_detail();
      if (settings.APPCODE == "WELRALIN")
      {
        pg.btn_bildirimsesi_play.ImageSource = "btn_play_black.png";
      }


      pg.lbl_title.Text = ACIKLAMA;
      pg.lbl_aracisim.Text = ARACISIM;
      pg.chk_bildirimgonder.IsToggled = GONDER;

      pg.cmb_bildirimsesi.Items.Clear();
      pg.cmb_bildirimsesi.Items.Add("Ses Yok");
      pg.cmb_bildirimsesi.Items.Add("Kısa Ton 1");
      pg.cmb_bildirimsesi.Items.Add("Kısa Ton 2");
      pg.cmb_bildirimsesi.Items.Add("Kısa Ton 3");
      pg.cmb_bildirimsesi.Items.Add("Kısa Ton 4");
      pg.cmb_bildirimsesi.Items.Add("Alarm Ton 1");
      pg.cmb_bildirimsesi.Items.Add("Alarm Ton 2");
      pg.cmb_bildirimsesi.Items.Add("Alarm Ton 3");
      pg.cmb_bildirimsesi.Items.Add("Alarm Ton 4");
      pg.cmb_bildirimsesi.Items.Add("Alarm Ton 5");
      // When sending is off, the passed SES is replaced by a default chosen from TIP. For example,
      // TIP "G1" gives "A1" (index 5), and any other TIP gives "C1" (index 1).
      if (GONDER == false)
      {
        if (TIP == "K0" || TIP == "K1" || TIP == "H0" || TIP == "S0" || TIP == "S1" || TIP == "G2" || TIP == "G3") { SES = "C1"; }
        else if (TIP == "G1" || TIP == "G2") { SES = "A1"; }
        else { SES = "C1"; }
      }
      // The code-to-index mapping must follow the item order above and must mirror the
      // index-to-code mapping in Btn_back_Clicked. Unknown codes fall back to index 0.
      if (SES == "N0") { pg.cmb_bildirimsesi.SelectedIndex = 0; }
      else if (SES == "C1") { pg.cmb_bildirimsesi.SelectedIndex = 1; }
      else if (SES == "C2") { pg.cmb_bildirimsesi.SelectedIndex = 2; }
      else if (SES == "C3") { pg.cmb_bildirimsesi.SelectedIndex = 3; }
      else if (SES == "C4") { pg.cmb_bildirimsesi.SelectedIndex = 4; }
      else if (SES == "A1") { pg.cmb_bildirimsesi.SelectedIndex = 5; }
      else if (SES == "A2") { pg.cmb_bildirimsesi.SelectedIndex = 6; }
      else if (SES == "A3") { pg.cmb_bildirimsesi.SelectedIndex = 7; }
      else if (SES == "A4") { pg.cmb_bildirimsesi.SelectedIndex = 8; }
      else if (SES == "A5") { pg.cmb_bildirimsesi.SelectedIndex = 9; }
      else { pg.cmb_bildirimsesi.SelectedIndex = 0; }



      pg.cmb_zamanaraligi.Items.Clear();
      pg.cmb_zamanaraligi.Items.Add("Her Zaman Geçerli");
      pg.cmb_zamanaraligi.Items.Add("Şu Saatler Arasında Gönder");
      pg.cmb_zamanaraligi.Items.Add("Şu Saatler Arasında Gönderme");
      pg.cmb_zamanaraligi.SelectedIndex = 0;
      // Runs after index 0 is set, so a non-empty ZAMAN can move the picker to index 1 or 2.
      pg.zamanyorumla(ZAMAN);

      pg.cmb_geofence.Items.Clear();
      pg.cmb_geofence.Items.Add("Her Konumda Geçerli");
      pg.cmb_geofence.SelectedIndex = 0;

      // Called with null arguments so the groups' visibility matches the initial toggle state.
      pg.Chk_bildirimgonder_Toggled(pg.chk_bildirimgonder, null);

      pg.PLAYER = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
      pg.PLAYER.PlaybackEnded += pg.PLAYER_PlaybackEnded;

      pg.LOADING = false;
      // The push is not awaited, so the task is returned at once and completes only when the user
      // leaves.
      NAVIGATION.PushModalAsync(pg);

      return pg.tcs.Task;

    }

    /// <summary>
    /// Reads ZAMAN as one prefix letter followed by start and end times in HHmm form. For example,
    /// "K08301730" gives 08:30 to 17:30 with index 1, and "N…" gives index 2. A non-empty string
    /// shorter than nine characters makes Substring throw. Any other prefix sets the times but
    /// leaves index 0.
    /// </summary>
    private void zamanyorumla(string zaman)
    {
      if (zaman == "")
      {
        cmb_zamanaraligi.SelectedIndex = 0;
        return;
      }
      const int iBAS_1 = 1;
      const int iBAS_2 = 3;
      const int iBIT_1 = 5;
      const int iBIT_2 = 7;

      int s1 = CalveVik.led.TOINT(zaman.Substring(iBAS_1, 2));
      int d1 = CalveVik.led.TOINT(zaman.Substring(iBAS_2, 2));
      int s2 = CalveVik.led.TOINT(zaman.Substring(iBIT_1, 2));
      int d2 = CalveVik.led.TOINT(zaman.Substring(iBIT_2, 2));

      edt_zamanaraligi_saat1.Time = new TimeSpan(s1, d1, 0);
      edt_zamanaraligi_saat2.Time = new TimeSpan(s2, d2, 0);

      if (zaman.StartsWith("K")) { cmb_zamanaraligi.SelectedIndex = 1; }
      if (zaman.StartsWith("N")) { cmb_zamanaraligi.SelectedIndex = 2; }

    }

    public static bool GETRESULT_GONDER()
    {
      return RESULT_GONDER;
    }
    public static string GETRESULT_SES()
    {
      return RESULT_SES;
    }
    public static string GETRESULT_ZAMAN()
    {
      return RESULT_ZAMAN;
    }


    private void Btn_back_Clicked(object sender, EventArgs e)
    {
      if (tcs.Task.IsCompleted) { return; }
      RESULT_GONDER = chk_bildirimgonder.IsToggled;

      // If nothing is selected (index -1), no branch matches and RESULT_SES keeps its previous
      // value.
      if (cmb_bildirimsesi.SelectedIndex == 0) { RESULT_SES = "N0"; }
      else if (cmb_bildirimsesi.SelectedIndex == 1) { RESULT_SES = "C1"; }
      else if (cmb_bildirimsesi.SelectedIndex == 2) { RESULT_SES = "C2"; }
      else if (cmb_bildirimsesi.SelectedIndex == 3) { RESULT_SES = "C3"; }
      else if (cmb_bildirimsesi.SelectedIndex == 4) { RESULT_SES = "C4"; }
      else if (cmb_bildirimsesi.SelectedIndex == 5) { RESULT_SES = "A1"; }
      else if (cmb_bildirimsesi.SelectedIndex == 6) { RESULT_SES = "A2"; }
      else if (cmb_bildirimsesi.SelectedIndex == 7) { RESULT_SES = "A3"; }
      else if (cmb_bildirimsesi.SelectedIndex == 8) { RESULT_SES = "A4"; }
      else if (cmb_bildirimsesi.SelectedIndex == 9) { RESULT_SES = "A5"; }

      if (cmb_zamanaraligi.SelectedIndex == 0) { RESULT_ZAMAN = ""; }
      else
      {
        // Adding the TimeSpan to today's date lets the "HHmm" format apply. For example, 08:30 and
        // 17:30 with index 2 give "N08301730", the same form zamanyorumla reads.
        DateTime s1 = DateTime.Today + edt_zamanaraligi_saat1.Time;
        DateTime s2 = DateTime.Today + edt_zamanaraligi_saat2.Time;
        String s = s1.ToString("HHmm") + s2.ToString("HHmm");
        if (cmb_zamanaraligi.SelectedIndex == 1) { RESULT_ZAMAN = "K" + s; }
        if (cmb_zamanaraligi.SelectedIndex == 2) { RESULT_ZAMAN = "N" + s; }
      }


      // The player is disposed before the task completes, so the page's audio is released before
      // the caller resumes.
      PLAYER.Dispose();
      tcs.SetResult(true);
      Navigation.PopModalAsync(true);
    }

    /// <summary>
    /// The hardware back button goes through the same save path. Returning true stops the default
    /// pop, because Btn_back_Clicked already pops the page.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
      Btn_back_Clicked(btn_back, null);
      return true;
    }

    private void Chk_bildirimgonder_Toggled(object sender, ToggledEventArgs e)
    {
      grp_bildirimsesi.IsVisible = chk_bildirimgonder.IsToggled;
      grp_zamanaraligi.IsVisible = chk_bildirimgonder.IsToggled;
      grp_geofence.IsVisible = chk_bildirimgonder.IsToggled;
    }

    private void Btn_bildirimsesi_play_Clicked(object sender, EventArgs e)
    {
      // The button toggles between play and stop. The icon shows the action the next tap will
      // take, with a black variant when APPCODE is "WELRALIN".
      if (cmb_bildirimsesi.SelectedIndex == 0) { return; }

      if (PLAYER.IsPlaying)
      {
        if(settings.APPCODE=="WELRALIN")
        {
          btn_bildirimsesi_play.ImageSource = "btn_play_black.png";
        }
        else
        {
          btn_bildirimsesi_play.ImageSource = "btn_play.png";
        }

        PLAYER.Stop();
        return;
      }

      if (settings.APPCODE == "WELRALIN")
      {
        btn_bildirimsesi_play.ImageSource = "btn_stop_black.png";
      }
      else
      {
        btn_bildirimsesi_play.ImageSource = "btn_stop.png";
      }

      // Tone files are named after the lower-case code plus a platform extension. For example,
      // index 6 loads "a2.ogg", or "a2.caf" on iOS.
      string s = "ogg";
      if (Device.RuntimePlatform == Device.iOS) { s = "caf"; }

      if (cmb_bildirimsesi.SelectedIndex == 0) { return; }
      else if (cmb_bildirimsesi.SelectedIndex == 1) { PLAYER.Load("c1."+s); }
      else if (cmb_bildirimsesi.SelectedIndex == 2) { PLAYER.Load("c2."+s); }
      else if (cmb_bildirimsesi.SelectedIndex == 3) { PLAYER.Load("c3."+s); }
      else if (cmb_bildirimsesi.SelectedIndex == 4) { PLAYER.Load("c4."+s); }
      else if (cmb_bildirimsesi.SelectedIndex == 5) { PLAYER.Load("a1."+s); }
      else if (cmb_bildirimsesi.SelectedIndex == 6) { PLAYER.Load("a2." + s); }
      else if (cmb_bildirimsesi.SelectedIndex == 7) { PLAYER.Load("a3." + s); }
      else if (cmb_bildirimsesi.SelectedIndex == 8) { PLAYER.Load("a4." + s); }
      else if (cmb_bildirimsesi.SelectedIndex == 9) { PLAYER.Load("a5." + s); }



      PLAYER.Play();
    }

    /// <summary>
    /// Puts the play icon back when a tone ends on its own.
    /// </summary>
    private void PLAYER_PlaybackEnded(object sender, EventArgs e)
    {
      if (settings.APPCODE == "WELRALIN")
      {
        btn_bildirimsesi_play.ImageSource = "btn_play_black.png";
      }
      else
      {
        btn_bildirimsesi_play.ImageSource = "btn_play.png";
      }

    }

    /// <summary>
    /// Changing the tone stops any preview that is playing, so the icon never shows stop for a tone
    /// that is no longer selected.
    /// </summary>
    private void Cmb_bildirimsesi_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (LOADING) { return; }
      if (PLAYER.IsPlaying)
      {
        PLAYER.Stop();
        if (settings.APPCODE == "WELRALIN")
        {
          btn_bildirimsesi_play.ImageSource = "btn_play_black.png";
        }
        else
        {
          btn_bildirimsesi_play.ImageSource = "btn_play.png";
        }

      }
    }

    private void Btn_zamanaraligi_saat_Clicked(object sender, EventArgs e)
    {

    }

    private void Cmb_zamanaraligi_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Index 0 means no time window, so both time rows are collapsed to zero height. The other
      // choices show them at 60.
      if (cmb_zamanaraligi.SelectedIndex == 0)
      {
        row_saat1.Height = 0;
        row_saat2.Height = 0;
        return;
      }
      else
      {
        row_saat1.Height = 60;
        row_saat2.Height = 60;
      }
    }
  }

}
