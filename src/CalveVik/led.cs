/*
 * Converts loosely typed values, such as DataTable cells and stored app properties, into strings,
 * ints, doubles, bools and dates, giving the caller's default on null, DBNull, a missing cell or a
 * failed conversion. It also folds Turkish letters for search and turns a DataTable into list-view
 * sources, either flat or grouped by a column. Further helpers wrap the app's stored properties
 * and its alert dialogs. A single-choice action sheet keeps static state: SINGLESELECT_CLEAR, then
 * SINGLESELECT_ADDITEM for each choice, then await SINGLESELECT_EXEC, then read the key or caption
 * of the pick.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CalveVik
{
    /// <summary>
    /// Rows that share one GROUPNAME, so a grouped list view can show the name as a header over its
    /// rows.
    /// </summary>
    public class GROUP : List<DataRow>
    {
        public string GROUPNAME { get; set; }
    }

    static class led
    {
        #region " DONUSUMLER "

        /// <summary>
        /// A null reference and a database null both count as missing, so each converter returns
        /// its default for either.
        /// </summary>
        static bool BOS(object O)
        {
            return O == null || O == DBNull.Value;
        }

        /// <summary>
        /// Any failure reading the cell gives null, which the table overloads then turn into their
        /// default. Such failures include a row index out of range, an unknown column or a null
        /// table.
        /// </summary>
        static object DEGER(DataTable DT, int ROW, string COL)
        {
            try
            {
                return DT.Rows[ROW][COL];
            }
            catch
            {
                return null;
            }
        }

        public static string TOSTR(this object O, string DEF = "")
        {
            if (BOS(O)) return DEF;
            return O.ToString();
        }
        public static string TOSTR(this DataTable DT, int ROW, string COL, string DEF = "")
        {
            return TOSTR(DEGER(DT, ROW, COL), DEF);
        }

        public static int TOINT(this object O, int DEF = 0)
        {
            if (BOS(O)) return DEF;
            try
            {
                // Text goes through double first so that "12.0" converts. Convert.ToInt32 then
                // rounds halves to even, so "2.5" gives 2 and "3.5" gives 4. Text that cannot be
                // read or does not fit in an int is caught below and gives DEF.
                if (O is string) return Convert.ToInt32(Convert.ToDouble(O, CultureInfo.InvariantCulture));
                return Convert.ToInt32(O);
            }
            catch
            {
                return DEF;
            }
        }
        public static int TOINT(this DataTable DT, int ROW, string COL, int DEF = 0)
        {
            return TOINT(DEGER(DT, ROW, COL), DEF);
        }

        public static double TODOUBLE(this object O, double DEF = 0)
        {
            if (BOS(O)) return DEF;
            try
            {
                return Convert.ToDouble(O, CultureInfo.InvariantCulture);
            }
            catch
            {
                return DEF;
            }
        }
        public static double TODOUBLE(this DataTable DT, int ROW, string COL, double DEF = 0)
        {
            return TODOUBLE(DEGER(DT, ROW, COL), DEF);
        }

        public static bool TOBOOL(this object O, bool DEF = false)
        {
            if (BOS(O)) return DEF;
            try
            {
                // Convert.ToBoolean reads only "True"/"False" text, so "1" and "0" are mapped
                // first. Other text such as "2" fails and gives DEF, while a number that is not a
                // string is true when it is non-zero.
                if (O is string && ((string)O == "1" || (string)O == "0")) return (string)O == "1";
                return Convert.ToBoolean(O, CultureInfo.InvariantCulture);
            }
            catch
            {
                return DEF;
            }
        }
        public static bool TOBOOL(this DataTable DT, int ROW, string COL, bool DEF = false)
        {
            return TOBOOL(DEGER(DT, ROW, COL), DEF);
        }

        public static DateTime TODATETIME(this object O, DateTime DEF = default(DateTime))
        {
            if (BOS(O)) return DEF;
            try
            {
                return Convert.ToDateTime(O, CultureInfo.InvariantCulture);
            }
            catch
            {
                return DEF;
            }
        }
        public static DateTime TODATETIME(this DataTable DT, int ROW, string COL, DateTime DEF = default(DateTime))
        {
            return TODATETIME(DEGER(DT, ROW, COL), DEF);
        }

        // arama için: küçük harf, Türkçe harfler katlanmış ("İSTANBUL" ile "istanbul" eşleşir)
        public static string TOSEARCHSTR(this string S)
        {
            if (S == null) return "";
            char[] C = S.ToCharArray();
            for (int i = 0; i < C.Length; i++)
            {
                // Each letter of the first string maps to the letter at the same index in the
                // second, so the two strings must stay aligned. Anything else is lower-cased
                // invariantly, so "IŞIK" becomes "isik".
                int k = "İIıŞşĞğÜüÖöÇç".IndexOf(C[i]);
                C[i] = k >= 0 ? "iiissgguuoocc"[k] : char.ToLowerInvariant(C[i]);
            }
            return new string(C);
        }

        public static List<DataRow> TOLISTVIEWSOURCE(this DataTable DT)
        {
            List<DataRow> LIST = new List<DataRow>();
            if (DT == null) return LIST;
            foreach (DataRow DR in DT.Rows) LIST.Add(DR);
            return LIST;
        }

        /// <summary>
        /// Groups keep the order in which each name first appears, unless SORT orders them
        /// ordinally (capitals before lower case, Turkish letters after ASCII). Rows keep table
        /// order inside a group. A null cell joins the group named "", and an unknown column name
        /// throws.
        /// </summary>
        public static List<GROUP> TOLISTVIEWSOURCE(this DataTable DT, string GROUPCOLUMN, bool SORT)
        {
            List<GROUP> LIST = new List<GROUP>();
            foreach (DataRow DR in TOLISTVIEWSOURCE(DT))
            {
                string NAME = TOSTR(DR[GROUPCOLUMN]);
                GROUP G = LIST.Find(x => x.GROUPNAME == NAME);
                if (G == null)
                {
                    G = new GROUP { GROUPNAME = NAME };
                    LIST.Add(G);
                }
                G.Add(DR);
            }
            if (SORT) LIST.Sort((a, b) => string.Compare(a.GROUPNAME, b.GROUPNAME, StringComparison.Ordinal));
            return LIST;
        }

        #endregion

        #region " PROPERTIES "

        public static string GETPROPERTYSTR(string KEY)
        {
            object O;
            return Application.Current.Properties.TryGetValue(KEY, out O) ? TOSTR(O) : "";
        }

        public static bool GETPROPERTYBOOL(string KEY)
        {
            object O;
            return Application.Current.Properties.TryGetValue(KEY, out O) && TOBOOL(O);
        }

        /// <summary>
        /// The value is in the dictionary at once, but the save to storage is started without being
        /// awaited, so the method returns before the value is persisted.
        /// </summary>
        public static void SAVEPROPERTY(string KEY, object VALUE)
        {
            Application.Current.Properties[KEY] = VALUE;
            Application.Current.SavePropertiesAsync();
        }

        #endregion

        #region " MESAJLAR "

        /// <summary>
        /// Takes the text before the title, the reverse of DisplayAlert's order; the task ends when
        /// the alert is dismissed.
        /// </summary>
        public static Task MESSAGE(string TEXT, string TITLE, string BUTTON)
        {
            return Application.Current.MainPage.DisplayAlert(TITLE, TEXT, BUTTON);
        }

        public static Task MESSAGEERROR(string TEXT)
        {
            return MESSAGE(TEXT, "Hata", "Tamam");
        }

        public static Task<bool> CONFIRMATION(string TEXT)
        {
            return Application.Current.MainPage.DisplayAlert("Onay", TEXT, "Evet", "Hayır");
        }

        #endregion

        #region " SINGLESELECT "

        /// <summary>
        /// Keys and captions are parallel lists, so index i of one matches index i of the other.
        /// SINGLESELECT_RESULT indexes both, with -1 meaning no choice. This state is static and
        /// shared by every caller, and items stay until SINGLESELECT_CLEAR removes them.
        /// </summary>
        static List<string> SINGLESELECT_KEYS = new List<string>();
        static List<string> SINGLESELECT_CAPTIONS = new List<string>();
        static int SINGLESELECT_RESULT = -1;

        public static void SINGLESELECT_CLEAR()
        {
            SINGLESELECT_KEYS.Clear();
            SINGLESELECT_CAPTIONS.Clear();
            SINGLESELECT_RESULT = -1;
        }

        public static void SINGLESELECT_ADDITEM(string KEY, string CAPTION)
        {
            SINGLESELECT_KEYS.Add(KEY);
            SINGLESELECT_CAPTIONS.Add(CAPTION);
        }

        // CANCEL: listeye "Vazgeç" düğmesi eklenir; seçim yapıldıysa true
        public static async Task<bool> SINGLESELECT_EXEC(string TITLE, bool CANCEL)
        {
            string SECIM = await Application.Current.MainPage.DisplayActionSheet(TITLE, CANCEL ? "Vazgeç" : null, null, SINGLESELECT_CAPTIONS.ToArray());
            // Cancel, a dismissed sheet (null) or any text not among the captions gives -1. With
            // duplicate captions IndexOf finds the first, so captions "A","B","A" with keys 1,2,3
            // return key 1 when the third is picked.
            SINGLESELECT_RESULT = SINGLESELECT_CAPTIONS.IndexOf(SECIM);
            return SINGLESELECT_RESULT >= 0;
        }

        public static string SINGLESELECT_GETRESULT()
        {
            // Gives "" until a successful SINGLESELECT_EXEC, and again after clearing or a
            // cancelled choice.
            return SINGLESELECT_RESULT >= 0 ? SINGLESELECT_KEYS[SINGLESELECT_RESULT] : "";
        }

        public static string SINGLESELECT_GETRESULTCAPTION()
        {
            return SINGLESELECT_RESULT >= 0 ? SINGLESELECT_CAPTIONS[SINGLESELECT_RESULT] : "";
        }

        #endregion
    }
}
