/*
 * Builds a signed cancellation request for a list of UUIDs and parses the acknowledgement that
 * comes back. gen_xml checks the issuer RFC, the credential paths and each UUID, assembles the
 * Cancelacion XML, and signs it with Sella.SignXml. If that fails, it falls back to cancela_java,
 * which posts the unsigned XML to a remote signing endpoint. canc_resp reads the acknowledgement,
 * using get_xml_val to pull a status code when one is present, and otherwise splits each Folios
 * text into a UUID and a status. Every public method reports failure through its returned string,
 * and an empty string means success.
 */
#pragma warning disable 109
using lib_r;
using lib_sella;
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace lib_canc2
{
    public class CAN2 {


        /// <summary>
        /// Returns an error message, or an empty string when xml_env holds the signed envelope.
        /// xml_env stays empty on every failure path, because it is assigned only after signing
        /// succeeds.
        /// </summary>
        public static string gen_xml(ArrayList u1, string emp_rfc, string key, string pve,string cer, out string xml_env) {
           /// <param name="u1"> Lista de UUID a Cancelar </param>
           /// <param name="emp_rfc"> Ruc de Empresa que Cancela (Emisor) </param>
           /// <param name="key"> Path del archivo kEY </param>
           /// <param name="pve"> Password de Archivo Key </param>
           /// <param name="cer"> Path de Archivo Cert </param>
           /// <returns>xml envelope para Hacer POST al PAC</returns>
            
            xml_env = "";
            string msg = "";


            if (null==u1) return "No hay UUID a cancelar";
            if (u1.Count<=0) return "No hay UUID a Cancelar";
          
            emp_rfc = emp_rfc.Trim().ToUpper();
            if (emp_rfc == "") return "NO hay RFC Emisor de Cancelacion";
            // After trimming and upper-casing, only 12 or 13 characters pass; a 14-character value
            // returns "RFC Invalido" followed by that value.
            if (emp_rfc.Length<12 || emp_rfc.Length>13) return "RFC Invalido " + emp_rfc;

            if (pve == null || pve=="" || key == null || key=="" || cer==null || cer=="") {
                // The message names each missing item in the order pwd, key, cer; with key and cer
                // empty it ends with "  falta key  falta cer".
                msg="No estan puestos los archivos CER,KEY y la Clave de Acesso para Sellar este CFDI " ;
                if (pve == null || pve=="") msg += "  falta pwd" ;
                if (key == null || key=="") msg += "  falta key" ;
                if (cer == null || cer=="") msg += "  falta cer" ;
                
                return msg;
            }

            try {
                
                StringBuilder sb = new StringBuilder();
                // The default namespace is declared on the root, so the Folios and UUID children
                // appended below inherit it; Fecha is the current local time formatted by
                // CfdiUtil.fecha_xml.
                sb.Append(@"<Cancelacion xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""  RfcEmisor=""" + 
                           lib_r.CfdiUtil.xml_encode(emp_rfc,'X') + @""" Fecha=""" + lib_r.CfdiUtil.fecha_xml(DateTime.Now) + @""" xmlns=""http://cancelacfd.sat.gob.mx"">");

                
                foreach (string u_1 in u1) {
                    // Each entry is upper-cased before validation, and the first one that fails
                    // valida_uuid aborts the whole request, so no partial envelope is returned.
                    msg = u_1.ToUpper();
                    if (!lib_r.CfdiUtil.valida_uuid(msg)) return "UUID " + msg + "  Invalida" ;
                    sb.Append("<Folios>");
                    sb.Append("<UUID>" + msg + "</UUID>");
                    sb.Append("</Folios>");
                }

                sb.Append("</Cancelacion>");
                
                string xml = sb.ToString();
                string s_1 = "";   // en caso de Error
                
                msg = Sella.SignXml(xml, key, pve, cer, ref s_1);
                
                // The fallback runs when SignXml reports an error or leaves s_1 empty;
                // cancela_java overwrites s_1, and a failure there is logged and returned.
                if (msg!="" || s_1=="") {
                     // Fallon los DLLs .NET,  trato de ejecutar a Sellar con JAVA 
                     msg = cancela_java(xml, key, cer, pve , out s_1);

                     if (msg!="") {
                       lib_r.CfdiUtil.WriteLogFile("lib_canc2","Error firmar peticion Cancelacion  RFC=" + emp_rfc + "   Java "  + msg);
                       return "Error Firmar peticion de Cancelacion " + msg;
                     }
                }


                xml_env = s_1;

             
            }
            catch (Exception e) {
                // Exceptions from building, signing or the fallback's request stream end here and
                // become the returned message.
                return "Error Generar XML Cancelacion: " + e.Message;
            }

            return "";  // no hay errores
        }

        /// <summary>
        /// Sends the UTF-8 bytes of the unsigned XML, with the key path, password and certificate
        /// path as request headers. On success it returns an empty string and puts the response
        /// body in signed_xml.
        /// </summary>
        static string cancela_java(string xml, string private_key, String certificate, string key_password, out string signed_xml) {
        
            signed_xml="";
         
            byte[] data = Encoding.UTF8.GetBytes(xml);
        
            // Prepare the request:
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://signer.example:8080/crypto/rest/xmldsig/sign");
            
            request.Headers.Add("private-key", private_key);
            request.Headers.Add("key-password", key_password);
            request.Headers.Add("certificate", certificate);
            request.Method = "POST";
            request.ContentLength = data.Length;
            
            Stream stream = request.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();
            
            // Get the response:
            try { 
               HttpWebResponse wresp;
               Stream response_stream;
               wresp = (HttpWebResponse) request.GetResponse();
               response_stream = wresp.GetResponseStream();
               signed_xml = new StreamReader(response_stream).ReadToEnd();
               response_stream.Close();
               return "";
            }
            catch(WebException ex) {
               // On an HTTP error the response body becomes the returned message and is also
               // written to the console. Without a response, only the exception text is returned,
               // and signed_xml stays empty. Exceptions of other types propagate to gen_xml.
               HttpWebResponse wresp;
               Stream response_stream;
               wresp = (HttpWebResponse) ex.Response;
               if (wresp == null) return ex.Message;
               response_stream = wresp.GetResponseStream();
               
               String error = new StreamReader(response_stream).ReadToEnd();
               response_stream.Close();

               Console.WriteLine(error);
               return error;
            }

        }


        /// <summary>
        /// On success, l_uuid and l_sts hold one entry per Folios element in document order. Both
        /// stay null if the method returns before the XML is parsed.
        /// </summary>
        public static string canc_resp(string xml_acuse, out string err_no, out string[] l_uuid, out string[] l_sts) {

            err_no="";
            l_uuid=null;
            l_sts=null;

            if (xml_acuse=="") return "Acuse de Cancelacion viene vacio";

            string emp_rfc = "";
            // Busco si hay nodo <CodEstatus  
            if (xml_acuse.Contains("CodEstatus")) {
               // Any occurrence of "CodEstatus" is treated as a rejection, and its quoted value is
               // reported together with the text from CfdiUtil.err_sat; emp_rfc here holds that
               // code.
               emp_rfc=lib_canc2.CAN2.get_xml_val(xml_acuse, "CodEstatus");
               
               return "Error en SAT= " + emp_rfc + "  " + CfdiUtil.err_sat(emp_rfc);
            }
            if (!xml_acuse.Contains("<Folios")) {
               return  "Error en SAT, No hay Folios devueltos";   
            }

            XmlDocument xmlcontainer = new XmlDocument();
            xmlcontainer.PreserveWhitespace = false;
            xmlcontainer.LoadXml(xml_acuse);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlcontainer.NameTable);
                
            XmlNodeList nl1 = xmlcontainer.GetElementsByTagName("Folios");
                  
            int k= -1;
            l_uuid = new string[nl1.Count];
            l_sts = new string[nl1.Count];
                 
            string s_1="", s_2="" ,folio="";
            foreach (XmlNode node1 in nl1)
            {
               k++;
               // InnerText joins all descendant text, so a UUID child and a status child are read
               // as one string.
               folio = node1.InnerText;
               // The text must be exactly 39 characters: the first 36 are the UUID and the last 3
               // are the status. A wrong length returns at once, leaving the arrays partly filled.
               if (folio.Length!=39) {
                  return  "Error en UUID=" + folio;
               }
               s_1 = folio.Substring(0, 36);
               s_2 = folio.Substring(36);
               l_uuid[k]=s_1;
               l_sts[k]=s_2;
            }

            return "";
        }



        public static string get_xml_val(string  xml1,string nodo ) {
         /// <param name="xml1">archivo XML</param>
         /// <param name="nodo">nombre del nodo a consultar</param>


         string dat="";
         // Finds the first occurrence of nodo anywhere in the text, skips to the next double
         // quote, and collects characters up to the following one; for CodEstatus="205" it returns
         // 205. No match gives an empty string, and a missing closing quote returns everything to
         // the end.
         int k = xml1.IndexOf(nodo);
         if (k<0) return "";
             
         while (k<xml1.Length && xml1[k]!='"') k++;

         k++;
         while (k<xml1.Length ) {
            if (xml1[k]=='"') break;
            dat = dat + xml1[k];
            k++;
         }

         return dat;
        }



    }
} // fin de espacio de nombre
