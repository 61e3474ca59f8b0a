/*
 * Shows one day of track history: the vehicle's ID and ISIM come from row parROW of pg_main.ME.DT,
 * and the chosen day is both range ends, which are reset together before each reload.
 */
using System;

namespace WelraLin
{
    // tek günlük hareket geçmişi: çizim pg_trackhistory_multi'den, tarih seçimi pg_trackhistory_date ile
    public class pg_trackhistory : pg_trackhistory_multi
    {
        public pg_trackhistory(int parROW, DateTime parTARIH)
            : base(CalveVik.led.TOINT(pg_main.ME.DT, parROW, "ID"), CalveVik.led.TOSTR(pg_main.ME.DT, parROW, "ISIM"), parTARIH, parTARIH)
        {
        }

        protected override async void TARIHDEGISTIR()
        {
            await Navigation.PushModalAsync(new pg_trackhistory_date(ARACID, TARIH1, TARIHSECILDI));
        }

        void TARIHSECILDI(DateTime parTARIH)
        {
            TARIH1 = parTARIH;
            TARIH2 = parTARIH;
            load();
        }
    }
}
