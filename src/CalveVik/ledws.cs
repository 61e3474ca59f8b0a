using System;
using System.IO; 
using System.Net;
using System.Security.Cryptography;
using System.Xml;

namespace CalveVik
{
    /// <summary>
    /// Static SOAP client: one login, one shared parameter buffer, and error flags describing the
    /// last call. All of it is static, so concurrent calls share the flags and SVC_XML.
    /// </summary>
    class ledws
    {
        public static string DNO = "";
        public static string UDID = "";
        public static tLOGINRESULT LOGINRESULT = new tLOGINRESULT();

        /// <summary>
        /// When non-empty, each is joined with ":" in front of the key function, the token or the
        /// login user name.
        /// </summary>
        public static string WS_SPKEY = ""; 
        public static string WS_TOKENDB = "";
        public static string WS_LOGINSPKEY = "";

        public static string WS_SERVER = "http://ws1.example:5203/service.asmx";
        public static string WS_SERVERHOST = "ws1.example:5203";

        public static string WS_SERVER2 = "http://ws2.example:5203/service.asmx";
        public static string WS_SERVER2HOST = "ws2.example:5203";

        public static string WS_SERVER3 = "http://ws3.example:5203/service.asmx";
        public static string WS_SERVER3HOST = "ws3.example:5203";

        /// <summary>
        /// Reset at the start of every svcDOCALL and read by CALL and CALLASYNC once it returns.
        /// </summary>
        static bool WS_TOKENERROR = false;
        static bool WS_SQLERROR = false;
        static bool WS_CONNECTIONERROR = false;
        static string WS_ERRORMESSAGE = "";
        static string SVC_XML = "";

        #region " PUBLIC FUNCTIONS "
        public delegate void tSVC_GOTOLOGIN();
        public static tSVC_GOTOLOGIN SVC_GOTOLOGIN;

        /// <summary>
        /// Runs the blocking login on a pool thread, so the UI thread is not held during the HTTP
        /// round trip.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> LOGINASYNC(string LICENCENO, string USERNAME, string PASSWORD)
        {
            bool res = false;
            await System.Threading.Tasks.Task.Run(async () => res = LOGIN(LICENCENO, USERNAME, PASSWORD));
            return res;
        }

        /// <summary>
        /// Wraps whatever ADDPARAMETER, STARTNODE and ENDNODE built in a PAR root. The buffer is
        /// not cleared here.
        /// </summary>
        public static async System.Threading.Tasks.Task<System.Data.DataTable> CALLASYNC(string KEYFUNCTION)
        {
            string xPARAMETERXML = "<PAR>" + SVC_XML + "</PAR>";
            return await CALLASYNC(KEYFUNCTION, xPARAMETERXML);
        }

