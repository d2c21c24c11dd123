/*
 * Sends CFDI XML and cancellation requests as HTTP POSTs to a stamping web service and turns each
 * reply into out values plus a string result. The ws_ methods return an empty string on success
 * and the error text otherwise, so callers must test that result before trusting the out
 * parameters; cancela_uuid instead returns the reply body and reports transmission failures
 * through err. Stamping runs through a chain of ws_rest overloads ending in one HTTP call. The
 * richest overload then reads attributes from the returned stamp with get_xml and str_dt and
 * merges the stamp into the original XML with add_timbre. get_respuesta lets non-200 replies be
 * read like normal ones, and file_bytes loads key and certificate files for cancellation.
 */
using System;
using System.Security;
using System.Text;
using System.Net;
using System.Web;
using System.IO;

namespace lib_rest2
{
    public class CfdiRestService
    {
        public static string host1 = "ws.comercio-digital.mx";
        /// <summary>
        /// Second host name of the same kind; choosing a host is left to the caller.
        /// </summary>
        public static string host2 = "pruebas.comercio-digital.mx";
        /**
         * 
         * @param   xml1            Xml para timbrar
         *
         * @param   xml_tim         variable donde depositara el xml timbrado
         *
         * @param   cadena          variable donde clientes con plan de costo nuevo recibiran
         *                          la cadena costebase64 que indica al cliente cuanto le
         *                          costo esta operacion
         *
         * @param   saldo           saldo del cliente
         *
         */

        public static string ws_rest(string host, string rfc, string pwd, string xml1, out string xml_tim, out string cadena, out int saldo, out string xml_timbrado, out string uuid, out DateTime fecha_timbre, out string sello_sat, out string serie_sat)
        {
            // Stamps without test mode: es_prueba is false, so no tipo=PRUEBA query argument is
            // added.
            return ws_rest(host, rfc, pwd, xml1, out xml_tim, out cadena, out saldo, out xml_timbrado, out uuid, out fecha_timbre, out sello_sat, out serie_sat, false);
        }

        public static string ws_rest(string host, string rfc, string pwd, string xml1, out string xml_tim, out string cadena, out int saldo, out string xml_timbrado, out string uuid, out DateTime fecha_timbre, out string sello_sat, out string serie_sat, bool es_prueba)
        {
            // Outputs get defaults first because an out parameter must be assigned on every path,
            // including the early return on error; a caller that ignores the result sees empty
            // strings and the year-1900 sentinel date.
            uuid = "";
            fecha_timbre = new DateTime(1900, 1, 1);
            sello_sat = "";
            serie_sat = "";
            xml_timbrado = "";
            string res = "";
            res = ws_rest(host, rfc, pwd, xml1, out xml_tim, out cadena, out saldo, es_prueba);
            // A non-empty result is an error message from the transport or the service, and the
            // stamp fields are not parsed.
            if (res != "") return res;
            // get_xml takes the first quoted value after the first occurrence of each name, so
            // these lookups rely on each name appearing in the stamp before any other text that
            // contains it.
            uuid = get_xml(xml_tim, "UUID");
            // str_dt returns the year-1900 sentinel when the timestamp is missing or malformed.
            fecha_timbre = str_dt(get_xml(xml_tim, "FechaTimbrado"));
            sello_sat = get_xml(xml_tim, "selloSAT");
            serie_sat = get_xml(xml_tim, "noCertificadoSAT");
            // The merged document is not checked here: add_timbre may yield an empty string or
            // text starting with @@@ while this method still returns success.
            xml_timbrado = add_timbre(xml1, xml_tim);
            return "";
        }

        public static string ws_rest(string host, string rfc, string pwd, string xml1, out string xml_tim, out string cadena, out int saldo, bool es_prueba)
        {
            // Fixes the service path segment to timbre, so the request goes to
            // /timbre/timbrar.aspx on the given host.
            return ws_rest(host, "timbre", rfc, pwd, xml1, out xml_tim, out cadena, out saldo, es_prueba);
        }

