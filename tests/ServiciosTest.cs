/*
 * Calls the service and cancellation libraries in-process against Host, where an empty returned
 * string means success. Stamping goes through ws_rest. Cancellation is a chain: CAN2.gen_xml
 * builds and signs a request, ws_cancela sends it, and CAN2.canc_resp or CAN3.canc_pdf turn the
 * returned acuse into statuses or a PDF. Timbrado supplies freshly stamped UUIDs for each
 * cancellation.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using lib_canc2;
using lib_canc3;
using lib_rest2;
using Xunit;
using static Comun;

// lib_rest2 against the stand-in, CAN2's request and acuse, CAN3's receipt.
public class ServiciosTest
{
    [Fact]
    public void Ws_rest_timbra_y_agrega_el_timbre()
    {
        string tim, cadena, xml, uuid, sello, serie; int saldo, saldo2; DateTime f;
        // The account RFC is lowercase and differs from the emisor inside Cfdi(), and the call
        // still returns the empty success string.
        Assert.Equal("", CfdiRestService.ws_rest(Host, "otro010101aa1", "pwd", Cfdi(), out tim, out cadena, out saldo, out xml, out uuid, out f, out sello, out serie, true));
        Assert.StartsWith("<tfd:TimbreFiscalDigital", tim);
        // Cfdi() has no Complemento, so the timbre arrives wrapped in a new one placed before the
        // closing tag.
        Assert.Contains("<cfdi:Complemento>" + tim + "</cfdi:Complemento>\n</cfdi:Comprobante>", xml);
        Assert.Equal(lib_r.CfdiUtil.get_xml(tim, "UUID"), uuid);
        Assert.Equal(lib_r.CfdiUtil.str_dt(lib_r.CfdiUtil.get_xml(tim, "FechaTimbrado")), f);
        Assert.Equal(lib_r.CfdiUtil.get_xml(tim, "selloSAT"), sello);
        Assert.Equal(lib_r.CfdiUtil.get_xml(tim, "noCertificadoSAT"), serie);
        CfdiRestService.ws_rest(Host, "otro010101aa1", "pwd", Cfdi(), out tim, out cadena, out saldo2, out xml, out uuid, out f, out sello, out serie, true);
        Assert.Equal(saldo - 1, saldo2);
        // Sending the stamped xml back is refused with 307 because it already holds a timbre.
        Assert.Equal("307 CFDI contiene timbre previo", CfdiRestService.ws_rest(Host, Rfc, "pwd", xml, out tim, out cadena, out saldo, out xml, out uuid, out f, out sello, out serie, true));
    }

    [Fact]
    public void Add_timbre_segun_el_complemento()
    {
        string t = "<tfd:TimbreFiscalDigital/>", fin = "</cfdi:Comprobante>";
        // A Complemento with children gets the timbre appended after them on its own line. A
        // self-closing Complemento, or none at all, gives a new Complemento before the closing
        // tag. An XML already holding a timbre comes back unchanged, and one without the closing
        // tag gives an empty result.
        Assert.Equal("<a>" + "<cfdi:Complemento><x/>\n" + t + "\n</cfdi:Complemento>" + fin, CfdiRestService.add_timbre("<a><cfdi:Complemento><x/></cfdi:Complemento>" + fin, t));
        Assert.Equal("<a>\n<cfdi:Complemento>" + t + "</cfdi:Complemento>\n" + fin, CfdiRestService.add_timbre("<a><cfdi:Complemento />" + fin, t));
        Assert.Equal("<a>\n<cfdi:Complemento>" + t + "</cfdi:Complemento>\n" + fin, CfdiRestService.add_timbre("<a>" + fin, t));
        Assert.Equal("<a>" + t + fin, CfdiRestService.add_timbre("<a>" + t + fin, "<tfd:TimbreFiscalDigital x/>"));
        Assert.Equal("", CfdiRestService.add_timbre("<a>", t));
    }

    [Fact]
    public void Gen_xml_firma_y_ws_cancela_devuelve_el_acuse()
    {
        string u1 = Timbrado(), u2 = Timbrado(), pet, acuse, err; string[] uuids, sts;
        Assert.Equal("", CAN2.gen_xml(new ArrayList { u1, u2.ToLower() }, Rfc.ToLower(), Key, Pwd, Cer, out pet));
        // Whitespace is kept because the XML signature covers the exact text; normalizing it would
        // make CheckSignature fail.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(pet);
        var sx = new SignedXml(doc);
        sx.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
        // The true argument checks the signature with the certificate's key only, without
        // validating its chain.
        Assert.True(sx.CheckSignature(new X509Certificate2(Cer), true));

        Assert.Equal("", CfdiRestService.ws_cancela(Host, Rfc, "pwd", pet, out acuse));
        Assert.Equal("", CAN2.canc_resp(acuse, out err, out uuids, out sts));
        Assert.Equal(new[] { u1, u2 }, uuids);
        Assert.Equal(new[] { "201", "201" }, sts);

        // Swapping a UUID after signing breaks the signature: the send still succeeds, and the SAT
        // error shows only when the acuse is parsed.
        Assert.Equal("", CfdiRestService.ws_cancela(Host, Rfc, "pwd", pet.Replace(u1, Timbrado()), out acuse));
        Assert.Equal("Error en SAT= 302  Sello mal formado o Invalido", CAN2.canc_resp(acuse, out err, out uuids, out sts));
        Assert.Equal("Acuse de Cancelacion viene vacio", CAN2.canc_resp("", out err, out uuids, out sts));
    }

    [Fact]
    public void Gen_xml_errores()
    {
        string x, u = Guid.NewGuid().ToString();
        Assert.Equal("No hay UUID a cancelar", CAN2.gen_xml(null, Rfc, Key, Pwd, Cer, out x));
        Assert.Equal("No hay UUID a Cancelar", CAN2.gen_xml(new ArrayList(), Rfc, Key, Pwd, Cer, out x));
        Assert.Equal("RFC Invalido EEJ01", CAN2.gen_xml(new ArrayList { u }, "eej01", Key, Pwd, Cer, out x));
        // A missing password, key and certificate are all reported in one string, each preceded by
        // two spaces.
        Assert.EndsWith("  falta pwd  falta key  falta cer", CAN2.gen_xml(new ArrayList { u }, Rfc, "", "", null, out x));
        Assert.Equal("UUID 123  Invalida", CAN2.gen_xml(new ArrayList { u, "123" }, Rfc, Key, Pwd, Cer, out x));
        Assert.StartsWith("Error Firmar peticion de Cancelacion Error al firmar:", CAN2.gen_xml(new ArrayList { u }, Rfc, Key, "mala", Cer, out x));
        // Disco is the temporary directory Comun assigns to lib_00.AppConfig.disco; the log lives
        // under cfdi/<today>/log, with the date repeated in its file name.
        string log = Disco + "/cfdi/" + DateTime.Now.ToString("yyyy-MM-dd") + "/log/lib_canc2" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
        Assert.Contains("Error firmar peticion Cancelacion  RFC=" + Rfc, File.ReadAllText(log));
    }

    [Fact]
    public void Cancela_uuid_y_ws_acuse_sat()
    {
        string u1 = Timbrado(), u2 = Timbrado(), err, acuse;
        // The byte-array overload returns the acuse itself; the path overload also takes a user
        // and reports errors through err.
        Assert.Contains("<UUID>" + u1 + "</UUID><EstatusUUID>201", CfdiRestService.cancela_uuid(Host, Rfc, "pwd", u1, Pwd, File.ReadAllBytes(Key), File.ReadAllBytes(Cer), "S"));
        Assert.Contains("<UUID>" + u2 + "</UUID><EstatusUUID>201", CfdiRestService.cancela_uuid(Host, "USUARIO", "pwd", Rfc, u2, Pwd, Key, Cer, "S", out err));
        Assert.Equal("", CfdiRestService.cancela_uuid(Host, "USUARIO", "pwd", Rfc, u2, Pwd, "no.key", Cer, "S", out err));
        Assert.Equal("No hay archivo no.key", err);
        Assert.Equal("202", CfdiRestService.cancela_uuid(Host, Rfc, "pwd", u1, Pwd, File.ReadAllBytes(Key), File.ReadAllBytes(Cer)));

        Assert.Equal("", CfdiRestService.ws_acuse_sat(Host, Rfc, "pwd", u1, out acuse));
        Assert.Contains("<UUID>" + u1 + "</UUID><EstatusUUID>201", acuse);
        Assert.Equal("No hay acuse de cancelacion del UUID " + u2.Substring(1), CfdiRestService.ws_acuse_sat(Host, Rfc, "pwd", u2.Substring(1), out acuse));
    }

    [Fact]
    public void Canc_pdf_dibuja_el_acuse()
    {
        string u1 = Timbrado(), pet, acuse, dir = Dir(); byte[] pdf;
        // One stamped UUID and one never-stamped UUID give an acuse with a 201 entry and a 205
        // entry.
        CAN2.gen_xml(new ArrayList { u1, "00000000-0000-4000-8000-000000000001" }, Rfc, Key, Pwd, Cer, out pet);
        CfdiRestService.ws_cancela(Host, Rfc, "pwd", pet, out acuse);
        var ms = new MemoryStream();
        new System.Drawing.Bitmap(40, 10).Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        // The final true goes with the test notice checked below; a blank 40 by 10 JPEG is passed
        // as the image.
        Assert.Equal("", CAN3.canc_pdf(acuse, out pdf, ms.ToArray(), true));
        File.WriteAllBytes(dir + "/a.pdf", pdf);
        string txt = Pdftotext(dir + "/a.pdf");
        foreach (string s in new[] { "Acuse de Cancelacion de CFDI ante el SAT", "RFC Emisor:", Rfc, u1, "201 Folio Fiscal Cancelado Exitosamente",
                                     "205 Folio Fiscal no existe", "Sello Digital del SAT: ", "**** Esto es una Prueba ***" })
            Assert.Contains(s, txt);
        // This counts occurrences of the acuse's Fecha value: two occurrences split the text into
        // three pieces, so the result must be 2.
        Assert.Equal(2, txt.Split(new[] { lib_canc2.CAN2.get_xml_val(acuse, "Fecha=") }, StringSplitOptions.None).Length - 1);
        Assert.Contains("/Subtype/Image", System.Text.Encoding.ASCII.GetString(pdf));

        // Removing the signature, the Fecha attribute or the RfcEmisor attribute each gives its
        // own error, and pdf is left null.
        Assert.Equal("Acuse XML no tiene Firma SAT", CAN3.canc_pdf(acuse.Replace("SignatureValue", "X"), out pdf, null, false));
        Assert.Equal("Acuse XML no tiene Fecha", CAN3.canc_pdf(acuse.Replace(" Fecha=", " F="), out pdf, null, false));
        Assert.Equal("Acuse XML no tiene RFC Emisor", CAN3.canc_pdf(acuse.Replace(" RfcEmisor=", " R="), out pdf, null, false));
        Assert.Null(pdf);
    }
}