        /// <summary>
        /// On a connection, token or server error this shows an alert and returns null. A call that
        /// succeeds but carries no table also returns null, with no alert.
        /// </summary>
        public static async System.Threading.Tasks.Task<System.Data.DataTable> CALLASYNC(string KEYFUNCTION, string PARAMETER)
        {
            if (PARAMETER == "")
            {
                PARAMETER = "<PAR></PAR>";
            }

            System.Data.DataTable dt = null;

            await System.Threading.Tasks.Task.Run(async () => dt = CALL(KEYFUNCTION, PARAMETER));

            if (WS_CONNECTIONERROR)
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Sunucu Bağlantısı", "Web Servis Hatası!", "Tamam");
                return null;
            }
            if (WS_TOKENERROR)
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Anahtar Hatası", "Kullanıcı başka bir istemciden giriş yaptı. Sistemden çıkılıyor", "Tamam");
                // SVC_GOTOLOGIN has to be assigned by the app. While it is null the user only sees
                // a second alert and stays on the current page.
                if (ledws.SVC_GOTOLOGIN == null)
                {
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Fonksiyon Hatası", "SVC_GOTOLOGIN Set Edilmedi", "Tamam");
                }
                else
                {
                    ledws.SVC_GOTOLOGIN();
                }
                return null;
            }
            if (WS_SQLERROR)
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Sunucu Bağlantısı", WS_ERRORMESSAGE, "Tamam");
                return null;
            }
           
            return dt;
        }


        /// <summary>
        /// Stores the reply in LOGINRESULT; every later CALL sends its LICENCENO and TOKEN. On
        /// failure the licence and user name are blanked.
        /// </summary>
        public static bool LOGIN(string LICENCENO, string USERNAME, string PASSWORD)
        {
            try
            {

                ledws.LOGINRESULT = svcDOLOGIN(LICENCENO, USERNAME, PASSWORD);

                ledws.LOGINRESULT.LICENCENO = LICENCENO;
                ledws.LOGINRESULT.USERNAME = USERNAME;

            }
            catch (Exception ex)
            {
                ledws.LOGINRESULT.ERROR = true;
                ledws.LOGINRESULT.ERRORMESSAGE = "Sunucu bağlantı hatası. Internet erişiminizi kontrol edin. Hata:" + ex.Message;
                ledws.LOGINRESULT.LICENCENO = "";
                ledws.LOGINRESULT.USERNAME = "";

                return false;
            }

            if (ledws.LOGINRESULT.ERROR == true)
            {
                ledws.LOGINRESULT.LICENCENO = "";
                ledws.LOGINRESULT.USERNAME = "";

                return false;
            }
            else
            {
                return true;
            }
        }

        public static System.Data.DataTable CALL(string KEYFUNCTION)
        {
            string xPARAMETERXML = "<PAR>" + SVC_XML + "</PAR>";
            return CALL(KEYFUNCTION, xPARAMETERXML);
        }

        /// <summary>
        /// Blocks the calling thread for server probing plus the request itself, which can take up
        /// to 10 minutes. Returns the first table of the reply, or null on any error. The cause is
        /// left in the WS_ flags and WS_ERRORMESSAGE.
        /// </summary>
        public static System.Data.DataTable CALL(string KEYFUNCTION, string PARAMETER)
        {

            if (PARAMETER == "")
            {
                PARAMETER = "<PAR></PAR>";
            }

            tCALLRESULT res = new tCALLRESULT();
            try
            {
                res = svcDOCALL(ledws.LOGINRESULT.LICENCENO, ledws.LOGINRESULT.TOKEN, KEYFUNCTION, PARAMETER);
            }
            catch (Exception e)
            {

            }
            if (WS_TOKENERROR)
            {
                return null;  
            }
            if (WS_CONNECTIONERROR)
            {
                return null;
            }
            if (WS_SQLERROR)
            {
                return null;
            }

            try
            {
                // A reply with no tables also ends in null through the catch.
                return res.DATA.Tables[0];
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// LICENCENO and USERNAME are filled in by LOGIN, not read from the server reply.
        /// </summary>
        public struct tLOGINRESULT
        {
            public bool ERROR;
            public string ERRORMESSAGE;
            public string INFOMESSAGE;
            public string TOKEN;
            public string COMPANY;
            public string USER;
            public string USERNAME;
            public string IPADDRESS;
            public DateTime SERVERTIME;
            public string LASTLOGIN;
            public string LICENCENO;
            public int USERID;
        }

        public struct tCALLRESULT
        {
            public bool ERROR;
            public string ERRORMESSAGE;
            public bool TOKENERROR;
            public bool CONNECTIONERROR;
            public bool SQLERROR;
            public System.Data.DataSet DATA;
            public string IPADDRESS;
            DateTime TIMESTAMP;
        }

        #endregion " PUBLIC FUNCTIONS "

        #region "ADD PARAMETER FUNCTIONS "

        /// <summary>
        /// Call this before building the parameters of each new call, because neither CALL nor
        /// CALLASYNC clears the buffer.
        /// </summary>
        public static void CLEARPARAMETER()
        {
            ledws.SVC_XML = "";
        }

        /// <summary>
        /// Appends one element to SVC_XML, e.g. ("ADET", 3) gives &lt;ADET&gt;3&lt;/ADET&gt;. Null
        /// values and types not listed below are dropped without notice. Only string values are
        /// escaped; the element name goes in as given, so it must be a valid XML name.
        /// </summary>
        public static void ADDPARAMETER(string PARAMETERNAME, object VALUE)
        {
            if (VALUE == null) return;

            if (VALUE.GetType() == typeof(string))
            {
                ledws.SVC_XML = ledws.SVC_XML + "<" + PARAMETERNAME + ">" + System.Security.SecurityElement.Escape(VALUE.ToString()) + "</" + PARAMETERNAME + ">";
                return;
            }

            if (VALUE.GetType() == typeof(Int32) || VALUE.GetType() == typeof(Int64) || VALUE.GetType() == typeof(Int16) || VALUE.GetType() == typeof(byte))
            {
                ledws.SVC_XML = ledws.SVC_XML + "<" + PARAMETERNAME + ">" + VALUE.ToString() + "</" + PARAMETERNAME + ">";
                return;
            }

            if (VALUE.GetType() == typeof(double) || VALUE.GetType() == typeof(float) || VALUE.GetType() == typeof(decimal))
            {
                // A decimal comma becomes a dot, so the server reads the same number under any
                // culture: 12,5 is sent as 12.5.
                ledws.SVC_XML = ledws.SVC_XML + "<" + PARAMETERNAME + ">" + VALUE.ToString().Replace(",", ".") + "</" + PARAMETERNAME + ">";
                return;
            }

            if (VALUE.GetType() == typeof(DateTime))
            {
                // Month comes before day, and hours use the 24-hour clock.
                ledws.SVC_XML = ledws.SVC_XML + "<" + PARAMETERNAME + ">" + Convert.ToDateTime(VALUE).ToString("MM.dd.yyyy HH:mm:ss") + "</" + PARAMETERNAME + ">";
                return;
            }

            // Booleans are sent as 1 or 0.
            if (VALUE.GetType() == typeof(bool))
            {
                if (Convert.ToBoolean(VALUE) == true)
                {
                    ledws.SVC_XML = ledws.SVC_XML + "<" + PARAMETERNAME + ">1</" + PARAMETERNAME + ">";
                }
                else
                {
                    ledws.SVC_XML = ledws.SVC_XML + "<" + PARAMETERNAME + ">0</" + PARAMETERNAME + ">";
                }
                return;
            }

        }

        /// <summary>
        /// The caller must pair STARTNODE and ENDNODE with the same name. Names are neither checked
        /// nor escaped.
        /// </summary>
        public static void STARTNODE(string NODENAME)
        {
            ledws.SVC_XML = ledws.SVC_XML + "<" + NODENAME + ">";
        }

        public static void ENDNODE(string NODENAME)
        {
            ledws.SVC_XML = ledws.SVC_XML + "</" + NODENAME + ">";
        }

        #endregion "ADD PARAMETER FUNCTIONS "

        #region "PRIVATE FUNCTIONS "

        /// <summary>
        /// Last server found reachable (1 to 3) and when it was found. The year-2000 start forces a
        /// probe on first use.
        /// </summary>
        private static int SERVERNO = 1;
        private static DateTime LASTAVALIABLESERVERCHECKTIME = new DateTime(2000, 1, 1);



        /// <summary>
        /// Clears the flags first, so a stale error from the previous call is never read for this
        /// one.
        /// </summary>
        private static tCALLRESULT svcDOCALL(string LICENCEKEY, string TOKEN, string KEYFUNCTION, string PARAMETER)
        {
            ledws.WS_CONNECTIONERROR = false;
            ledws.WS_SQLERROR = false;
            ledws.WS_TOKENERROR = false;
            ledws.WS_ERRORMESSAGE = "";

            if (WS_SPKEY != "") KEYFUNCTION = WS_SPKEY + ":" + KEYFUNCTION;
            if (WS_TOKENDB != "") TOKEN = WS_TOKENDB + ":" + TOKEN;

            tCALLRESULT RES = new tCALLRESULT();

            string xresult = string.Empty;
            try
            {
                xresult = innerINVOKECALL(LICENCEKEY, TOKEN, KEYFUNCTION, PARAMETER);
            }
            catch (Exception ex)
            {
                WS_ERRORMESSAGE = "Sunucu Bağlantı Hatası";
                ledws.WS_CONNECTIONERROR = true;

                RES.ERROR = true;
                RES.ERRORMESSAGE = "Sunucu Bağlantı Hatası";
                RES.CONNECTIONERROR = true;

                return RES;
            }

            XmlDocument xml = new XmlDocument();
            // With no resolver, the reply cannot pull in external DTDs or entities.
            xml.XmlResolver = null;
            try
            {
                xml.LoadXml(xresult);
            }
            catch
            {
                ledws.WS_SQLERROR = true;
                WS_ERRORMESSAGE = "Sunucu Cevap Hatası";


                RES.ERROR = true;
                RES.ERRORMESSAGE = "Sunucu Cevap Hatası";
                RES.SQLERROR = true;
            }

            try
            {
                // ERROR and ERRORMESSAGE are kept only in the returned struct; CALL looks only at
                // the WS_ flags. A missing ERROR node reads as "", Convert.ToBoolean throws on it,
                // and the call is then treated as a decoding error.
                RES.ERROR = Convert.ToBoolean(xmlvalstrns(xml, "ns:CALLXMLResponse/ns:CALLXMLResult/ns:ERROR"));
                RES.ERRORMESSAGE = xmlvalstrns(xml, "ns:CALLXMLResponse/ns:CALLXMLResult/ns:ERRORMESSAGE");
                RES.IPADDRESS = xmlvalstrns(xml, "ns:CALLXMLResponse/ns:CALLXMLResult/ns:IPADRESS");

                RES.TOKENERROR = Convert.ToBoolean(xmlvalstrns(xml, "ns:CALLXMLResponse/ns:CALLXMLResult/ns:TOKENERROR"));

                // On a token error DATA stays null. The message is cleared because CALLASYNC shows
                // its own token alert.
                if (RES.TOKENERROR == true) {
                    WS_ERRORMESSAGE = "";
                    ledws.WS_TOKENERROR = true;
                    return RES;
                }

                System.IO.StringReader rd = new System.IO.StringReader(xmlvalstrns(xml, "ns:CALLXMLResponse/ns:CALLXMLResult/ns:DATAXML"));
                System.Data.DataSet DS = new System.Data.DataSet();
                // DATAXML has to carry an inline schema; ReadSchema takes the column types from
                // it.
                DS.ReadXml(rd, System.Data.XmlReadMode.ReadSchema);

                RES.DATA = DS;
            }
            catch (Exception ex)
            {
                WS_ERRORMESSAGE = "Veri Çözümleme Hatası";
                ledws.WS_SQLERROR = true;
                RES.ERROR = true;
                RES.SQLERROR = true;
                RES.ERRORMESSAGE = "Veri Çözümleme Hatası!";
                return RES;
            }

            return RES;

        }

        /// <summary>
        /// Unlike svcDOCALL, the field reads here are not guarded. A failed parse, or a missing
        /// SERVERTIME or USERID, throws FormatException, and LOGIN reports that as a connection
        /// error.
        /// </summary>
        private static tLOGINRESULT svcDOLOGIN(string LICENCENO, string USERNAME, string PASSWORD)
        {
            tLOGINRESULT RES = new tLOGINRESULT();
            string xresult = string.Empty;

            if (WS_LOGINSPKEY != "")
            {
                USERNAME = WS_LOGINSPKEY + ":" + USERNAME;
            }

            try
            {
                // DNO is sent in the VERSION element.
                xresult = innerINVOKELOGIN(LICENCENO, USERNAME, PASSWORD, ledws.DNO, ledws.UDID);
            }
            catch
            {
                RES.ERROR = true;
                RES.ERRORMESSAGE = "Sunucu Bağlantı Hatası";

                return RES;
            }

            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            try
            {
                xml.LoadXml(xresult);
            }
            catch
            {
                RES.ERROR = true;
                RES.ERRORMESSAGE = "Sunucu Cevap Hatası";
            }

            RES.ERROR = Convert.ToBoolean(xmlvalstrns(xml, "ns:LOGINResponse/ns:LOGINResult/ns:ERROR"));
            RES.ERRORMESSAGE = xmlvalstrns(xml, "ns:LOGINResponse/ns:LOGINResult/ns:ERRORMESSAGE");
            RES.INFOMESSAGE = xmlvalstrns(xml, "ns:LOGINResponse/ns:LOGINResult/ns:INFOMESSAGE");
            RES.TOKEN = xmlvalstrns(xml, "ns:LOGINResponse/ns:LOGINResult/ns:TOKEN");
            RES.COMPANY = xmlvalstrns(xml, "ns:LOGINResponse/ns:LOGINResult/ns:COMPANY");
            RES.USER = xmlvalstrns(xml, "ns:LOGINResponse/ns:LOGINResult/ns:USER");
            RES.IPADDRESS = xmlvalstrns(xml, "ns:LOGINResponse/ns:LOGINResult/ns:IPADDRESS");
            RES.SERVERTIME = Convert.ToDateTime(xmlvalstrns(xml, "ns:LOGINResponse/ns:LOGINResult/ns:SERVERTIME"));
            RES.LASTLOGIN = xmlvalstrns(xml, "ns:LOGINResponse/ns:LOGINResult/ns:LASTLOGIN");
            RES.USERID = Convert.ToInt32(xmlvalstrns(xml, "ns:LOGINResponse/ns:LOGINResult/ns:USERID"));

            return RES;
        }

        /// <summary>
        /// Picks a server, then posts the CALLXML envelope. The 600000 ms timeout is 10 minutes.
        /// Network exceptions propagate to svcDOCALL.
        /// </summary>
        private static string innerINVOKECALL(string LICENCEKEY, string TOKEN, string KEYFUNCTION, string PARAMETER)
        {
            string xSERVER = WS_SERVER;
            string xSERVERHOST = WS_SERVERHOST;

            int xSERVERNO = innerFINDAVALIABLESERVER();

            if (xSERVERNO == 2)
            {
                xSERVER = WS_SERVER2;
                xSERVERHOST = WS_SERVER2HOST;
            }
            else if (xSERVERNO == 3)
            {
                xSERVER = WS_SERVER3;
                xSERVERHOST = WS_SERVER3HOST;
            }

            System.Net.HttpWebRequest Req = (HttpWebRequest)System.Net.WebRequest.Create(xSERVER);

            Req.ProtocolVersion = HttpVersion.Version11; 
            // The Host header is taken from the paired *HOST field, so each URL and its host must
            // be changed together.
            Req.Host = xSERVERHOST;
            Req.ContentType = "text/xml;charset=\"utf-8\"";
            Req.Accept = "text/xml";
            Req.KeepAlive = true;
            Req.Method = "POST";
            Req.Timeout = 600000;


            XmlDocument xml = new System.Xml.XmlDocument();
            // PARAMETER goes into CDATA raw, so its markup reaches the server as XML. ADDPARAMETER
            // escapes ">" in string values, so those values cannot close the section early.
            xml.LoadXml(
@"<?xml version=""1.0"" encoding=""utf-8""?>
                <soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
                  <soap:Body>
                    <CALLXML xmlns=""http://tempuri.org/"">
                        <LICENCEKEY>" + System.Security.SecurityElement.Escape(LICENCEKEY) + @"</LICENCEKEY>
                        <TOKEN>" + System.Security.SecurityElement.Escape(TOKEN) + @"</TOKEN>
                        <KEYFUNCTION>" + System.Security.SecurityElement.Escape(KEYFUNCTION) + @"</KEYFUNCTION>
                        <PARAMETERXML><![CDATA[" + PARAMETER + @"]]></PARAMETERXML>
                    </CALLXML>
                  </soap:Body>
                </soap:Envelope>");

            using (Stream s = Req.GetRequestStream())
            {
                xml.Save(s);
            }

            using (WebResponse response = Req.GetResponse())
            {
                using (StreamReader rd = new StreamReader(response.GetResponseStream()))
                {
                    return rd.ReadToEnd();
                }
            }

        }

        /// <summary>
        /// No Timeout is set here, so the HttpWebRequest default of 100 seconds applies.
        /// </summary>
        private static string innerINVOKELOGIN(string LICENCEKEY, string USERNAME, string PASSWORD, string VERSION, string UDID)
        {
            string xSERVER = WS_SERVER;
            string xSERVERHOST = WS_SERVERHOST;

            int xSERVERNO = innerFINDAVALIABLESERVER();

            if (xSERVERNO == 2)
            {
                xSERVER = WS_SERVER2;
                xSERVERHOST = WS_SERVER2HOST;
            }
            else if (xSERVERNO == 3)
            {
                xSERVER = WS_SERVER3;
                xSERVERHOST = WS_SERVER3HOST;
            }


            System.Net.HttpWebRequest Req = (HttpWebRequest)System.Net.WebRequest.Create(xSERVER);

            Req.ProtocolVersion = HttpVersion.Version11;
            Req.Host = xSERVERHOST;
            Req.ContentType = "text/xml;charset=\"utf-8\"";
            Req.Accept = "text/xml";
            Req.KeepAlive = true;
            Req.Method = "POST";


            XmlDocument xml = new System.Xml.XmlDocument();
            xml.LoadXml(
@"<?xml version=""1.0"" encoding=""utf-8""?>
                <soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
                  <soap:Body>
                    <LOGIN xmlns=""http://tempuri.org/"">
                        <LICENCEKEY>" + System.Security.SecurityElement.Escape(LICENCEKEY) + @"</LICENCEKEY>
                        <USERNAME>" + System.Security.SecurityElement.Escape(USERNAME) + @"</USERNAME>
                        <PASSWORD>" + System.Security.SecurityElement.Escape(PASSWORD) + @"</PASSWORD>
                        <VERSION>" + System.Security.SecurityElement.Escape(VERSION) + @"</VERSION>
                        <UDID>" + System.Security.SecurityElement.Escape(UDID) + @"</UDID>
                    </LOGIN>
                  </soap:Body>
                </soap:Envelope>");

            using (Stream s = Req.GetRequestStream())
            {
                xml.Save(s);
            }

            using (WebResponse response = Req.GetResponse())
            {
                using (StreamReader rd = new StreamReader(response.GetResponseStream()))
                {
                    return rd.ReadToEnd();
                }
            }

        }

        private static string xmlvalstr(XmlDocument xml, string tag)
        {
            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xml.NameTable);
            xmlnsManager.AddNamespace("ns", "http://tempuri.org/");
            try
            {
                return xml.SelectNodes(tag, xmlnsManager).Item(0).InnerText;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Paths are relative to the SOAP body. A missing node, or a document that never loaded,
        /// gives "" instead of throwing. Callers that convert the value therefore get a
        /// FormatException instead.
        /// </summary>
        private static string xmlvalstrns(XmlDocument xml, string tag)
        {
            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xml.NameTable);
            xmlnsManager.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xmlnsManager.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
            xmlnsManager.AddNamespace("ns", "http://tempuri.org/");
            try
            {
                return xml.SelectSingleNode("/soap:Envelope/soap:Body/" + tag, xmlnsManager).InnerText;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Server 1 is always preferred. Only a fallback choice is cached, for 5 minutes, so while
        /// on server 1 every call probes it first. Example: with 1 down and 2 up, the first call
        /// probes 1 (up to 10 s) and then 2. Calls in the next 5 minutes go straight to 2, and
        /// after that 1 is tried again. If no server answers, 1 is returned and the check time is
        /// left unchanged.
        /// </summary>
        private static int innerFINDAVALIABLESERVER()
        {
            if (SERVERNO == 2 || SERVERNO == 3)
            {
                if ((DateTime.Now - LASTAVALIABLESERVERCHECKTIME).TotalMinutes < 5)
                {
                    if (SERVERNO == 2)
                    {
                        return SERVERNO;
                    }
                    else if (SERVERNO == 3)
                    {
                        return SERVERNO;
                    }
                }
            }

            try
            {

                if (innerCHECKSERVER(WS_SERVER, WS_SERVERHOST))
                {
                    LASTAVALIABLESERVERCHECKTIME = DateTime.Now;
                    SERVERNO = 1;
                    return 1;
                }
                else if (innerCHECKSERVER(WS_SERVER2, WS_SERVER2HOST))
                {
                    LASTAVALIABLESERVERCHECKTIME = DateTime.Now;
                    SERVERNO = 2;
                    return 2;
                }
                else if (innerCHECKSERVER(WS_SERVER3, WS_SERVER3HOST))
                {
                    LASTAVALIABLESERVERCHECKTIME = DateTime.Now;
                    SERVERNO = 3;
                    return 3;
                }
                else
                {
                    SERVERNO = 1;
                    return 1;
                }

            }
            catch (Exception ex)
            {
                SERVERNO = 1;
                return 1;
            }

        }

        /// <summary>
        /// Any 2xx answer counts as up, whatever its body. HTTP error codes make GetResponse throw,
        /// so they count as down, and so does no answer within 10 seconds.
        /// </summary>
        private static bool innerCHECKSERVER(string URL, string HOST)
        {
            try
            {

                System.Net.HttpWebRequest Req = (HttpWebRequest)System.Net.WebRequest.Create(URL);

                Req.ProtocolVersion = HttpVersion.Version11;
                Req.Host = HOST;
                Req.ContentType = "text/xml;charset=\"utf-8\"";
                Req.Accept = "text/xml";
                Req.KeepAlive = true;
                Req.Method = "POST";
                Req.Timeout = 10000;


                XmlDocument xml = new System.Xml.XmlDocument();
                xml.LoadXml(
@"<?xml version=""1.0"" encoding=""utf-8""?>
                <soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
                  <soap:Body>
                    <CHECK xmlns=""http://tempuri.org/"">
                    </CHECK>
                  </soap:Body>
                </soap:Envelope>");

                using (Stream s = Req.GetRequestStream())
                {
                    xml.Save(s);
                }

                using (WebResponse response = Req.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(response.GetResponseStream()))
                    {
                        rd.ReadToEnd();
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        #endregion "PRIVATE FUNCTIONS "
    }
}