        public static string ws_rest(string host, string serv, string rfc, string pwd, string xml1, out string xml_tim, out string cadena, out int saldo, bool es_prueba)
        {
            xml_tim = "";
            cadena = "";
            saldo = 0;
            HttpWebRequest req = null;
            HttpWebResponse resp = null;
            string saldo1 = "";
            // Credentials go in the query string, so both are URL-encoded; only the rfc is then
            // uppercased, which also uppercases the hex digits of any percent escapes, while pwd
            // keeps its case.
            rfc = HttpUtility.UrlEncode(rfc).ToUpper();
            pwd = HttpUtility.UrlEncode(pwd);

            HttpStatusCode cod_stat;

            string url =
                "https://" + host + "/" + serv + "/timbrar.aspx?rfc=" + rfc + "&pwd=" + pwd;

            // Test mode is signalled only by this extra query argument; host and path stay the
            // same.
            if (es_prueba)
                url += "&tipo=PRUEBA";

            try
            {
                // ContentLength is set from the UTF-8 byte count, not the character count, so
                // multibyte characters are measured correctly.
                byte[] byteArray = Encoding.UTF8.GetBytes(xml1);
                req = (HttpWebRequest)WebRequest.Create(url);

                req.Method = "POST";
                req.ContentType = "text/xml";
                // Timeout is in milliseconds, so the request waits up to 90 seconds.
                req.Timeout = 90000;
                req.ContentLength = byteArray.Length;

                Stream dataStream = req.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();

                // get_respuesta also returns error replies, so a 4xx or 5xx body is read below as
                // an error message instead of surfacing as an exception.
                resp = get_respuesta(req);

                // A missing or non-numeric saldo header becomes 0 through char_to_num.
                cadena = resp.GetResponseHeader("cadena");
                saldo1 = resp.GetResponseHeader("saldo");
                saldo = char_to_num(saldo1);

                cod_stat = resp.StatusCode;

                StreamReader strm = new StreamReader(resp.GetResponseStream());
                xml_tim = strm.ReadToEnd();
                strm.Close();

                // An empty body is reported before the status is checked, so an empty error reply
                // also yields this message.
                if (xml_tim == "")
                    return "Error Timbre viene vacio";

                bool error = (cod_stat != HttpStatusCode.OK);

                // On a non-200 status the reply body itself becomes the error text and xml_tim is
                // cleared, so callers never see it as a stamp.
                if (error)
                {
                    string ret_error = xml_tim;
                    xml_tim = "";
                    return ret_error;
                }

                // One leading space is dropped; a body that is only a single space leaves an empty
                // string, indexing it throws, and the catch block returns the ERR-TXM message.
                if (xml_tim[0] == ' ')
                    xml_tim = xml_tim.Substring(1);

                // A 200 reply that does not start with '<' is the service's error text; an @@
                // prefix is stripped only when the text is longer than two characters, so a bare
                // @@ stays as is while @@x becomes x.
                if (xml_tim[0] != '<')
                {
                    string ret_error = xml_tim;
                    xml_tim = "";
                    if (ret_error.Length > 2)
                    {
                        if (ret_error[0] == '@' && ret_error[1] == '@')
                            ret_error = ret_error.Substring(2);
                    }
                    return ret_error;
                }
            }
            catch (Exception ex)
            {
                // Failures with no reply, such as timeouts or refused connections, end here; the
                // details are logged to the console and returned with the URL.
                Console.WriteLine("Error CFDI TXM " + host + "   err=" + ex.ToString() + "\n\n");
                return "ERR-TXM  " + url + "\n" + ex.ToString();
            }
            finally
            {
                // The response is closed on every path, including the early returns inside try.
                if (resp != null) resp.Close();
            }
            return "";
        }


