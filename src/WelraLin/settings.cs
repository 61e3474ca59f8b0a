/*
 * Holds application-wide static setting strings and builds an in-memory version history table.
 * Filling that table also sets the current version number, both here and in CalveVik.ledws.DNO, to
 * the last entry added.
 */
using System.Data;

namespace WelraLin
{
    public class settings
    {
        public static string APPCODE= "WELRALIN";
        public static string LICENCENO = "";
        public static string MAINPAGETITLE = "WelraLin";
        public static string LOGINTEXT = "WelraLin Araç Takip Sistemi";
        public static string WEBSITE = "http://www.fleet-tracking.example";
        public static string APPIMAGECODE = "splash_logo_led.png";
        public static string ONESIGNAL_APPID = "YOUR_ONESIGNAL_APP_ID";
    }

    class updatelog
    {
        /// <summary>
        /// Starts equal to the newest log entry, so SNO reads the same before and after the list is
        /// built.
        /// </summary>
        public static string SNO = "A1.0.22.0318";
        public static string UDID = "";
        public static DataTable DT = null;
        /// <summary>
        /// Replaces DT with a fresh two-column table on each call, so repeated calls don't
        /// duplicate rows. Entries are added oldest first because the last one added becomes SNO.
        /// </summary>
        public static void LOGLISTEOLUSTUR()
        {
            DT = new DataTable();
            DT.Columns.Add("SURUM");
            DT.Columns.Add("ACIKLAMA");
            LOG_EKLE("A1.0.20.0411", "İlk sürüm yayınlaması");
            LOG_EKLE("A1.0.21.0725", "Adres Bilgisi Eklendi");
            LOG_EKLE("A1.0.21.0729", "Geçmiş izleme arayüzüne tarih ve km seçimi eklendi");
            LOG_EKLE("A1.0.21.0820", "Balans sunucu bağlantıları eklendi");
            LOG_EKLE("A1.0.21.1011", "Hareket geçmişi için kaydırma kontrolü eklendi");
            LOG_EKLE("A1.0.21.1023", "Harita Görünüm Ayarlarına Büyük Araç Simgeleri seçeneği eklendi");
            LOG_EKLE("A1.0.21.1117", "Sıcaklık bilgisi eklendi");
            LOG_EKLE("A1.0.22.0318", "Araç grupları ve filtreleri eklendi");

        }
        /// <summary>
        /// DT starts null, so LOGLISTEOLUSTUR must create it before any row is added.
        /// </summary>
        private static void LOG_EKLE(string SURUMNO, string ACIKLAMA)
        {
            DT.Rows.Add(SURUMNO, ACIKLAMA);
            SNO = SURUMNO;
            CalveVik.ledws.DNO = SURUMNO;
        }
    }
}
