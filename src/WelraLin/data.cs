/*
 * Creates the app's local tables through leddb and reads and writes the CONST key/value table.
 * Each run of CREATETABLE_ADDFIELD calls is followed by the CREATETABLE call for the table those
 * fields describe, so the two must stay together in that order. Values are stored as text; the
 * bool overloads use "1" and "0".
 */
using CalveVik;

namespace WelraLin
{
    class data
    {
        public static void SISTEMTABLOOLUSTUR()
        {
            leddb.CREATETABLE_ADDFIELD("KOD", "nvarchar(100)", true, false);
            leddb.CREATETABLE_ADDFIELD("DEGER", "nvarchar(500)");
            leddb.CREATETABLE("CONST", false);

            leddb.CREATETABLE_ADDFIELD("ID", "int", true, true);
            leddb.CREATETABLE_ADDFIELD("TARIHSAAT", "datetime");
            leddb.CREATETABLE_ADDFIELD("ROWCOUNT", "int");
            leddb.CREATETABLE("refreshlog", false);

            leddb.CREATETABLE_ADDFIELD("ID", "int", true, true);
            leddb.CREATETABLE_ADDFIELD("TARIHSAAT", "datetime");
            leddb.CREATETABLE_ADDFIELD("ARACID", "int");
            leddb.CREATETABLE_ADDFIELD("TIP", "nvarchar(10)");
            leddb.CREATETABLE_ADDFIELD("ACIKLAMA", "nvarchar(500)");
            leddb.CREATETABLE("bildirim", false);
        }

        public static string CONST_GETVALUE(string KEY, string DEF)
        {
            // Single quotes in the key are doubled so it can sit inside the SQL literal. When
            // DBQUERYSINGLE reports false, DEF is returned without reading a result.
            if (!leddb.DBQUERYSINGLE("SELECT DEGER FROM CONST WHERE KOD='" + KEY.Replace("'", "''") + "'"))
                return DEF;
            return leddb.GETRESULTSTR("DEGER", DEF);
        }

        public static bool CONST_GETVALUEBOOL(string KEY, bool DEF)
        {
            string VALUE = CONST_GETVALUE(KEY, "");
            // An absent or empty value gives DEF. Any other stored text except "1", such as
            // "true", reads as false.
            if (VALUE == "") return DEF;
            return VALUE == "1";
        }

        public static void CONST_SETVALUE(string KEY, string VALUE)
        {
            leddb.SAVE_INIT();
            leddb.SAVE_ADDVALUE("KOD", KEY);
            leddb.SAVE_ADDVALUE("DEGER", VALUE);
            // As with any SQLite INSERT OR REPLACE, an existing row is replaced only where the new
            // row conflicts with a unique key.
            leddb.DBEXECUTE("INSERT OR REPLACE INTO CONST (KOD, DEGER) VALUES (@KOD, @DEGER)");
        }

        public static void CONST_SETVALUE(string KEY, bool VALUE)
        {
            CONST_SETVALUE(KEY, VALUE ? "1" : "0");
        }
    }
}