        //Envia una peticion rest para cancelar un xml mediante webservice
        public static string ws_cancela(string host, string rfc, string pwd, string xml1, out string xml_acuse)
        {
            xml_acuse = "";
            HttpWebRequest req = null;
            HttpWebResponse resp = null;
            rfc = HttpUtility.UrlEncode(rfc).ToUpper();
            pwd = HttpUtility.UrlEncode(pwd);

            HttpStatusCode cod_stat;
            // This path is fixed to /cancela/cancelar.aspx and carries no test flag.
            string url =
                "https://" + host + "/cancela/cancelar.aspx?rfc=" + rfc + "&pwd=" + pwd;

            try
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(xml1);
                req = (HttpWebRequest)WebRequest.Create(url);

                req.Method = "POST";
                req.ContentType = "text/xml";
                req.Timeout = 90000;
                req.ContentLength = byteArray.Length;

                Stream dataStream = req.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();

                resp = get_respuesta(req);
                cod_stat = resp.StatusCode;

                StreamReader strm = new StreamReader(resp.GetResponseStream());
                xml_acuse = strm.ReadToEnd();
                strm.Close();

                // Reply handling mirrors ws_rest: an empty body, a non-200 status and text not
                // starting with '<' all become the returned error, so xml_acuse keeps only an XML
                // acknowledgement.
                if (xml_acuse == "")
                    return "Error Respuesta viene vacio";

                bool error = (cod_stat != HttpStatusCode.OK);

                if (error)
                {
                    string ret_error = xml_acuse;
                    xml_acuse = "";
                    return ret_error;
                }

                if (xml_acuse[0] == ' ')
                    xml_acuse = xml_acuse.Substring(1);

                if (xml_acuse[0] != '<')
                {
                    string ret_error = xml_acuse;
                    xml_acuse = "";
                    if (ret_error.Length > 2)
                    {
                        if (ret_error[0] == '@' && ret_error[1] == '@')
                            ret_error = ret_error.Substring(2);
                    }
                    return ret_error;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("lib_rest2: Error CANC TXM " + host + "   err=" + ex.ToString() + "\n\n");
                // Unlike ws_rest, the exception details go only to the console and the caller gets
                // a fixed message.
                return "Error Transmitir Cancelacion Comercio Digital";
            }
            finally
            {
                if (resp != null) resp.Close();
            }
            return "";
        }

        //Envia una peticion rest para cancelar un xml mediante webservice
        public static string cancela_uuid(string host, string rfc, string pwd, string uuid, string pve, byte[] key, byte[] cert)
        {
            // The rfc serves both as the service user and as the issuer, and an empty
            // regresa_acuse means no acknowledgement is requested.
            return cancela_uuid(host, rfc, pwd, rfc, uuid, pve, key, cert, "");
        }

        public static string cancela_uuid(string host, string rfc, string pwd, string uuid, string pve, byte[] key, byte[] cert, string regresa_acuse)
        {
            // Any non-empty regresa_acuse asks for the acknowledgement.
            return cancela_uuid(host, rfc, pwd, rfc, uuid, pve, key, cert, regresa_acuse);
        }

        public static string cancela_uuid(string host, string usr, string pwd, string rfc, string uuid, string pve, byte[] key, byte[] cert, string regresa_acuse)
        {
            string err = "";
            // The err output is discarded, so transport failures show only as the fixed message
            // returned.
            return cancela_uuid(host, usr, pwd, rfc, uuid, pve, key, cert, regresa_acuse, out err);
        }

        public static string cancela_uuid(string host, string usr, string pwd, string rfc, string uuid, string pve, string key1, string cert, string regresa_acuse, out string err)
        {
            err = "";
            // file_bytes returns null for an unreadable path and a zero-length array for an empty
            // file; both cases stop below.
            byte[] key = file_bytes(key1);
            byte[] certificado = file_bytes(cert);
            if (key == null || key.Length <= 0)
            {
                // Here the result is an empty string and the reason is in err, so callers must
                // check err as well as the result.
                err = "No hay archivo " + key1;
                return "";
            }
            if (certificado == null || certificado.Length <= 0)
            {
                err = "No hay Archivo " + cert;
                return "";
            }
            return cancela_uuid(host, usr, pwd, rfc, uuid, pve, key, certificado, regresa_acuse, out err);
        }

