/*
 * Runs the built telvitra and pelvetro executables under Mono and reads back what they leave
 * behind. Each test works in a fresh temporary directory from Dir(). The checks cover the .sat
 * status file, the XML, the PDF through pdftotext and, for pelvetro's CBB mode, the QR image
 * through zbarimg. Telvitra is given UUIDs that Timbrado has just stamped, so its cancellations
 * find them.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static Comun;

// telvitra and pelvetro run as their users run them, against the stand-in services.
public class ProgramasTest
{
    /// <summary>
    /// The path is derived from this test assembly's output folder: if Bin ends in
    /// /tests/bin/Debug/, it becomes /001_part/bin/Debug/telvitra.exe under the same root.
    /// </summary>
    static readonly string Telvitra = Bin.Replace("/tests/bin/", "/001_part/bin/") + "telvitra.exe";
    static readonly string Pelvetro = Bin.Replace("/tests/bin/", "/002_part/bin/") + "pelvetro.exe";
    const string User = "USUARIOPRUEBA1";

    [Fact]
    public void Telvitra_cancela_un_uuid_timbrado()
    {
        string dir = Dir(), uuid = Timbrado(), canc = dir + "/CANC_" + uuid;
        // The UUID is passed lowercased, yet the files are expected under the case Timbrado
        // returned.
        Mono(Telvitra, dir, User, "pwdws", Rfc, uuid.ToLower(), Key, Cer, Pwd, dir);
        Assert.Equal("1", File.ReadAllText(canc + ".sat"));
        Assert.Contains("<EstatusUUID>201</EstatusUUID>", File.ReadAllText(canc + ".xml"));
        Assert.Contains("201 Folio Fiscal Cancelado Exitosamente", Pdftotext(canc + ".pdf"));
        string log = File.ReadAllText(dir + "/telvitra.log");
        Assert.Contains("pwd1=***", log);
        Assert.DoesNotContain(Pwd, log);
        Assert.DoesNotContain("pwdws", log);
    }

    [Fact]
    public void Telvitra_revisa_entradas_y_errores_del_servicio()
    {
        string dir = Dir(), uuid = Timbrado(), vacio = dir + "/vacio.key";
        File.WriteAllText(vacio, "");
        // Each case holds the expected output text first and the program arguments after it; the
        // seven-argument case lacks the key password.
        string[][] casos = {
            new[] { "Uso:", User, "p", Rfc, uuid, Key, Cer },
            new[] { "no existe", User, "p", Rfc, uuid, Key, Cer, Pwd, dir + "/no" },
            new[] { "Usuario Web Service", "CORTO", "p", Rfc, uuid, Key, Cer, Pwd },
            new[] { "Password del WebService vacio", User, " ", Rfc, uuid, Key, Cer, Pwd },
            new[] { "RFC invalido", User, "p", "EEJ0101", uuid, Key, Cer, Pwd },
            new[] { "UUID invalida", User, "p", Rfc, "123", Key, Cer, Pwd },
            new[] { "Password invalido", User, "p", Rfc, uuid, Key, Cer, " " },
            new[] { "no existe", User, "p", Rfc, uuid, dir + "/x.key", Cer, Pwd },
            new[] { "no existe", User, "p", Rfc, uuid, Key, dir + "/x.cer", Pwd },
            new[] { "vacio", User, "p", Rfc, uuid, vacio, Cer, Pwd } };
        foreach (var c in casos)
        {
            Assert.Contains(c[0], Mono(Telvitra, dir, c.Skip(1).ToArray()));
            Assert.False(Directory.GetFiles(dir, "CANC_*").Any(), c[0]);
        }
        // This UUID was never stamped, yet the call still yields an XML and a PDF, both carrying
        // status 205.
        string otro = "00000000-0000-4000-8000-000000000000";
        Mono(Telvitra, dir, User, "p", Rfc, otro, Key, Cer, Pwd);
        Assert.Contains("205", File.ReadAllText(dir + "/CANC_" + otro + ".xml"));
        Assert.Contains("205 Folio Fiscal no existe", Pdftotext(dir + "/CANC_" + otro + ".pdf"));
        // With eight arguments no output directory is given, so the files land in dir, the working
        // directory; a wrong key password gives status 3 and the message in the .sat.
        Mono(Telvitra, dir, User, "p", Rfc, uuid, Key, Cer, "mala");
        Assert.StartsWith("3\n@@Error al abrir la llave", File.ReadAllText(dir + "/CANC_" + uuid + ".sat"));
    }

    static string Factura(string dir, string nombre = "Cliente Ejemplo")
    {
        File.WriteAllText(dir + "/f.txt", "RECEPTOR=XAXX010101000\nNOMBRE=" + nombre + "\nTOTAL=1160\n", new UTF8Encoding(false));
        return dir + "/f.txt";
    }

    [Fact]
    public void Pelvetro_sella_con_pdf_logo_y_utf8()
    {
        string dir = Dir(), f = Factura(dir, "José Peña");
        // The logo and the .y file are found by the emisor RFC; the PDF text reports the logo size
        // and the two .y numbers joined by a dash.
        File.WriteAllBytes(dir + "/" + Rfc + ".jpg", new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        File.WriteAllText(dir + "/" + Rfc + ".y", "120,300");
        File.WriteAllText(dir + "/ENCODING_UTF8", "");
        Mono(Pelvetro, dir, Rfc, "pwdws", f, Key, Cer, Pwd, "PRUEBAS", "SI", "a@b.mx;c@d.mx");
        string xml = File.ReadAllText(f + ".xml"), sat = File.ReadAllText(f + ".sat");
        Assert.Contains("nombre=\"José Peña\"", xml);
        // On success the .sat holds status 1, then UUID=, FECHA-TIMBRE=, CADENA-TIMBRE= and
        // SELLO-ORIG= lines whose values match the stamped XML.
        Assert.StartsWith("1\nUUID=" + lib_r.CfdiUtil.get_xml(xml, "UUID") + "\nFECHA-TIMBRE=", sat);
        Assert.Contains("\nCADENA-TIMBRE=||1.0|", sat);
        Assert.Contains("\nSELLO-ORIG=" + lib_r.CfdiUtil.get_xml(xml, "sello=") + "\n", sat);
        Assert.Contains("Logo 4 bytes, y 120-300", Pdftotext(f + ".pdf"));
    }

    [Fact]
    public void Pelvetro_cbb_escribe_el_qr()
    {
        string dir = Dir(), f = Factura(dir);
        Mono(Pelvetro, dir, Rfc, "pwdws", f, Key, Cer, Pwd, "PRUEBAS", "CBB");
        string uuid = lib_r.CfdiUtil.get_xml(File.ReadAllText(f + ".xml"), "UUID");
        // The total 1160 is written with ten integer digits and six decimals, 0000001160.000000;
        // with CBB the QR goes to f.jpg and no PDF is made.
        Assert.Equal("QR-Code:?re=" + Rfc + "&rr=XAXX010101000&tt=0000001160.000000&id=" + uuid + "\n", Correr("zbarimg", dir, "-q", f + ".jpg"));
        Assert.False(File.Exists(f + ".pdf"));
    }

    [Fact]
    public void Pelvetro_errores()
    {
        string dir = Dir(), f = Factura(dir);
        // Seven arguments end after PRUEBAS and give the usage text; none of these three rejected
        // runs writes a .sat.
        Assert.Contains("Uso:", Mono(Pelvetro, dir, Rfc, "p", f, Key, Cer, Pwd, "PRUEBAS"));
        Assert.Contains("error en servicio", Mono(Pelvetro, dir, Rfc, "p", f, Key, Cer, Pwd, "OTRO", "NO"));
        Assert.Contains("Email invalido", Mono(Pelvetro, dir, Rfc, "p", f, Key, Cer, Pwd, "PROD", "NO", "a@b.mx;malo"));
        Assert.False(File.Exists(f + ".sat"));
        Mono(Pelvetro, dir, Rfc, "p", dir + "/no.txt", Key, Cer, Pwd, "PROD", "NO");
        Assert.Equal("No hay Archivo " + dir + "/no.txt", File.ReadAllText(dir + "/no.txt.sat"));
        Mono(Pelvetro, dir, Rfc, "p", f, Key, Cer, "mala", "PROD", "NO");
        // Unlike telvitra, the message follows the status line without @@, and no XML is written.
        Assert.StartsWith("3\nError al abrir la llave", File.ReadAllText(f + ".sat"));
        Assert.False(File.Exists(f + ".xml"));
    }
}
