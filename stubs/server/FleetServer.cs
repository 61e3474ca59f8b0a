// Stand-in for the fleet-tracking web service (service.asmx, SOAP as the app's ledws client speaks it) and the Google geocoder: HttpListener on 127.0.0.1, data in a fresh SQLite database per start.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace WelraLin.Server
{
    public class FleetServer
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Tempuri = "http://tempuri.org/";
        static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";

        HttpListener listener;
        string folder;
        string connectionString;

        /// <summary>Like "http://127.0.0.1:PORT/"; the SOAP endpoint is BaseUrl + "service.asmx".</summary>
        public string BaseUrl { get; private set; }
        /// <summary>The SQLite file of this run (table konum holds the positions).</summary>
        public string DatabasePath { get; private set; }

        public void Start(int port = 0)
        {
            if (listener != null) throw new InvalidOperationException("FleetServer is already started");
            folder = Path.Combine(Path.GetTempPath(), "welralin-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            DatabasePath = Path.Combine(folder, "fleet.db");
            connectionString = new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false, DefaultTimeout = 30 }.ToString();
            var now = DateTime.Now;
            Seeder.Build(connectionString, Seeder.Load(), new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second));

            for (int attempt = 0; ; attempt++)
            {
                int p = port != 0 ? port : FreePort();
                var l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + p + "/");
                try
                {
                    l.Start();
                }
                catch (HttpListenerException) when (port == 0 && attempt < 10)
                {
                    l.Close();
                    continue;
                }
                listener = l;
                BaseUrl = "http://127.0.0.1:" + p + "/";
                break;
            }
            var running = listener;
            Task.Run(() => AcceptLoop(running));
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        }

        void OnProcessExit(object sender, EventArgs e) => Stop();

        public void Stop()
        {
            var l = listener;
            listener = null;
            if (l == null) return;
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            try { l.Stop(); l.Close(); } catch (ObjectDisposedException) { }
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        static int FreePort()
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return port;
        }

        async Task AcceptLoop(HttpListener l)
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await l.GetContextAsync(); }
                catch (Exception) { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                string ip = ctx.Request.RemoteEndPoint?.Address.ToString() ?? "";
                if (ctx.Request.HttpMethod == "GET" && path.EndsWith("/maps/api/geocode/xml", StringComparison.OrdinalIgnoreCase))
                    Reply(res, 200, "application/xml; charset=UTF-8", Geocode(ctx.Request.QueryString["latlng"]));
                else if (ctx.Request.HttpMethod == "POST" && path.EndsWith("service.asmx", StringComparison.OrdinalIgnoreCase))
                {
                    string body;
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    Reply(res, 200, "text/xml; charset=utf-8", SoapCall(body, ip));
                }
                else
                    Reply(res, 404, "text/plain; charset=utf-8", "Not found");
            }
            catch (Exception ex)
            {
                try
                {
                    var fault = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message));
                    Reply(res, 500, "text/xml; charset=utf-8", Envelope(fault));
                }
                catch (Exception) { }
            }
            finally
            {
                try { res.Close(); } catch (Exception) { }
            }
        }

        static void Reply(HttpListenerResponse res, int status, string contentType, string text)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            res.StatusCode = status;
            res.ContentType = contentType;
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static string Envelope(XElement content) =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
                new XElement(Soap + "Body", content)).ToString(SaveOptions.DisableFormatting);

        static string Result(string operation, params (string Name, string Value)[] fields) =>
            Envelope(new XElement(Tempuri + (operation + "Response"),
                new XElement(Tempuri + (operation + "Result"), fields.Select(f => new XElement(Tempuri + f.Name, f.Value ?? "")))));

        string SoapCall(string body, string ip)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(body);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("soap", Soap.NamespaceName);
            if (!(doc.SelectSingleNode("/soap:Envelope/soap:Body/*", ns) is XmlElement op)) throw new InvalidDataException("SOAP body is empty");
            string Arg(string name) => op[name, Tempuri.NamespaceName]?.InnerText ?? op[name]?.InnerText ?? "";

            switch (op.LocalName)
            {
                case "CHECK":
                    return Result("CHECK", ("RESULT", "true"), ("SERVERTIME", Iso(DateTime.Now)));
                case "LOGIN":
                    return Login(Arg("LICENCEKEY"), Arg("USERNAME"), Arg("PASSWORD"), Arg("UDID"), ip);
                case "CALLXML":
                    return CallXml(Arg("LICENCEKEY"), Arg("TOKEN"), Arg("KEYFUNCTION"), Arg("PARAMETERXML"), ip);
                default:
                    throw new InvalidDataException("Unknown SOAP operation " + op.LocalName);
            }
        }

        static string Iso(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>"filo.ws_token:ABC" -> "ABC" (the prefix names the database procedure on the real service).</summary>
        static string AfterPrefix(string s)
        {
            s = (s ?? "").Trim();
            int i = s.LastIndexOf(':');
            return i >= 0 ? s.Substring(i + 1).Trim() : s;
        }

        SqliteConnection Open()
        {
            var c = new SqliteConnection(connectionString);
            c.Open();
            return c;
        }

        // ---------------------------------------------------------------- LOGIN

        string Login(string licence, string username, string password, string udid, string ip)
        {
            var now = DateTime.Now;
            string Refuse(string message) => Result("LOGIN", ("ERROR", "true"), ("ERRORMESSAGE", message), ("INFOMESSAGE", ""),
                ("TOKEN", ""), ("COMPANY", ""), ("USER", ""), ("IPADDRESS", ip), ("SERVERTIME", Iso(now)), ("LASTLOGIN", ""), ("USERID", "0"));

            using var c = Open();
            var lic = Db.One(c, "SELECT FIRMA FROM lisans WHERE LISANSNO = @p0", licence.Trim());
            if (lic == null) return Refuse("Lisans numarası geçersiz!");
            var user = Db.One(c, "SELECT * FROM kullanici WHERE KULLANICIADI = @p0 COLLATE NOCASE", AfterPrefix(username));
            if (user == null || Db.S(user, "PAROLA") != password) return Refuse("Kullanıcı adı veya parola hatalı!");

            string token = Guid.NewGuid().ToString().ToUpperInvariant();
            string last = Db.S(user, "SONGIRIS");
            string lastText = last == "" ? "" : Db.Parse(last).ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            Db.Exec(c, "UPDATE kullanici SET TOKEN = @p0, SONGIRIS = @p1, UDID = @p2 WHERE ID = @p3", token, Db.Fmt(now), udid, Db.I(user, "ID"));
            return Result("LOGIN", ("ERROR", "false"), ("ERRORMESSAGE", ""), ("INFOMESSAGE", "Hoş geldiniz, " + Db.S(user, "ADSOYAD")),
                ("TOKEN", token), ("COMPANY", Db.S(lic, "FIRMA")), ("USER", Db.S(user, "ADSOYAD")), ("IPADDRESS", ip),
                ("SERVERTIME", Iso(now)), ("LASTLOGIN", lastText), ("USERID", Db.I(user, "ID").ToString(CultureInfo.InvariantCulture)));
        }

        // ---------------------------------------------------------------- CALLXML

        class ParameterException : Exception { public ParameterException(string m) : base(m) { } }

        class Pars
        {
            readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public Pars(string xml)
            {
                // <PAR><NAME>value</NAME>…</PAR>, read as XML: markup in a value must come escaped
                XElement par;
                try { par = XElement.Parse(xml ?? ""); }
                catch (XmlException) { throw new ParameterException("PARAMETERXML"); }
                foreach (var e in par.Elements()) values[e.Name.LocalName] = e.Value;
            }

            public string Str(string name, string def = "") => values.TryGetValue(name, out var v) ? v : def;

            public int Int(string name, int def = 0)
            {
                if (!values.TryGetValue(name, out var v) || v.Trim() == "") return def;
                if (int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
                throw new ParameterException(name);
            }

            public DateTime Date(string name, DateTime def)
            {
                if (!values.TryGetValue(name, out var v) || v.Trim() == "") return def;
                if (DateTime.TryParseExact(v.Trim(), new[] { "MM.dd.yyyy HH:mm:ss", "MM.dd.yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" },
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
                if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
                throw new ParameterException(name);
            }
        }

        string CallXml(string licence, string token, string keyFunction, string parameterXml, string ip)
        {
            string CallResult(bool error, string message, bool tokenError, string data) => Result("CALLXML",
                ("ERROR", error ? "true" : "false"), ("ERRORMESSAGE", message), ("TOKENERROR", tokenError ? "true" : "false"),
                ("IPADRESS", ip), ("DATAXML", data));

            string function = AfterPrefix(keyFunction).ToUpperInvariant();
            using var c = Open();
            token = AfterPrefix(token);
            var user = token == "" ? null : Db.One(c, "SELECT k.* FROM kullanici k, lisans l WHERE k.TOKEN = @p0 AND l.LISANSNO = @p1", token, licence.Trim());
            if (user == null) return CallResult(true, "Oturum anahtarı geçersiz. Kullanıcı başka bir istemciden giriş yaptı.", true, "");

            int userId = Db.I(user, "ID");
            DataTable table;
            try
            {
                var p = new Pars(parameterXml);
                switch (function)
                {
                    case "GUNCELKONUM": table = GuncelKonum(c, p.Date("MAXTARIHSAAT", DateTime.MinValue)); break;
                    case "ONESIGNALUSERKAYDET":
                        Db.Exec(c, "UPDATE kullanici SET ONESIGNALUSER = @p0 WHERE ID = @p1", p.Str("ONESIGNALUSER"), userId);
                        table = Done(true, "");
                        break;
                    case "IZLEMELINKOLUSTUR": table = LinkCreate(c, userId, p.Int("ARACID"), p.Str("ZAMANSTR")); break;
                    case "IZLEMELINKLISTE": table = LinkList(c); break;
                    case "IZLEMELINKIPTAL":
                        table = Done(Db.Exec(c, "UPDATE izlemelink SET IPTAL = 1 WHERE ID = @p0", p.Int("ID")) > 0, "");
                        break;
                    case "KONUMGECMIS_GUNLISTE": table = DayList(c, p.Int("ARACID")); break;
                    case "KONUMGECMISCOKLU":
                        table = History(c, p.Int("ARACID"), p.Date("TARIH1", DateTime.Today), p.Date("TARIH2", DateTime.Today));
                        break;
                    case "ARACMESAFERAPOR": table = DistanceReport(c, p.Date("TARIH1", DateTime.Today), p.Date("TARIH2", DateTime.Today)); break;
                    case "ARACMESAFERAPOR_DETAY":
                        table = DistanceDetail(c, p.Int("ARACID"), p.Date("TARIH1", DateTime.Today), p.Date("TARIH2", DateTime.Today));
                        break;
                    case "BILDIRIMLISTE": table = Notifications(c, p.Int("ARACID"), p.Str("TOP", "TOP20"), p.Str("TIP").Trim()); break;
                    case "BILDIRIMARACLISTE": table = NotificationVehicles(c, userId); break;
                    case "BILDIRIMAYAROKU":
                        table = Table("ARACID:int,KULLANICIID:int,AYAR");
                        foreach (var r in Db.All(c, "SELECT * FROM bildirimayar WHERE ARACID = @p0 AND KULLANICIID = @p1",
                                     p.Int("ARACID"), p.Int("KULLANICIID", userId)))
                            table.Rows.Add(Db.I(r, "ARACID"), Db.I(r, "KULLANICIID"), Db.S(r, "AYAR"));
                        break;
                    case "BILDIRIMAYARYAZ":
                        Db.Exec(c, "INSERT OR REPLACE INTO bildirimayar (ARACID, KULLANICIID, AYAR) VALUES (@p0, @p1, @p2)",
                            p.Int("ARACID"), p.Int("KULLANICIID", userId), p.Str("AYAR"));
                        table = Done(true, "");
                        break;
                    case "PAROLADEGISTIR":
                        table = ChangePassword(c, user, p.Str("ESKIPAROLA"), p.Str("YENIPAROLA"));
                        break;
                    default:
                        return CallResult(true, "Tanımsız fonksiyon: " + function, false, "");
                }
            }
            catch (ParameterException ex)
            {
                return CallResult(true, "Parametre hatası: " + ex.Message, false, "");
            }
            return CallResult(false, "", false, DataXml(table));
        }

        static DataTable Table(string spec)
        {
            var t = new DataTable("Table");
            foreach (var column in spec.Split(','))
            {
                var parts = column.Split(':');
                Type type = (parts.Length > 1 ? parts[1] : "") switch
                {
                    "int" => typeof(int),
                    "bool" => typeof(bool),
                    "datetime" => typeof(DateTime),
                    "double" => typeof(double),
                    _ => typeof(string)
                };
                var dc = t.Columns.Add(parts[0], type);
                if (type == typeof(DateTime)) dc.DateTimeMode = DataSetDateTime.Unspecified;
            }
            return t;
        }

        static DataTable Done(bool ok, string message)
        {
            var t = Table("SONUC:bool,MESAJ");
            t.Rows.Add(ok, message);
            return t;
        }

        static string DataXml(DataTable table)
        {
            var ds = new DataSet("NewDataSet") { Locale = CultureInfo.InvariantCulture };
            table.Locale = CultureInfo.InvariantCulture;
            ds.Tables.Add(table);
            using var sw = new StringWriter(CultureInfo.InvariantCulture);
            ds.WriteXml(sw, XmlWriteMode.WriteSchema);
            return sw.ToString();
        }

        // ---------------------------------------------------------------- positions

        const string RecColumns = "SELECT TARIHSAAT, LAT, LNG, YUKSEKLIK, HIZ, KONTAK, GPSFIX, SICAKLIK, BAT, BATSARJ FROM konum WHERE ";

        static List<Rec> Recs(SqliteConnection c, string where, params object[] args)
        {
            var list = new List<Rec>();
            using var cmd = Db.Command(c, RecColumns + where, args);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var rec = new Rec
                {
                    T = Db.Parse(r.GetString(0)),
                    Fix = !r.IsDBNull(1) && !r.IsDBNull(2) && r.GetInt64(6) != 0,
                    Alt = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                    Speed = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                    On = !r.IsDBNull(5) && r.GetInt64(5) != 0,
                    Temp = r.IsDBNull(7) ? (int?)null : r.GetInt32(7),
                    Bat = r.IsDBNull(8) ? (int?)null : r.GetInt32(8),
                    Charging = !r.IsDBNull(9) && r.GetInt64(9) != 0
                };
                if (rec.Fix) { rec.Lat = r.GetDouble(1); rec.Lng = r.GetDouble(2); }
                list.Add(rec);
            }
            return list;
        }

        static List<Rec> RecsInRange(SqliteConnection c, int vehicle, DateTime from, DateTime to) =>
            Recs(c, "ARACID = @p0 AND TARIHSAAT >= @p1 AND TARIHSAAT < @p2 ORDER BY TARIHSAAT, ID", vehicle, Db.Fmt(from), Db.Fmt(to));

        // The app reads BOYLAM as the latitude and ENLEM as the longitude (new Position(BOYLAM/1e6, ENLEM/1e6)).
        static int Boylam(Rec r) => r == null ? 0 : (int)Math.Round(r.Lat * 1e6);
        static int Enlem(Rec r) => r == null ? 0 : (int)Math.Round(r.Lng * 1e6);

        static string Duration(TimeSpan t)
        {
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            var parts = new List<string>();
            if (t.Days > 0) parts.Add(t.Days + " Gün");
            if (t.Hours > 0) parts.Add(t.Hours + " Saat");
            if (t.Minutes > 0 || parts.Count == 0) parts.Add(t.Minutes + " Dakika");
            return string.Join(" ", parts);
        }

        /// <summary>Time of the first record of the vehicle's current run of records that do not match <paramref name="otherState"/>.</summary>
        static DateTime StateSince(SqliteConnection c, int vehicle, string otherState, DateTime last)
        {
            string before = Db.Scalar(c, "SELECT MAX(TARIHSAAT) FROM konum WHERE ARACID = @p0 AND TARIHSAAT <= @p1 AND (" + otherState + ")", vehicle, Db.Fmt(last)) as string;
            string first = Db.Scalar(c, "SELECT MIN(TARIHSAAT) FROM konum WHERE ARACID = @p0 AND TARIHSAAT > @p1 AND TARIHSAAT <= @p2", vehicle, before ?? "", Db.Fmt(last)) as string;
            return first == null ? last : Db.Parse(first);
        }

        DataTable GuncelKonum(SqliteConnection c, DateTime newerThan)
        {
            var t = Table("ID:int,KOD,ISIM,MARKA,MODEL,GRUP,ENLEM:int,BOYLAM:int,YUKSEKLIK:int,ARACDURUM,ARACDURUMKOD,HIZ:int,KONTAK:bool," +
                          "SICAKLIK:int,SIMGE,BAT:int,BATSARJ:bool,BATTARIHSAAT:datetime,TARIHSAAT:datetime");
            var now = DateTime.Now;
            foreach (var v in Db.All(c, "SELECT * FROM arac ORDER BY ID"))
            {
                int id = Db.I(v, "ID");
                var last = Recs(c, "ARACID = @p0 ORDER BY TARIHSAAT DESC, ID DESC LIMIT 1", id).FirstOrDefault();
                if (last == null || last.T <= newerThan) continue;
                var fixes = Recs(c, "ARACID = @p0 AND GPSFIX <> 0 AND LAT IS NOT NULL AND LNG IS NOT NULL ORDER BY TARIHSAAT DESC, ID DESC LIMIT 2", id);
                var fix = fixes.FirstOrDefault();

                string code, text, icon;
                if (last.Speed > 0 && last.On)
                {
                    code = "M";
                    text = "Hareket Halinde (" + last.Speed + " km/s)";
                    double heading = fixes.Count == 2 ? Geo.Bearing(fixes[1].Lat, fixes[1].Lng, fixes[0].Lat, fixes[0].Lng) : 0;
                    icon = "G_M" + ((int)Math.Round(heading / 30) % 12 * 30).ToString("000", CultureInfo.InvariantCulture);
                }
                else if (last.Speed > 0)
                {
                    code = "A";
                    text = "Kontaksız Hareket (" + last.Speed + " km/s)";
                    icon = "G_ALRM";
                }
                else if (last.On)
                {
                    code = "R";
                    text = "Rölantide (" + Duration(now - StateSince(c, id, "KONTAK = 0 OR HIZ > 0", last.T)) + ")";
                    icon = "G_STOP";
                }
                else
                {
                    code = "P";
                    text = "Park Halinde (" + Duration(now - StateSince(c, id, "KONTAK <> 0 OR HIZ > 0", last.T)) + ")";
                    icon = "G_GRAY";
                }
                if (!last.Fix)
                {
                    code = "K";
                    text = "Konum Alınamıyor, " + text;
                    icon = "G_ALRM";
                }

                object temp = Db.Scalar(c, "SELECT SICAKLIK FROM konum WHERE ARACID = @p0 AND SICAKLIK IS NOT NULL ORDER BY TARIHSAAT DESC, ID DESC LIMIT 1", id);
                var bat = Recs(c, "ARACID = @p0 AND BAT IS NOT NULL ORDER BY TARIHSAAT DESC, ID DESC LIMIT 1", id).FirstOrDefault();

                t.Rows.Add(id, Db.S(v, "KOD"), Db.S(v, "ISIM"), Db.S(v, "MARKA"), Db.S(v, "MODEL"), Db.S(v, "GRUP"),
                    Enlem(fix), Boylam(fix), fix?.Alt ?? 0, text, code, last.Speed, last.On,
                    temp == null || temp is DBNull ? -99 : Convert.ToInt32(temp, CultureInfo.InvariantCulture), icon,
                    bat == null ? DBNull.Value : (object)bat.Bat.Value, bat != null && bat.Charging,
                    bat == null ? DBNull.Value : (object)bat.T, last.T);
            }
            return t;
        }

        /// <summary>Per calendar day: whether the vehicle moved, and the km between its consecutive positions that day.</summary>
        static SortedDictionary<DateTime, (bool Moved, double Km)> Days(List<Rec> recs)
        {
            var days = new SortedDictionary<DateTime, (bool Moved, double Km)>();
            Rec prevFix = null;
            foreach (var r in recs)
            {
                var day = r.T.Date;
                days.TryGetValue(day, out var d);
                if (r.Speed > 0) d.Moved = true;
                if (r.Fix)
                {
                    if (prevFix != null && prevFix.T.Date == day) d.Km += Geo.Km(prevFix.Lat, prevFix.Lng, r.Lat, r.Lng);
                    prevFix = r;
                }
                days[day] = d;
            }
            return days;
        }

        static int Km(double km) => (int)Math.Round(km, MidpointRounding.AwayFromZero);

        DataTable DayList(SqliteConnection c, int vehicle)
        {
            var t = Table("TARIH:datetime,MESAFE:int");
            foreach (var d in Days(Recs(c, "ARACID = @p0 ORDER BY TARIHSAAT, ID", vehicle)).Where(d => d.Value.Moved).Reverse())
                t.Rows.Add(d.Key, Km(d.Value.Km));
            return t;
        }

        DataTable History(SqliteConnection c, int vehicle, DateTime from, DateTime to)
        {
            var t = Table("TARIHSAAT:datetime,ENLEM:int,BOYLAM:int,YUKSEKLIK:int,HIZ:int,KONTAK:bool,MESAFE:int");
            double km = 0;
            Rec prev = null;
            var recs = RecsInRange(c, vehicle, from.Date, to.Date.AddDays(1));
            if (!recs.Any(r => r.Speed > 0)) return t; // no movement in the range: no route
            foreach (var r in recs.Where(r => r.Fix))
            {
                if (prev != null) km += Geo.Km(prev.Lat, prev.Lng, r.Lat, r.Lng);
                prev = r;
                t.Rows.Add(r.T, Enlem(r), Boylam(r), r.Alt, r.Speed, r.On, Km(km));
            }
            return t;
        }

        DataTable DistanceReport(SqliteConnection c, DateTime from, DateTime to)
        {
            var t = Table("ID:int,KOD,ISIM,MARKAMODEL,MESAFE:int");
            foreach (var v in Db.All(c, "SELECT * FROM arac ORDER BY ID"))
            {
                int id = Db.I(v, "ID");
                int km = Days(RecsInRange(c, id, from.Date, to.Date.AddDays(1))).Where(d => d.Value.Moved).Sum(d => Km(d.Value.Km));
                t.Rows.Add(id, Db.S(v, "KOD"), Db.S(v, "ISIM"), Db.S(v, "MARKA") + " / " + Db.S(v, "MODEL"), km);
            }
            return t;
        }

        DataTable DistanceDetail(SqliteConnection c, int vehicle, DateTime from, DateTime to)
        {
            var t = Table("TARIH:datetime,MESAFE:int");
            foreach (var d in Days(RecsInRange(c, vehicle, from.Date, to.Date.AddDays(1))).Where(d => d.Value.Moved))
                t.Rows.Add(d.Key, Km(d.Value.Km));
            return t;
        }

        // ---------------------------------------------------------------- links, notifications, user

        DataTable LinkCreate(SqliteConnection c, int userId, int vehicle, string period)
        {
            var now = DateTime.Now;
            DateTime end;
            switch ((period ?? "").Trim().ToUpperInvariant())
            {
                case "15M": end = now.AddMinutes(15); break;
                case "30M": end = now.AddMinutes(30); break;
                case "1H": end = now.AddHours(1); break;
                case "3H": end = now.AddHours(3); break;
                case "6H": end = now.AddHours(6); break;
                case "12H": end = now.AddHours(12); break;
                case "24H": end = now.AddHours(24); break;
                case "T": end = now.Date.AddHours(23).AddMinutes(59).AddSeconds(59); break;
                default: throw new ParameterException("ZAMANSTR");
            }
            if (Db.One(c, "SELECT ID FROM arac WHERE ID = @p0", vehicle) == null) throw new ParameterException("ARACID");
            string udid = Guid.NewGuid().ToString("N");
            Db.Exec(c, "INSERT INTO izlemelink (UDID, ARACID, KULLANICIID, GONDERIMZAMAN, SONGECERLILIKZAMAN) VALUES (@p0, @p1, @p2, @p3, @p4)",
                udid, vehicle, userId, Db.Fmt(now), Db.Fmt(end));
            var t = Table("ID:int,UDID,SONGECERLILIKZAMAN:datetime");
            t.Rows.Add(Convert.ToInt32(Db.Scalar(c, "SELECT ID FROM izlemelink WHERE UDID = @p0", udid), CultureInfo.InvariantCulture), udid, Db.Parse(Db.Fmt(end)));
            return t;
        }

        DataTable LinkList(SqliteConnection c)
        {
            var t = Table("ID:int,UDID,GONDERIMZAMAN:datetime,SONGECERLILIKZAMAN:datetime,KULLANICI,ARAC,ARACID:int");
            foreach (var r in Db.All(c, "SELECT l.*, k.ADSOYAD, a.ISIM FROM izlemelink l LEFT JOIN kullanici k ON k.ID = l.KULLANICIID " +
                                        "LEFT JOIN arac a ON a.ID = l.ARACID WHERE l.IPTAL = 0 AND l.SONGECERLILIKZAMAN > @p0 ORDER BY l.GONDERIMZAMAN DESC, l.ID DESC",
                                        Db.Fmt(DateTime.Now)))
                t.Rows.Add(Db.I(r, "ID"), Db.S(r, "UDID"), Db.Parse(Db.S(r, "GONDERIMZAMAN")), Db.Parse(Db.S(r, "SONGECERLILIKZAMAN")),
                    Db.S(r, "ADSOYAD"), Db.S(r, "ISIM"), Db.I(r, "ARACID"));
            return t;
        }

        DataTable Notifications(SqliteConnection c, int vehicle, string top, string type)
        {
            var digits = Regex.Match(top ?? "", @"\d+");
            int limit = digits.Success ? Math.Clamp(int.Parse(digits.Value, CultureInfo.InvariantCulture), 1, 1000) : 20;
            var t = Table("ID:int,ARACID:int,TARIHSAAT:datetime,TIP,ISIM,KOD,ACIKLAMA");
            foreach (var r in Db.All(c, "SELECT b.*, a.ISIM, a.KOD FROM bildirim b LEFT JOIN arac a ON a.ID = b.ARACID " +
                                        "WHERE (@p0 = 0 OR b.ARACID = @p0) AND (@p1 = '' OR b.TIP = @p1) ORDER BY b.TARIHSAAT DESC, b.ID DESC LIMIT @p2",
                                        vehicle, type, limit))
                t.Rows.Add(Db.I(r, "ID"), Db.I(r, "ARACID"), Db.Parse(Db.S(r, "TARIHSAAT")), Db.S(r, "TIP"), Db.S(r, "ISIM"), Db.S(r, "KOD"), Db.S(r, "ACIKLAMA"));
            return t;
        }

        DataTable NotificationVehicles(SqliteConnection c, int userId)
        {
            var t = Table("ID:int,KOD,ISIM,MARKAMODEL,BILGI");
            foreach (var v in Db.All(c, "SELECT a.*, s.AYAR FROM arac a LEFT JOIN bildirimayar s ON s.ARACID = a.ID AND s.KULLANICIID = @p0 ORDER BY a.ID", userId))
            {
                // "TYPE=K0,C1,;TYPE=H0,N0,K08001800;" -> "K0|H0|"
                var info = new StringBuilder();
                foreach (var entry in Db.S(v, "AYAR").Split(';'))
                {
                    string e = entry.Trim();
                    if (!e.StartsWith("TYPE=", StringComparison.Ordinal)) continue;
                    string code = e.Substring(5).Split(',')[0].Trim();
                    if (code != "") info.Append(code).Append('|');
                }
                t.Rows.Add(Db.I(v, "ID"), Db.S(v, "KOD"), Db.S(v, "ISIM"), Db.S(v, "MARKA") + " / " + Db.S(v, "MODEL"), info.ToString());
            }
            return t;
        }

        static DataTable ChangePassword(SqliteConnection c, Dictionary<string, object> user, string oldPassword, string newPassword)
        {
            if (Db.S(user, "PAROLA") != oldPassword) return Done(false, "Eski parola hatalı!");
            if (string.IsNullOrWhiteSpace(newPassword)) return Done(false, "Yeni parola boş olamaz!");
            Db.Exec(c, "UPDATE kullanici SET PAROLA = @p0 WHERE ID = @p1", newPassword, Db.I(user, "ID"));
            return Done(true, "Parolanız değiştirildi.");
        }

        // ---------------------------------------------------------------- geocoder

        string Geocode(string latlng)
        {
            XElement Response(string status, params object[] content) => new XElement("GeocodeResponse", new XElement("status", status), content);
            string Text(XElement e) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + e.ToString();

            // Only latlng is read and the key in the query is ignored. Google's geocoder, by
            // contrast, refuses a request without a valid key with status REQUEST_DENIED.
            var parts = (latlng ?? "").Split(',');
            if (parts.Length != 2 ||
                !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) ||
                !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
                return Text(Response("INVALID_REQUEST"));

            using var c = Open();
            // Unlike Google, which can return several results with address components and more,
            // this returns at most one. That result is the row of table yer with the smallest
            // Geo.Km value from the requested point, given as a street_address with its ADRES and
            // coordinates. The answer is ZERO_RESULTS when that value is over 3 or the table is
            // empty.
            var best = Db.All(c, "SELECT * FROM yer")
                .Select(r => (Row: r, Km: Geo.Km(lat, lng, Db.D(r, "LAT"), Db.D(r, "LNG"))))
                .OrderBy(x => x.Km).FirstOrDefault();
            if (best.Row == null || best.Km > 3) return Text(Response("ZERO_RESULTS"));
            return Text(Response("OK", new XElement("result",
                new XElement("type", "street_address"),
                new XElement("formatted_address", Db.S(best.Row, "ADRES")),
                new XElement("geometry", new XElement("location",
                    new XElement("lat", Db.D(best.Row, "LAT").ToString(CultureInfo.InvariantCulture)),
                    new XElement("lng", Db.D(best.Row, "LNG").ToString(CultureInfo.InvariantCulture)))))));
        }
    }

    /// <summary>Small ADO helpers; parameters are @p0, @p1, ...; times are stored as 'yyyy-MM-dd HH:mm:ss' local time.</summary>
    static class Db
    {
        public static string Fmt(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        public static DateTime Parse(string s) =>
            DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
                ? t : DateTime.Parse(s, CultureInfo.InvariantCulture);

        public static SqliteCommand Command(SqliteConnection c, string sql, object[] args)
        {
            var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        public static int Exec(SqliteConnection c, string sql, params object[] args)
        {
            using var cmd = Command(c, sql, args);
            return cmd.ExecuteNonQuery();
        }

        public static object Scalar(SqliteConnection c, string sql, params object[] args)
        {
            using var cmd = Command(c, sql, args);
            return cmd.ExecuteScalar();
        }

        public static List<Dictionary<string, object>> All(SqliteConnection c, string sql, params object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            using var cmd = Command(c, sql, args);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.GetValue(i);
                rows.Add(row);
            }
            return rows;
        }

        public static Dictionary<string, object> One(SqliteConnection c, string sql, params object[] args) => All(c, sql, args).FirstOrDefault();

        public static string S(Dictionary<string, object> row, string name) =>
            row.TryGetValue(name, out var v) && v != null && !(v is DBNull) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";

        public static int I(Dictionary<string, object> row, string name) =>
            row.TryGetValue(name, out var v) && v != null && !(v is DBNull) ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : 0;

        public static double D(Dictionary<string, object> row, string name) =>
            row.TryGetValue(name, out var v) && v != null && !(v is DBNull) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0;
    }
}