        public static string cancela_uuid(string host, string usr, string pwd, string rfc, string uuid, string pve, byte[] key, byte[] cert, string regresa_acuse, out string err)
        {
            err = "";
            HttpWebRequest req = null;
            HttpWebResponse resp = null;

            // https://ws.comercio-digital.mx/cancela/UUID.aspx
            // RFC=rfc_emisor...
            // UUID=uuid_cancelar...
            // PWDW=pwd del servicio
            // PWDK=pwd para la clave privada
            // KEYF=clave_privada en base64
            // CERT=certificado en base64
            // ACUS=SI Regresa acuse
            HttpStatusCode cod_stat;
            // This endpoint takes all data in the body, so nothing here is URL-encoded, unlike the
            // query-string methods.
            string url = "https://" + host + "/cancela/UUID.aspx";
            // Key and certificate bytes are sent as base64 so they fit in the line-based text
            // body.
            string key_b64 = Convert.ToBase64String(key);
            string cert_b64 = Convert.ToBase64String(cert);

            // The body is one NAME=value line per field, each ending in a newline; the service
            // password goes as PWDW and the private-key password as PWDK.
            string postData =
            "RFC =" + rfc + "\n" +
            "UUID=" + uuid + "\n" +
            "PWDW=" + pwd + "\n" +
            "PWDK=" + pve + "\n" +
            "KEYF=" + key_b64 + "\n" +
            "CERT=" + cert_b64 + "\n" +
            "USER=" + usr + "\n";

            // Any non-empty regresa_acuse, whatever its text, adds ACUS=SI.
            if (regresa_acuse != "")
                postData += "ACUS=SI\n";

            string xml_acuse = "";

            try
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(postData);
                req = (HttpWebRequest)WebRequest.Create(url);

                req.Method = "POST";
                req.ContentType = "text/plain";
                req.Timeout = 90000;
                req.ContentLength = byteArray.Length;

                Stream dataStream = req.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();

                // GetResponse is called directly rather than through get_respuesta, so a non-200
                // reply raises a WebException and ends in the catch block with the fixed message,
                // and its body is not read.
                resp = (HttpWebResponse)req.GetResponse();
                cod_stat = resp.StatusCode;

                StreamReader strm = new StreamReader(resp.GetResponseStream());
                xml_acuse = strm.ReadToEnd();
                strm.Close();

                if (xml_acuse == "")
                    return "@@Error Respuesta vacia";

                // The reply is returned unparsed; telling an acknowledgement from an error message
                // is left to the caller, and only the empty case gets the @@ prefix.
                return xml_acuse;
            }
            // Errores en el envio, falta de conexion, timeout
            catch (Exception ex)
            {
                // err holds the URL and exception details, while the result stays a fixed message.
                err = "Error CANC TXM " + url + "   err=" + ex.ToString() + "\n\n";
                return "Error Transmitir Cancelacion Comercio Digital";
            }
            finally
            {
                if (resp != null) resp.Close();
            }
        }

