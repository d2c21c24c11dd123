/*
 * Cancels one invoice, identified by its UUID, through CfdiRestService.cancela_uuid, using the key
 * and certificate files read as bytes. A reply that looks like XML is saved as CANC_<UUID>.xml and
 * rendered by CAN3.canc_pdf into CANC_<UUID>.pdf. A CANC_<UUID>.sat file then holds "1" on
 * success, or "3", a newline and the error text.
 */
using System;
using System.IO;
using lib_rest2;
using lib_r;
using lib_q;
using lib_canc3;

public class InvoiceCanceller
{

    public static void Main (string[] args)
    {

        bool b;
        byte[] xml_key;
        byte[] xml_cer;
        string s;
        string err;
        string acuse;
        byte[] ACUSE;


        string USER;      // usuario del servicio web
        string PASSWORD;
        string RFC;       // RFCemisor
        string UUID;      // factura a cancelar
        string AR_KEY;    //  nombre archivo key
        string AR_CER;    //  nombre archivo cer
        string pwd_k;     // Password del KEY
        string host;
        string dir;

        // Arguments are positional, with an optional output directory as the eighth. Every failed
        // check below logs one message and returns before any file is written.
        b = (args.Length >= 7);
        if (b == false) {
            WriteLog ("Uso:  telvitra.exe   user  pwd_ws  rfc  uuid   archivo_key  archivo_cer  pwd_key   [dir]");
            return;
        }
        acuse = "";


        // UUID is upper-cased like USER and RFC, so the value sent and the output file names use
        // upper case.
        USER     = args[0].Trim ().ToUpper();
        PASSWORD = args[1].Trim ();
        RFC      = args[2].Trim ().ToUpper();
        UUID     = args[3].ToUpper ().Trim ();    //  en el SAT el subfolio no viene con minusculas
        AR_KEY   = args[4].Trim ();
        AR_CER   = args[5].Trim ();
        pwd_k    = args[6].Trim ();
        //  solo debe tener el nombre del SERVIDOR
        host = "cancelacion.example";
        // A slash is appended in both cases, so an eighth argument "out" becomes "out/".
        dir = Directory.GetCurrentDirectory () + "/";
        if (args.Length >= 8) {
            dir = args[7].Trim() + "/";
            b = Directory.Exists (dir);
            if (b == false) {
                WriteLog ("Directorio: " + dir + "  no existe");
                return;
            }
        }

        b = (USER.Length >= 12);
        if (b == false) {
            WriteLog ("Usuario Web Service  invalido");
            return;
        }


        b = (PASSWORD != "");
        if (b == false) {
            WriteLog ("Password del WebService vacio");
            return;
        }


        // Only 12 or 13 characters pass; an 11 or 14 character value is rejected.
        b = (RFC.Length >= 12) && (RFC.Length <= 13);    //  la longitud de RFC es importante
        if (b == false) {
            WriteLog ("RFC invalido");
            return;
        }


        // Only the length is checked; 36 matches the hyphenated 8-4-4-4-12 form.
        b = (UUID.Length == 36);
        if (b == false) {
            WriteLog ("UUID invalida");
            return;
        }


        b = (pwd_k != "");
        if (b == false) {
            WriteLog ("Password invalido");
            return;
        }


        b = File.Exists (AR_KEY);
        if (b == false) {
            WriteLog ("Archivo  " + AR_KEY + " no existe");
            return;
        }

        b = File.Exists (AR_CER);
        if (b == false) {
            WriteLog ("Archivo  " + AR_CER + " no existe");
            return;
        }

        xml_key = CfdiUtil.file_bytes (AR_KEY);
        b = ((xml_key != null) && (xml_key.Length > 0));
        if (b == false) {
            WriteLog ("Archivo " + AR_KEY + " vacio");
            return;
        }

        xml_cer = CfdiUtil.file_bytes (AR_CER);
        b = ((xml_cer != null) && (xml_cer.Length > 0));
        if (b == false) {
            WriteLog ("Archivo " + AR_CER + " vacio");
            return;
        }


        s = CfdiUtil.fecha_xml (DateTime.Now);
        WriteLog ("User=" + USER + "  pwd1=***   RFC=" + RFC + "  UUID=" + UUID + "   arch-key=" + AR_KEY + "    arch-cer=" + AR_CER + "  Pwd_key=***" + " Host="+host);
        err = "";
        string acuse_cancelar = "";

        // Default status, replaced below either by the service error text or by "1".
        string RESPONSE = "3" + "\n" + "Error";


        // An empty err does not prove success, because the returned text may still be a plain
        // message.
        acuse = CfdiRestService.cancela_uuid (host, USER, PASSWORD, RFC,
                                UUID, pwd_k, xml_key, xml_cer,
                                "S",
                                out err);

        if (err != "")
        {
            RESPONSE = "3" + "\n" + err;
        }
        else if (err == "")
        {
            // A reply longer than three characters that starts with '<' is taken as the XML
            // receipt. Anything else becomes the error text and the status.
            if ((acuse.Length > 3) && (acuse[0] == '<'))
            {
                acuse_cancelar = acuse;
            }
            else
            {
                err = acuse;
                RESPONSE = "3" + "\n" + err;
            }
        }


        WriteLog ("err=" + err + "\n");
        WriteLog ("acuse=" + acuse_cancelar + "\n");

        ACUSE = null;
        if (acuse_cancelar != "")
        {
            // The status is set to "1" before any file is saved, so a PDF failure below still
            // leaves "1" in the status file.
            RESPONSE = "1";


            // A previous receipt for the same UUID is removed first.
            string temp_npdf = dir + "CANC_" + UUID + ".xml";
            if (File.Exists(temp_npdf))
            {
                File.Delete(temp_npdf);
            }

            ACUSE = System.Text.Encoding.UTF8.GetBytes (acuse_cancelar);

            // A non-empty result means the save failed. Main then returns, so neither the PDF nor
            // the status file is written.
            s  = CfdiUtil.saveFile5 (temp_npdf, ACUSE);
            if (s != "")
            {
                WriteLog("\nError Grabar archivo Acuse XML de cancelacion " + temp_npdf + "  " + s + "\n");
                return;
            }


            byte[] data = null;
            try {
                // Any exception is caught, and its message is treated like a returned error.
                s = CAN3.canc_pdf(acuse_cancelar, out data, null, false);
            } catch (Exception ex) {
                WriteLog ("Error generar PDF : " + ex.ToString ());
                s = ex.Message;
            }

            // Both a returned message and empty output count as a PDF failure; the status file is
            // still written below.
            b = ((s != "")   || data == null || data.Length < 1);
            if (b) {
                WriteLog ("Error generar PDF 114: " + s);
            } else {
                temp_npdf = dir + "CANC_" + UUID + ".pdf";
                if (File.Exists(temp_npdf))
                {
                    File.Delete(temp_npdf);
                }

                s = CfdiUtil.saveFile5 (temp_npdf, data);
                if (s != "")
                {
                    WriteLog("\nError Grabar archivo PDF " + temp_npdf + "\n");
                }
            }


        }

        // The status file is written after the receipt branch, whether or not the cancellation
        // succeeded. Only the earlier return on an XML save failure leaves it unwritten.
        string temp_nsat = dir + "CANC_" + UUID + ".sat";
        if (File.Exists(temp_nsat))
        {
            File.Delete(temp_nsat);
        }

        // For a failure, the bytes are "3", a newline, then the message.
        ACUSE = System.Text.Encoding.UTF8.GetBytes (RESPONSE);

        s  = CfdiUtil.saveFile5 (temp_nsat, ACUSE);

    }


    /// <summary>
    /// Each message goes to the console and is appended, with a timestamp, to telvitra.log in the
    /// working directory.
    /// </summary>
    public static void WriteLog (string s)
    {
        Console.WriteLine (s);
        // The timestamp pattern goes to Q.editf, and its result is joined to the message with
        // three spaces.
        Q.appendfile2 ("telvitra.log", Q.editf("aaaa-mm-dd h:mm:ss") + "   " + s);
    }


}
