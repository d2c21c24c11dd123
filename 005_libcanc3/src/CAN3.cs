/*
 * Builds a one-page PDF cancellation receipt from an acknowledgement XML string and returns the
 * bytes through an out parameter. The XML is first run through lib_canc2.CAN2.canc_resp, which
 * yields parallel arrays of folio UUIDs and status codes. The signature, date and issuer RFC are
 * then pulled out with string searches. Text is placed top to bottom by a running y coordinate
 * before the page is printed into a memory stream.
 */
using System;
using System.Linq;
using System.IO;

namespace lib_canc3
{
    public class CAN3
    {
        /// <summary>
        /// Returns "" on success and error text otherwise; buf holds the PDF bytes only when "" is
        /// returned.
        /// </summary>
        public static string canc_pdf(string xml1, out byte[] buf, byte[] logo, bool es_prueba)
        {
            // Set first so that every early error return leaves buf null.
            buf = null;

            string err = "";
            try
            {
                // crear pdf
                // crear pagina
                MemoryStream mstream = new MemoryStream();
                lib_pdf.Pdf_imp pdfi = new lib_pdf.Pdf_imp();

                try
                {
                    // The PDF library signals failure with a negative return code, which is also
                    // how iok is checked below.
                    if (pdfi.pg_open(mstream, "PORTRAIT") < 0) return "Error abrir PDF";
                }
                catch (Exception e1)
                {
                    return "Error open PDF   error=" + e1.ToString();
                }

                int iok = 0;
                int y = 0;

                // logo de la empresa 
                if (logo != null && logo.Length > 0)
                {
                    MemoryStream mstream1 = new MemoryStream();
                    mstream1.Write(logo, 0, logo.Length);

                    System.Drawing.Image img = System.Drawing.Image.FromStream(mstream1);

                    // The logo is drawn at x 700, y 20 with size 1200 by 300 in the library's page
                    // units; a negative result stops the whole PDF.
                    iok = pdfi.pg_image3(img, 700, 20, 1200, 300, "JPG");
                    img.Dispose(); mstream1.Dispose();
                    if (iok < 0) return "Error " + iok;
                }

                string fecha_emision = "";
                string fecha1 = "";
                string sello1 = "";
                string RfcEmisor1 = "";
                string[] uUID1 = null;
                string[] IdEstatusUUID1 = null;


                // A non-empty sello1 from this call is treated as an error message rather than a
                // signature, so it is reported and replaced below.
                err = lib_canc2.CAN2.canc_resp(
                    xml1
                    , out sello1
                    , out uUID1, out IdEstatusUUID1);

                if (err != "")
                {
                    return "Error Acuse XML " + err;
                }
                if (sello1 != "")
                {
                    return "Error Acuse XML " + sello1;
                }

                if (xml1.Contains("<SignatureValue>") == false)
                {
                    return "Acuse XML no tiene Firma SAT";
                }

                // Contains only proves the tag exists; get_xml_val2 can still return "" when the
                // element is empty, hence the second check.
                sello1 = get_xml_val2(xml1, "<SignatureValue>");

                if (sello1 == "")
                {
                    return "Acuse XML no tiene Sella SAT";
                }

                // The leading space makes the check match only a standalone attribute named Fecha,
                // not one whose name merely ends in Fecha.
                if (xml1.Contains(" Fecha=") == false)
                {
                    return "Acuse XML no tiene Fecha";
                }
                fecha_emision = lib_canc2.CAN2.get_xml_val(xml1, "Fecha=");

                if (fecha_emision == "")
                {
                    return "Acuse XML no tiene Fecha";
                }

                // This one date is printed for both the request and the cancellation rows.
                fecha1 = fecha_emision;

                if (xml1.Contains(" RfcEmisor=") == false)
                {
                    return "Acuse XML no tiene RFC Emisor";
                }

                RfcEmisor1 = lib_canc2.CAN2.get_xml_val(xml1, "RfcEmisor=");

                // Titulo
                y = 100;

                iok = pdfi.pg_font("Arial", 10, "NEGRO", "", "BOLD");
                iok = pdfi.pg_text("Proveedora Ejemplar SA", 600, y);
                y += (int)(60);
                iok = pdfi.pg_font("Arial", 9, "NEGRO", "", "BOLD");
                iok = pdfi.pg_text("Proveedor Autorizado de Certificacion numero 58977", 540, y);

                y += (int)(100);
                iok = pdfi.pg_font("Arial", 11, "NEGRO", "", "BOLD");
                iok = pdfi.pg_text("Acuse de Cancelacion de CFDI ante el SAT", 600, y);


                y += (int)(100);
                iok = pdfi.pg_font("Arial", 8, "NEGRO", "", "BOLD");
                iok = pdfi.pg_text("Fecha y Hora de Solicitud: ", 60, y);
                iok = pdfi.pg_text(fecha1, 600, y);

                y += (int)(60);
                iok = pdfi.pg_text("Fecha y Hora de Cancelacion: ", 60, y);
                iok = pdfi.pg_text(fecha1, 600, y);

                y += (int)(60);
                iok = pdfi.pg_text("RFC Emisor: ", 60, y);
                iok = pdfi.pg_text(RfcEmisor1, 600, y);


                y += (int)(100);

                iok = pdfi.pg_text("Folio Fiscal", 60, y);
                iok = pdfi.pg_text("Estado CFDI", 1000, y);

                y += (int)(60);

                // IdEstatusUUID1 is indexed with uUID1's positions, so it must be at least as long
                // as uUID1.
                for (int i = 0; i < uUID1.Length; i++)
                {
                    iok = pdfi.pg_text(uUID1[i], 60, y);
                    // Each status row shows the raw code followed by the text that
                    // lib_r.CfdiUtil.err_sat gives for it.
                    iok = pdfi.pg_text(IdEstatusUUID1[i] + "  " + lib_r.CfdiUtil.err_sat(IdEstatusUUID1[i]) , 1000, y);
                    y += (int)(60);
                }

                y += (int)(100);

                iok = pdfi.pg_text("Sello Digital del SAT: " + sello1, 60, y);

                if (es_prueba == true)
                {
                    y += (int)(100);

                    iok = pdfi.pg_text("**** Esto es una Prueba ***", 600, y);
                }

                iok = pdfi.pg_pagina();
                // finalizar pdf

                try
                {
                    // The bytes are copied from mstream only after pg_print, once the PDF content
                    // has been written to the stream.
                    pdfi.pg_print();
                    buf = mstream.ToArray();

                    mstream.Close();
                    mstream.Dispose();
                }
                catch (Exception e1)
                {
                    return "Error cerrar PDF   error=" + e1.ToString();
                }

            }
            catch (Exception e1)
            {
                // Any other exception is returned as its full text instead of being thrown.
                return e1.ToString();
            }

            return "";
        }

        /// <summary>
        /// Returns the text after the first occurrence of nodo up to the next '&lt;', e.g.
        /// "&lt;SignatureValue&gt;ABC&lt;/SignatureValue&gt;" gives "ABC"; it returns "" if nodo is
        /// absent or no '&gt;' follows it.
        /// </summary>
        public static string get_xml_val2(string xml1, string nodo)
        {
            string val = "";

            int i = xml1.IndexOf(nodo);

            if (i < 0) return "";

            // avanzar hasta el >
            while (i < xml1.Length)
            {
                if (xml1[i] == '>') break;
                i++;
            }
            // Steps past the '>' so that it is not included in the value.
            i++;

            // extraer el valor 
            while (i < xml1.Length)
            {
                if (xml1[i] == '<') break;
                val += xml1[i];
                i++;
            }

            return val;
        }
    }
}