        /// <summary>
        /// Fetches an acknowledgement by uuid; on success xml_acuse holds the XML and the result is
        /// empty.
        /// </summary>
        public static string ws_acuse_sat(string host, string rfc, string pwd, string uuid, out string xml_acuse)
        {
            xml_acuse = "";
            HttpWebRequest req = null;
            HttpWebResponse resp = null;
            rfc = HttpUtility.UrlEncode(rfc).ToUpper();
            pwd = HttpUtility.UrlEncode(pwd);
            // The uuid also goes in the query string, so it is URL-encoded like the credentials.
            uuid = HttpUtility.UrlEncode(uuid);

            HttpStatusCode cod_stat;

            string url = "https://" + host + "/x/AcuseSat.aspx?rfc=" + rfc + "&pwd=" + pwd + "&uuid=" + uuid;

            try
            {
                req = (HttpWebRequest)WebRequest.Create(url);

                req.Method = "POST";
                req.ContentType = "text/xml";
                req.Timeout = 90000;
                // ContentLength 0 with no request stream written sends a POST with an empty body;
                // all input is in the URL.
                req.ContentLength = 0;

                resp = get_respuesta(req);

                cod_stat = resp.StatusCode;

                StreamReader strm = new StreamReader(resp.GetResponseStream());
                string respuesta = strm.ReadToEnd();
                strm.Close();

                if (respuesta == "")
                    return "Error Timbre viene vacio";

                bool error = (cod_stat != HttpStatusCode.OK);

                // Unlike ws_rest, a non-200 reply body is discarded and a fixed message is
                // returned.
                if (error)
                {
                    return "Error Status Code Invalido";
                }

                if (respuesta[0] == ' ')
                    respuesta = respuesta.Substring(1);

                // xml_acuse is set only in this branch, so it stays empty on every error path.
                if (respuesta[0] == '<')
                {
                    xml_acuse = respuesta;
                    return "";
                }

                string ret_error = respuesta;
                if (ret_error.Length > 2)
                {
                    if (ret_error[0] == '@' && ret_error[1] == '@')
                        ret_error = ret_error.Substring(2);
                }
                return ret_error;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error CFDI TXM " + host + "   err=" + ex.ToString() + "\n\n");
                return "ERR-TXM  " + url + "\n" + ex.ToString();
            }
            finally
            {
                if (resp != null) resp.Close();
            }
        }

        /// <summary>
        /// Scans raw text rather than parsing XML: finds the first occurrence of nodo anywhere,
        /// skips to the next double quote and copies characters up to the following quote. With
        /// nodo UUID and text UUID="ab-12", the result is ab-12. A missing name, or no quote after
        /// it, gives an empty string, and an unclosed quote copies to the end of the text.
        /// </summary>
        public static string get_xml(string xml1, string nodo)
        {
            string val = "";
            var nodo_pos = xml1.IndexOf(nodo);

            if (nodo_pos < 0)
                return "";

            for (; nodo_pos < xml1.Length; nodo_pos++)
                if (xml1[nodo_pos] == '"')
                    break;

            nodo_pos++;

            for (; nodo_pos < xml1.Length; nodo_pos++)
            {
                if (xml1[nodo_pos] == '"')
                    break;
                val += xml1[nodo_pos];
            }
            return val;
        }

        /// <summary>
        /// Inserts the stamp text tim_xml into the comprobante by string search. A document already
        /// holding a TimbreFiscalDigital is returned untouched, so repeated calls add no second
        /// stamp. Empty self-closing Complemento elements are removed first so a new Complemento
        /// can be built. The result is empty when the needed closing tag is missing, and @@@ plus
        /// the exception text on failure, such as null input.
        /// </summary>
        public static string add_timbre(string xml1, string tim_xml)
        {
            try
            {
                if (xml1.Contains("<tfd:TimbreFiscalDigital"))
                    return xml1;

                if (xml1.Contains("<cfdi:Complemento/>"))
                    xml1 = xml1.Replace("<cfdi:Complemento/>", "");

                if (xml1.Contains("<cfdi:Complemento />"))
                    xml1 = xml1.Replace("<cfdi:Complemento />", "");

                // An existing Complemento with content receives the stamp just before its first
                // closing tag, keeping the complements already inside.
                if (xml1.Contains("<cfdi:Complemento>"))
                {
                    int pos = xml1.IndexOf("</cfdi:Complemento>");

                    if (pos < 0)
                        return "";

                    string xml_new = xml1.Substring(0, pos) + "\n" + tim_xml + "\n" + xml1.Substring(pos);

                    return xml_new;
                }

                // Otherwise the stamp is wrapped in a new Complemento placed just before the
                // closing Comprobante tag.
                string comple_xml = "<cfdi:Complemento>" + tim_xml + "</cfdi:Complemento>";

                int posi = xml1.IndexOf("</cfdi:Comprobante>");

                if (posi < 0)
                    return "";

                string xml__new = xml1.Substring(0, posi) + "\n" + comple_xml + "\n" + xml1.Substring(posi);

                return xml__new;

            }
            catch (Exception ex)
            {
                return "@@@" + ex.ToString();
            }
        }

