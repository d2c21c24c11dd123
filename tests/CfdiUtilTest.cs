/*
 * Checks CfdiUtil's file, log, text, XML, date and validation helpers without a database. Dir, Rfc
 * and Disco come from Comun through the static using.
 */
using System;
using System.IO;
using System.Text;
using lib_r;
using Xunit;
using static Comun;

// lib_r's files, log, text/XML, dates and checks.
public class CfdiUtilTest
{
    [Fact]
    public void Archivos()
    {
        string d = Dir();
        Assert.Equal("", CfdiUtil.saveFile3(d, Rfc, "2011-10", "u.xml", "José"));
        // A second save to the same path is expected to fail and leave the first content in place.
        Assert.StartsWith("@Ya existe ", CfdiUtil.saveFile3(d, Rfc, "2011-10", "u.xml", "otro"));
        string f = d + "/" + Rfc + "/2011-10/u.xml";
        Assert.Equal("José", CfdiUtil.lee_arch_ut8(f));
        // lee_arch is expected to turn each byte into one character, so the two UTF-8 bytes of é
        // come back as two characters.
        Assert.Equal("Jos\u00c3\u00a9", CfdiUtil.lee_arch(f));
        Assert.Equal("", CfdiUtil.saveFile5(f, new byte[] { 65 }));
        Assert.Equal(new byte[] { 65 }, CfdiUtil.file_bytes(f));
        // The file is held open with shared read and write, and file_bytes must still read it.
        using (new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            Assert.Equal(new byte[] { 65 }, CfdiUtil.file_bytes(f));
        Assert.Equal("", CfdiUtil.borra3(d, Rfc, "2011-10", "u.xml"));
        Assert.False(File.Exists(f));
        Assert.Null(CfdiUtil.file_bytes(f));
        Assert.Equal("", CfdiUtil.lee_arch(f));
        // An empty month puts the file straight under the RFC folder.
        CfdiUtil.saveFile3(d, Rfc, "", "v", "x");
        CfdiUtil.delFile3(d, Rfc, "", "v", "");
        Assert.False(File.Exists(d + "/" + Rfc + "/v"));
    }

    [Fact]
    public void WriteLogFile_agrega_al_log_del_dia()
    {
        CfdiUtil.WriteLogFile("err", "uno");
        CfdiUtil.WriteLogFile("err", "dos");
        string hoy = DateTime.Now.ToString("yyyy-MM-dd");
        // Both calls append to the same dated file, and each line ends in \n.
        Assert.Equal("uno\ndos\n", File.ReadAllText(Disco + "/cfdi/" + hoy + "/log/err" + hoy + ".txt"));
    }

    [Fact]
    public void Reglas_de_texto_y_xml()
    {
        // Runs of spaces collapse to one, an existing &amp; is not escaped again, and both quote
        // marks become entities.
        Assert.Equal("a &amp; b&amp;c &lt;d&gt; &quot;&apos;", CfdiUtil.xml_encode("a  &  b&amp;c   <d> \"'", 'X'));
        Assert.Equal("a\tb\n|", CfdiUtil.xml_encode("a\tb\n|", 'X'));
        // With ' ' as the second argument, tab, newline and carriage return become spaces and '|'
        // becomes '!'; with 'X' they are kept.
        Assert.Equal("a b !c ", CfdiUtil.xml_encode("a\tb\n|c\r", ' '));
        Assert.Equal("<a & \"'>", CfdiUtil.xml_decode(CfdiUtil.xml_encode("<a & \"'>", 'X')));
        Assert.Equal("<a>", CfdiUtil.xml_decode(new StringBuilder("&lt;a&gt;")).ToString());
        Assert.Equal("a b !c", CfdiUtil.cadena_encode("a   b\n|c"));
        Assert.Equal("a b\t\tc", CfdiUtil.comprime2("a   b\t\tc"));
        Assert.Equal('f', CfdiUtil.conv_hex((char)15));
        Assert.Equal('x', CfdiUtil.conv_hex((char)16));

        string xml = "<c sello=\"S1\" noCertificado=\"N1\"><t UUID=\"U\" FechaTimbrado=\"2011-10-05T17:10:37\" selloSAT=\"SS\" noCertificadoSAT=\"NS\" a=\"x&amp;y\"/></c>";
        // A name ending in '=' stops sello from matching selloSAT. Entities in the value come back
        // decoded, and a missing name gives "".
        Assert.Equal("S1", CfdiUtil.get_xml(xml, "sello="));
        Assert.Equal("SS", CfdiUtil.get_xml(xml, "selloSAT"));
        Assert.Equal("x&y", CfdiUtil.get_xml(xml, "a="));
        Assert.Equal("", CfdiUtil.get_xml(xml, "nada"));
        string u, ss, sn, so, cad, sc; DateTime f;
        CfdiUtil.get_timbre(xml, out u, out f, out ss, out sn, out so, out cad, out sc);
        // The chain joins UUID, FechaTimbrado, the document's sello and noCertificadoSAT.
        Assert.Equal("||1.0|U|2011-10-05T17:10:37|S1|NS||", cad);
        Assert.Equal(new[] { "U", "SS", "NS", "S1", "N1" }, new[] { u, ss, sn, so, sc });
    }

    [Fact]
    public void Fechas()
    {
        var dt = new DateTime(2011, 10, 5, 17, 10, 37);
        Assert.Equal("2011-10-05T17:10:37", CfdiUtil.fecha_xml(dt));
        Assert.Equal(dt, CfdiUtil.str_dt("2011/10/05T17:10:37"));
        Assert.Equal(new DateTime(2011, 10, 5, 7, 1, 2), CfdiUtil.str_dt("2011-10-05T7:01:02"));
        var error = new DateTime(1900, 1, 1);
        // 1900-01-01 is the result for any rejected input: empty text, a space instead of 'T',
        // month 13 or a year before 1900.
        foreach (string s in new[] { "", "2011-10-05 17:10:37", "2011-13-05T17:10:37", "1899-10-05T17:10:37" })
            Assert.Equal(error, CfdiUtil.str_dt(s));
        Assert.Equal(dt, CfdiUtil.str_dt2("2011-10-05 17:10:37"));
        Assert.Equal(error, CfdiUtil.str_dt2("mal"));
        Assert.Equal(dt.Date, CfdiUtil.ParseDateYmd("20111005"));
        Assert.Equal(dt.Date, CfdiUtil.ParseDateYmd("2011-10-05"));
        // Rejected here: seven digits, a letter in the month, year 1899, month 0, day 32 and a day
        // past the month's end.
        foreach (string s in new[] { "2011105", "2011-1x-05", "1899-10-05", "2011-00-05", "2011-10-32", "2011-02-30" })
            Assert.Equal(error, CfdiUtil.ParseDateYmd(s));
        Assert.Matches("^[0-9]{18}$", CfdiUtil.nom_hora());
        Assert.Equal("date_format(x,'%Y-%m-%d')", CfdiUtil.FormatDateDay("x"));
        Assert.Equal("date_format(x,'%Y-%m-%d %H:%i')", CfdiUtil.FormatDateMinute("x"));
    }

    [Fact]
    public void Validaciones()
    {
        // Hex letters pass in either case; a short, dashless or overlong form fails.
        Assert.True(CfdiUtil.valida_uuid("26485270-6647-4d97-A7AB-7578DDAC3F52"));
        foreach (string u in new[] { null, "26485270-6647-4D97-A7AB-7578DDAC3F5", "26485270x6647-4D97-A7AB-7578DDAC3F52", "26485270-6647-4D97-A7AB-7578DDAC3F5-" })
            Assert.False(CfdiUtil.valida_uuid(u));
        Assert.True(CfdiUtil.valida_email("ana.p_1@mi-dominio.com.mx"));
        foreach (string e in new[] { "a@b", "ab.mx", "a@@b.mx", "a@b@c.mx", "a@b.mx.", "a'@b.mx", "a..b@c.mx", "a@b.mx;c@d.mx", "a b@c.mx", "a<b>@c.mx" })
            Assert.False(CfdiUtil.valida_email(e));
        Assert.Matches("^[a-zA-Z0-9]{9}$", CfdiUtil.gen_pwd("u", "n"));
        Assert.Equal("", CfdiUtil.gen_pwd("", "n"));
        // A code without a message comes back unchanged.
        Assert.Equal("Folio Fiscal no existe", CfdiUtil.err_sat("205"));
        Assert.Equal("999", CfdiUtil.err_sat("999"));
    }
}
