/*
 * Wraps one shared SQLite connection in static helpers. They run statements, load query results
 * into DataTables, and build INSERT, UPDATE, CREATE TABLE and ALTER TABLE text from field lists
 * built up beforehand. SETCONNECTION must run first, because every other helper uses CONN.
 * DBEXECUTE, DBQUERY and DBBULKINSERT reset ERROR, ERRORMSG and SQL and fill them on failure
 * instead of throwing, so callers check the return value and then those fields. Values queued with
 * SAVE_ADDVALUE are bound as @FIELDNAME parameters by the next DBEXECUTE, and DBQUERYSINGLE keeps
 * a first row for the GETRESULT family to read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CalveVik
{
    class leddb
    {
        // ReSharper disable once InconsistentNaming
        static SimpleAdo.Sqlite.SqliteConnection CONN = null;

        static System.Collections.Generic.List<string> CONNECTEDDATABASES = new List<string>();

        /// <summary>
        /// Last-call status, reset at the start of DBEXECUTE, DBQUERY and DBBULKINSERT and set in
        /// their catch blocks. Being static, it is shared by every caller, including the background
        /// tasks of the Async wrappers.
        /// </summary>
        public static bool ERROR = false;
        public static string ERRORMSG = "";
        /// <summary>
        /// Holds the failing statement text after a DBEXECUTE or DBQUERY error. DBBULKINSERT clears
        /// it but does not set it.
        /// </summary>
        public static string SQL = "";

        /// <summary>
        /// First row of the last DBQUERYSINGLE that found a row. A later empty or failed query
        /// leaves the earlier row in place, so callers should check DBQUERYSINGLE's result before
        /// reading GETRESULT.
        /// </summary>
        static DataRow QUERYSINGLE_RESULT;

        /// <summary>
        /// Resolves FILENAME under the user's documents folder, so "app.db" becomes
        /// &lt;MyDocuments&gt;/app.db. Any existing connection is closed and disposed first.
        /// Returns true whenever no exception escapes; a failing constructor throws to the caller.
        /// </summary>
        public static bool SETCONNECTION(string FILENAME)
        {
            
            string absName =
            System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), FILENAME);

            if (CONN != null)
            {
                CONN.SafeClose();
                CONN.Dispose();
            }

            CONN = new SimpleAdo.Sqlite.SqliteConnection(
                  absName, true, SimpleAdo.Sqlite.SqliteOpenFlags.ReadWrite, false);
            return true;
        }

        /// <summary>
        /// Runs SETCONNECTION on a thread-pool task and returns its result. The other Async
        /// wrappers do the same with no locking, so overlapping calls work on the same CONN and the
        /// same status fields.
        /// </summary>
        public static async Task<bool> SETCONNECTIONASYNC(string FILENAME)
        {
            bool res = false;
            await Task.Run(async () => { res = SETCONNECTION(FILENAME); });
            return res;
        }

        public static async Task<bool> DBEXECUTEASYNC(string SQLCODE)
        {
            bool res = false;
            await Task.Run(async () => { res = DBEXECUTE(SQLCODE); });
            return res;
        }

        /// <summary>
        /// Yields null on failure, just like DBQUERY.
        /// </summary>
        public static async Task<DataTable> DBQUERYASYNC(string SQLCODE)
        {
            DataTable res = null;
            await Task.Run(async () => { res = DBQUERY(SQLCODE); });
            return res;
        }

        public static async Task<bool> DBBULKINSERTASYNC(DataTable dt, string tablename)
        {
            bool res = false;
            await Task.Run(async () => { res = DBBULKINSERT(dt, tablename); });
            return res;
        }

        /// <summary>
        /// Runs a non-query statement after binding each queued SAVEITEMLIST entry as a parameter
        /// named "@" plus its field name. On any exception it shows an alert on the current main
        /// page, records the message and statement text, and returns false.
        /// </summary>
        public static bool DBEXECUTE(string SQLCODE)
        {

            ERROR = false;
            ERRORMSG = "";
            SQL = "";
            try
            {
                using (SimpleAdo.Sqlite.SqliteCommand cmd = new SimpleAdo.Sqlite.SqliteCommand(SQLCODE, CONN, false))
                {
                    try
                    {
                        // SAVE_EXECASYNC writes @FIELDNAME placeholders for items with a non-null
                        // VALUE, and these parameters fill them. Items queued by SAVE_ADDSQL are
                        // bound too, with a null value.
                        for (int i = 0; i < SAVEITEMLIST.Count; i++)
                            cmd.Parameters.Add(new SimpleAdo.Sqlite.SqliteParameter("@" + SAVEITEMLIST[i].FIELDNAME, SAVEITEMLIST[i].VALUE));
                        // Clearing here ties the bindings to this one statement, so a later
                        // unrelated DBEXECUTE carries none of them. If adding a parameter throws,
                        // the empty catch skips this Clear and the items stay queued.
                        SAVEITEMLIST.Clear();
                    }
                    catch
                    {

                    }

                    // The connection is opened right before execution, and this method does not
                    // close it afterwards.
                    CONN.SafeOpen();
                    cmd.ExecuteNonQuery();
                }

                return true;

            }
            catch (Exception e)
            {
                // The alert task is not awaited, so the method returns false without waiting for
                // the alert to be dismissed.
                Xamarin.Forms.Application.Current.MainPage.DisplayAlert("SQLite Hatası", e.Message, "Tamam");
                ERROR = true;
                ERRORMSG = "DBEXECUTEERR," + e.Message;
                SQL = SQLCODE;
                return false;
            }
        }

        /// <summary>
        /// Reads every row of the result into a new DataTable named SQLITE, or returns null and
        /// fills the status fields on failure. Each column's type comes from its declared SQLite
        /// type, and a query returning no rows still yields a table with its columns defined.
        /// </summary>
        public static DataTable DBQUERY(string SQLCODE)
        {

            ERROR = false;
            ERRORMSG = "";
            SQL = "";
            try
            {


                DataTable res = new DataTable("SQLITE");

                using (SimpleAdo.Sqlite.SqliteCommand cmd = new SimpleAdo.Sqlite.SqliteCommand(SQLCODE, CONN, false))
                {
                    CONN.SafeOpen();

                    using (SimpleAdo.Sqlite.SqliteDataReader dr = new SimpleAdo.Sqlite.SqliteDataReader(cmd, SimpleAdo.CommandBehavior.Default))
                    {
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            string colname = dr.GetColumnName(i);
                            // Compared exactly below, so any spelling other than the listed
                            // lowercase names, such as "varchar", yields an object column.
                            string type = dr.GetColumnDeclaredDataType(i, false);
                            try
                            {
                                // These names match what CREATETABLE_ADDFIELD and
                                // ALTERTABLE_ADDFIELD emit: int and bigint become integer (Int32
                                // here), nvarchar becomes text, and numeric becomes float
                                // (Double). bit and datetime pass through unchanged.
                                if (type == "text")
                                    res.Columns.Add(colname, typeof(string));
                                else if (type == "integer")
                                    res.Columns.Add(colname, typeof(Int32));
                                else if (type == "int")
                                    res.Columns.Add(colname, typeof(Int32));
                                else if (type == "float")
                                    res.Columns.Add(colname, typeof(Double));
                                else if (type == "datetime")
                                    res.Columns.Add(colname, typeof(DateTime));
                                else if (type == "bit")
                                    res.Columns.Add(colname, typeof(Boolean));
                                else
                                    res.Columns.Add(colname, typeof(object));
                            }
                            catch (Exception)
                            {
                                res.Columns.Add(colname, typeof(object));
                            }

                        }

                        

                        // Columns were added in reader order, so index i addresses the same column
                        // in dr and in newrow.
                        while (dr.Read())
                        {
                            DataRow newrow = res.NewRow();

                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                object o = dr[i];
                                try
                                {
                                    // A null reading leaves the cell at DBNull. A value the typed
                                    // column cannot hold is dropped by the empty catch and also
                                    // stays DBNull; for example, an integer of 3000000000 does not
                                    // fit an Int32 column.
                                    if (o != null)
                                        newrow[i] = o;
                                }
                                catch (Exception)
                                {

                                }
                            }

                            res.Rows.Add(newrow);
                        }
                    }
                }

                return res;

            }
            catch (Exception e)
            {
                ERROR = true;
                ERRORMSG = "DBQUERYERR," + e.Message;
                SQL = SQLCODE;
                return null;
            }
        }

        /// <summary>
        /// Inserts each row of dt into tablename with one parameterized INSERT per row, after
        /// dropping the columns of dt that the table lacks. The inserts are not wrapped in a
        /// transaction, so a failure partway leaves the earlier rows inserted.
        /// </summary>
        public static bool DBBULKINSERT(DataTable dt, string tablename)
        {
            // dt is changed in place, so the caller's table loses its unmatched columns. This also
            // runs DBQUERY, whose status is then reset by the lines below.
            dt = DBBULKINSERT_deletenonexistingcols(dt, tablename);
            ERROR = false;
            ERRORMSG = "";
            SQL = "";
            try
            {


                // For columns A and B this builds INSERT INTO T (A,B) VALUES (@col0,@col1);.
                // Parameter names come from column positions, not column names.
                String istq = "INSERT INTO " + tablename + " (";
                String colnames = "";
                String colvals = "";

                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (colnames != "") colnames += ",";
                    colnames += dt.Columns[i].ColumnName;
                    if (colvals != "") colvals += ",";
                    colvals += "@col" + i.ToString();
                }
                istq = istq + colnames + ") VALUES (" + colvals + ");";
                colnames = "";
                CONN.SafeOpen();

                // Each row gets a fresh command with the same text, and parameter @colj takes row
                // i's value in column j.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    using (SimpleAdo.Sqlite.SqliteCommand cmd = new SimpleAdo.Sqlite.SqliteCommand(istq, CONN, false))
                    {
                        for (int j = 0; j < dt.Columns.Count; j++)
                        {
                            cmd.Parameters.Add(new SimpleAdo.Sqlite.SqliteParameter("@col" + j.ToString(), dt.Rows[i][j]));
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                // Unlike DBEXECUTE and DBQUERY, this method closes the connection on success and
                // on failure. The next call reopens it with SafeOpen.
                CONN.SafeClose();
                return true;
            }
            catch (Exception e)
            {
                ERROR = true;
                ERRORMSG = "DBBULKINSERTERR," + e.Message;
                try
                {
                    CONN.SafeClose();
                }
                catch
                {

                }
                return false;
            }


        }

        /// <summary>
        /// Queries the table with a condition that matches nothing, only to learn its column names.
        /// It then walks dt's columns from last to first, so RemoveAt never shifts a column still
        /// to be checked. Names are compared exactly and case-sensitively. If the schema query
        /// fails, for example because the table is absent, dt comes back unchanged.
        /// </summary>
        static DataTable DBBULKINSERT_deletenonexistingcols(DataTable dt, string tablename)
        {
            DataTable dtsrc = leddb.DBQUERY("select * from " + tablename + " where 0=1 LIMIT 0");
            if (dtsrc == null) return dt;
            for (int c = dt.Columns.Count - 1; c >= 0; c--)
            {
                bool found = false;

                for (int i = 0; i < dtsrc.Columns.Count; i++)
                    if (dtsrc.Columns[i].ColumnName == dt.Columns[c].ColumnName)
                    {
                        found = true;
                        break;
                    }

                if (!found)
                {
                    dt.Columns.RemoveAt(c);
                }
            }


            return dt;
        }

        /// <summary>
        /// Runs SQLCODE and keeps its first row for GETRESULT, returning false for a failed or
        /// empty query. Disposing a DataTable does not clear its rows, so the kept DataRow can
        /// still be read.
        /// </summary>
        public static bool DBQUERYSINGLE(string SQLCODE)
        {
            DataTable dt = DBQUERY(SQLCODE);

            if (dt == null)
                return false;

            if (dt.Rows.Count == 0)
            {
                dt.Dispose();
                return false;
            }

            QUERYSINGLE_RESULT = dt.Rows[0];
            dt.Dispose();
            return true;
        }

        public static async Task<bool> DBQUERYSINGLEASYNC(string SQLCODE)
        {
            bool res = false;
            await Task.Run(async () => { res = DBQUERYSINGLE(SQLCODE); });
            return res;
        }

        /// <summary>
        /// Any failure gives null, including no row held yet or an unknown field name. A database
        /// NULL comes back as DBNull, not null.
        /// </summary>
        public static object GETRESULT(string FIELDNAME)
        {
            try
            {
                return QUERYSINGLE_RESULT[FIELDNAME];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// DEF is used only when o is null, because ToString then throws. DBNull gives an empty
        /// string, not DEF.
        /// </summary>
        public static string GETRESULTSTR(string FIELDNAME, string DEF = "")
        {
            object o = GETRESULT(FIELDNAME);
            try
            {
                return o.ToString();
            }
            catch
            {
                return DEF;
            }
        }

        /// <summary>
        /// Convert.ToBoolean maps null to false and a number to value != 0, so 1 gives true. DBNull
        /// or a string such as "1" throws, and the method returns DEF.
        /// </summary>
        public static bool GETRESULTBOOL(string FIELDNAME, bool DEF = false)
        {
            object o = GETRESULT(FIELDNAME);
            try
            {
                return Convert.ToBoolean(o);
            }
            catch
            {
                return DEF;
            }
        }

        /// <summary>
        /// Convert.ToInt32 gives 0 for null and rounds doubles to even, so 2.5 becomes 2. DBNull or
        /// an out-of-range value throws, and the method returns DEF.
        /// </summary>
        public static int GETRESULTINT(string FIELDNAME, int DEF = 0)
        {
            object o = GETRESULT(FIELDNAME);
            try
            {
                return Convert.ToInt32(o);
            }
            catch
            {
                return DEF;
            }
        }

        /// <summary>
        /// Same pattern as above: null converts to 0, while DBNull or an unparsable string returns
        /// DEF.
        /// </summary>
        public static double GETRESULTDOUBLE(string FIELDNAME, double DEF = 0)
        {
            object o = GETRESULT(FIELDNAME);
            try
            {
                return Convert.ToDouble(o);
            }
            catch
            {
                return DEF;
            }
        }
        /// <summary>
        /// A null o converts to DateTime.MinValue rather than failing. On a conversion failure it
        /// falls back to DEF converted to a DateTime, to the current time if DEF is null, and to
        /// today's midnight if DEF itself cannot be converted.
        /// </summary>
        public static DateTime GETRESULTDATETIME(string FIELDNAME, object DEF = null)
        {
            object o = GETRESULT(FIELDNAME);
            try
            {
                return Convert.ToDateTime(o);
            }
            catch
            {
                try
                {
                    if (DEF != null)
                        return Convert.ToDateTime(DEF);
                    return DateTime.Now;
                }
                catch
                {
                    return DateTime.Today;
                }
            }
        }

        /// <summary>
        /// Pending field/value pairs for the next save. It holds at most one entry per field name,
        /// kept in the order each name was first added.
        /// </summary>
        static List<tSAVEITEM> SAVEITEMLIST = new List<tSAVEITEM>();
        /// <summary>
        /// VALUE is bound as a parameter. VALUESQL is SQL text that SAVE_EXECASYNC writes straight
        /// into the statement when VALUE is null.
        /// </summary>
        struct tSAVEITEM
        {
            public string FIELDNAME;
            public object VALUE;
            public string VALUESQL;
        }
        /// <summary>
        /// Starts a new save by replacing the list, which discards entries queued by an earlier
        /// save that never reached DBEXECUTE.
        /// </summary>
        public static void SAVE_INIT()
        {
            SAVEITEMLIST = new List<tSAVEITEM>();
        }
        /// <summary>
        /// Queues a value for the field, replacing any earlier entry with the same name. The
        /// literal built below goes into VALUESQL: true becomes 1, and a null VALUE becomes NULL,
        /// which SAVE_EXECASYNC writes inline.
        /// </summary>
        public static void SAVE_ADDVALUE(string FIELDNAME, object VALUE)
        {
            tSAVEITEM ITEM = new tSAVEITEM();
            ITEM.FIELDNAME = FIELDNAME;
            ITEM.VALUE = VALUE;

            string esql;
            if (VALUE == null)
            {
                esql = "NULL";
            }
            else if (VALUE.GetType() == typeof(string))
                esql = "'" + VALUE.ToString() + "'";
            else if ((VALUE.GetType() == typeof(Int32)) || (VALUE.GetType() == typeof(Int16)) || (VALUE.GetType() == typeof(Int64)))
                esql = Convert.ToInt32(VALUE).ToString();
            else if (VALUE.GetType() == typeof(double))
                esql = Convert.ToDouble(VALUE).ToString().Replace(",", ".");
            else if (VALUE.GetType() == typeof(bool))
                esql = Convert.ToBoolean(VALUE) == true ? "1" : "0";
            else if (VALUE.GetType() == typeof(DateTime))
                esql = "'" + Convert.ToDateTime(VALUE).ToString("MM.dd.yyyy HH:mm:ss") + "'";
            else
                esql = "NULL";


            ITEM.VALUESQL = esql;

            // Linear search by exact, case-sensitive name. Replacing in place keeps the field's
            // original position.
            int curr = -1;
            for (int i = 0; i < SAVEITEMLIST.Count; i++)
            {
                if (SAVEITEMLIST[i].FIELDNAME == ITEM.FIELDNAME)
                {
                    curr = i;
                    break;
                }
            }

            if (curr == -1)
                SAVEITEMLIST.Add(ITEM);
            else
                SAVEITEMLIST[curr] = ITEM;
        }

        /// <summary>
        /// Queues raw SQL text for a field, such as CURRENT_TIMESTAMP, replacing any earlier entry
        /// of the same name. VALUE stays null, so SAVE_EXECASYNC inlines CODE instead of a
        /// parameter.
        /// </summary>
        public static void SAVE_ADDSQL(string FIELDNAME, string CODE)
        {
            tSAVEITEM ITEM = new tSAVEITEM();
            ITEM.FIELDNAME = FIELDNAME;
            ITEM.VALUE = null;
            ITEM.VALUESQL = CODE;
            int curr = -1;
            for (int i = 0; i < SAVEITEMLIST.Count; i++)
            {
                if (SAVEITEMLIST[i].FIELDNAME == ITEM.FIELDNAME)
                {
                    curr = i;
                    break;
                }
            }

            if (curr == -1)
                SAVEITEMLIST.Add(ITEM);
            else
                SAVEITEMLIST[curr] = ITEM;
        }

        /// <summary>
        /// ID 0 inserts a new row and returns its rowid, while any other ID updates the row with
        /// that ID and returns the ID. Every failure returns 0, so callers treat 0 as failure. The
        /// statement goes through DBEXECUTEASYNC, which binds the queue and then clears it.
        /// </summary>
        public static async Task<int> SAVE_EXECASYNC(string TABLENAME, int ID)
        {
            if (ID == 0)
            {
                string FIELDLIST = "";
                string VALUELIST = "";
                for (int i = 0; i < SAVEITEMLIST.Count; i++)
                {
                    if (FIELDLIST != "") FIELDLIST += ",";
                    FIELDLIST += SAVEITEMLIST[i].FIELDNAME + "\n";
                    if (VALUELIST != "") VALUELIST += ",";
                    // For NAME (value "x") and CREATED (SQL CURRENT_TIMESTAMP) this yields INSERT
                    // INTO T (NAME,CREATED) VALUES (@NAME,CURRENT_TIMESTAMP), with a line break
                    // after each item.
                    VALUELIST += (SAVEITEMLIST[i].VALUE == null ? SAVEITEMLIST[i].VALUESQL : "@" + SAVEITEMLIST[i].FIELDNAME) + "\n";
                }

                if (!await DBEXECUTEASYNC("INSERT INTO " + TABLENAME + " (" + FIELDLIST + ") VALUES (" + VALUELIST + ");"))
                    return 0;

                // last_insert_rowid reports the latest insert on the connection. This relies on no
                // other insert running on CONN between this call and the INSERT above.
                DataTable dtlastid = await DBQUERYASYNC("SELECT last_insert_rowid() as ID;");
                if (dtlastid == null)
                    return 0;


                if (dtlastid.Rows.Count == 0)
                {
                    dtlastid.Dispose();
                    return 0;
                }


                int newid = Convert.ToInt32(dtlastid.Rows[0]["ID"]);
                return newid;
            }
            else
            {
                string FIELDLIST = "";
                for (int i = 0; i < SAVEITEMLIST.Count; i++)
                {
                    if (FIELDLIST != "") FIELDLIST += ",";
                    FIELDLIST += SAVEITEMLIST[i].FIELDNAME + "=" + (SAVEITEMLIST[i].VALUE == null ? SAVEITEMLIST[i].VALUESQL : "@" + SAVEITEMLIST[i].FIELDNAME) + "\n";
                }
                // Example: UPDATE T SET NAME=@NAME WHERE ID=5;. The table needs a column named ID.
                bool b = await DBEXECUTEASYNC("UPDATE " + TABLENAME + " SET\n" + FIELDLIST + "\nWHERE ID=" + ID.ToString() + ";");

                if (b)
                    return ID;
                else
                    return 0;
            }



        }

        /// <summary>
        /// Returns DBEXECUTE's result, which is true even when no row matched.
        /// </summary>
        public static async Task<bool> DELETE_EXECASYNC(string TABLENAME, int ID)
        {
            return await DBEXECUTEASYNC("DELETE from " + TABLENAME + " where ID=" + ID.ToString() + ";");
        }

        /// <summary>
        /// Column definitions built up by CREATETABLE_ADDFIELD until CREATETABLE consumes and
        /// clears them.
        /// </summary>
        static System.Collections.Generic.List<string> CREATETABLE_FIELDLIST = new List<string>();
        /// <summary>
        /// Maps some type names: int and bigint to integer, any nvarchar(...) to text, and any
        /// numeric(...) to float; other names pass through. For example, ("ID","int",true,true)
        /// adds "ID integer PRIMARY KEY AUTOINCREMENT". SQLite accepts AUTOINCREMENT only on an
        /// INTEGER PRIMARY KEY column.
        /// </summary>
        public static void CREATETABLE_ADDFIELD(string FIELDNAME, string TYPE, bool PRIMARYKEY, bool AUTOINCREMENT)
        {
            if (TYPE == "int")
                TYPE = "integer";
            else if (TYPE == "bigint")
                TYPE = "integer";
            else if (TYPE == "bit")
                TYPE = "bit";
            else if (TYPE.StartsWith("nvarchar"))
                TYPE = "text";
            else if (TYPE.StartsWith("numeric"))
                TYPE = "float";
            else if (TYPE == "datetime")
                TYPE = "datetime";
            else if (TYPE == "uniqueidentifier")
                TYPE = "uniqueidentifier";

            string s = "";
            s = FIELDNAME + " " + TYPE;
            if (PRIMARYKEY) s += " PRIMARY KEY";
            if (AUTOINCREMENT) s += " AUTOINCREMENT";

            CREATETABLE_FIELDLIST.Add(s);
        }

        public static void CREATETABLE_ADDFIELD(string NAME, string TYPE)
        {
            CREATETABLE_ADDFIELD(NAME, TYPE, false, false);
        }

        /// <summary>
        /// Joins the queued definitions into CREATE TABLE IF NOT EXISTS, dropping the table first
        /// when DROP is set. The list is cleared before executing, so a failed create leaves no
        /// definitions for the next table. Without DROP, an existing table keeps its current
        /// columns.
        /// </summary>
        public static bool CREATETABLE(string TABLENAME, bool DROP)
        {
            string fldlist = "";

            for (int i = 0; i < CREATETABLE_FIELDLIST.Count; i++)
            {
                if (fldlist != "")
                    fldlist += ",\n";
                fldlist += CREATETABLE_FIELDLIST[i];
            }

            CREATETABLE_FIELDLIST.Clear();

            if (DROP)
                leddb.DBEXECUTE("DROP TABLE IF EXISTS " + TABLENAME);

            string sql = "CREATE TABLE IF NOT EXISTS " + TABLENAME + " (\n";
            sql = sql + fldlist + "\n)";

            return leddb.DBEXECUTE(sql);
        }

        /// <summary>
        /// Returns false both when the column already exists and when the ALTER fails. Only a
        /// failed DBEXECUTE sets ERROR, so ERROR tells the two cases apart. The type mapping is the
        /// same as in CREATETABLE_ADDFIELD.
        /// </summary>
        public static bool ALTERTABLE_ADDFIELD(string TABLENAME, string FIELDNAME, string TYPE)
        {
            if (SCHEMA_FIELDEXISTS(TABLENAME, FIELDNAME))
                return false;

            if (TYPE == "int")
                TYPE = "integer";
            else if (TYPE == "bigint")
                TYPE = "integer";
            else if (TYPE == "bit")
                TYPE = "bit";
            else if (TYPE.StartsWith("nvarchar"))
                TYPE = "text";
            else if (TYPE.StartsWith("numeric"))
                TYPE = "float";
            else if (TYPE == "datetime")
                TYPE = "datetime";
            else if (TYPE == "uniqueidentifier")
                TYPE = "uniqueidentifier";


            return leddb.DBEXECUTE("ALTER TABLE " + TABLENAME + " ADD " + FIELDNAME + " " + TYPE);
        }

        public static bool SCHEMA_FIELDEXISTS(string TABLENAME, string FIELDNAME)
        {

            // On success COUNT(*) yields exactly one row, so the count is read back through
            // QUERYSINGLE_RESULT. Doubling single quotes keeps a name containing ' inside its
            // literal.
            DBQUERYSINGLE("SELECT COUNT(*) AS CNTREC FROM pragma_table_info('" + (TABLENAME ?? "").Replace("'", "''") + "') WHERE name='" + (FIELDNAME ?? "").Replace("'", "''") + "'");
            int i = GETRESULTINT("CNTREC");
            if(i > 0)
                return true;

            return false;
        }
        public static bool SCHEMA_TABLEEXISTS(string TABLENAME)
        {
            // Matches a table of exactly that name in sqlite_master, with single quotes doubled as
            // above.
            DataTable dt = DBQUERY("SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + (TABLENAME ?? "").Replace("'", "''") + "';");
            if (dt.Rows.Count == 0)
            {
                dt.Dispose();
                return false;
            }
            else
            {
                dt.Dispose();
                return true;
            }
        }
    }
}