        /// <summary>
        /// Returns 0 for null, empty, non-numeric or out-of-range text, so a real 0 cannot be told
        /// apart from a failed parse.
        /// </summary>
        public static int char_to_num(string s)
        {
            try
            {
                return int.Parse(s);
            }
            catch (Exception e)
            {
                return 0;
            }
        }

        /// <summary>
        /// Parses date T time text by fixed positions: year at 0 to 3, month at 5 and 6, day at 8
        /// and 9 of the date part, and hour, minute and second at 0, 3 and 6 of the time part. Text
        /// shorter than 18 characters, without a T, or with values outside the checked bounds gives
        /// the year-1900 sentinel.
        /// </summary>
        public static DateTime str_dt(string s)
        {
            if (!(s == "" || s.Length < 18))
            {
                int py_aa = 0, py_aa_long = 4,
                    py_mm = 5, py_mm_long = 2,
                    py_dd = 8, py_dd_long = 2;
                int hh = 0, hh_long = 2,
                    mm = 3, mm_long = 2,
                    ss = 6, ss_long = 2;

                string[] dt = s.Split('T');

                if (dt.Length >= 2)
                {
                    // A one-digit leading field is padded so the fixed offsets still line up: a
                    // time part of 9:05:07 becomes 09:05:07.
                    if (dt[0][1] == '/')
                        dt[0] = "0" + dt[0];

                    if (dt[1][1] == ':')
                        dt[1] = "0" + dt[1];

                    int aa = char_to_num(dt[0].Substring(py_aa, py_aa_long));
                    int mes = char_to_num(dt[0].Substring(py_mm, py_mm_long));
                    int dd = char_to_num(dt[0].Substring(py_dd, py_dd_long));
                    int h = char_to_num(dt[1].Substring(hh, hh_long));
                    int m = char_to_num(dt[1].Substring(mm, mm_long));
                    int seg = char_to_num(dt[1].Substring(ss, ss_long));

                    // Values that pass these bounds but that DateTime rejects, such as hour 24 or
                    // day 31 in a 30-day month, make the constructor throw, and str_dt does not
                    // catch it.
                    if (aa >= 1900 && mes >= 1 && mes <= 12 && dd >= 1 && dd <= 31 && h >= 0 && h <= 24 && m >= 0 && m <= 60 && seg >= 0 && seg <= 60)
                    {
                        DateTime d = new DateTime(aa, mes, dd, h, m, seg);
                        return d;
                    }
                }
            }
            return new DateTime(1900, 1, 1, 0, 0, 0);
        }

        // A reply with a status other than 200 comes inside the WebException; it is read as the reply.
        static HttpWebResponse get_respuesta(HttpWebRequest req)
        {
            try
            {
                return (HttpWebResponse)req.GetResponse();
            }
            catch (WebException we) when (we.Response != null)
            {
                return (HttpWebResponse)we.Response;
            }
        }

        /// <summary>
        /// Reads a whole file into a new array; any failure opening or reading it, such as a
        /// missing path, returns null, which the path-taking cancela_uuid overload checks.
        /// </summary>
        public static byte[] file_bytes(string archivo)
        {
            try
            {
                FileStream fs = File.Open(archivo, FileMode.Open, FileAccess.Read);
                byte[] keyFilePEM = new byte[fs.Length];
                fs.Read(keyFilePEM, 0, (int)fs.Length);
                fs.Close();
                return keyFilePEM;
            }
            catch (Exception e)
            {
                return null;
            }
        }
    }
}
