using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using lib_rest2;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

// One test at a time: parallel first TLS connections under Mono failed here once, and the DB tests
// share tables.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// What the tests share: the test CSD, the stand-in's host, runs of the programs.
static class Comun
{
    public const string Rfc = "EEJ010101AA1", Pwd = "12345678a", Host = "stamp.provider.example";
    public static readonly string Raiz = Buscar(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string Key = Raiz + "/tests/data/csd.key", Cer = Raiz + "/tests/data/csd.cer";
    public static readonly string Disco = lib_00.AppConfig.disco = Dir();
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

    static string Buscar(string d) => File.Exists(Path.Combine(d, "cfdi.slnx")) ? d : Buscar(Path.GetDirectoryName(d.TrimEnd('/')));

    public static string Dir()
    {
        string d = Path.Combine(Path.GetTempPath(), "cfdi_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // Runs a program (the two programs under Mono, as their users do); returns what it printed.
    public static string Correr(string exe, string dir, params string[] args)
    {
        var sb = new StringBuilder();
        foreach (string a in args) sb.Append(" \"" + a + "\"");
        var psi = new ProcessStartInfo(exe, sb.ToString()) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi))
        {
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }
    }

    public static string Mono(string exe, string dir, params string[] args) => Correr("mono", dir, new[] { exe }.Concat(args).ToArray());

    public static string Pdftotext(string pdf) => Correr("pdftotext", ".", pdf, "-");

    // A CFDI sealed with the test key, as a caller of ws_rest makes it.
    public static string Cfdi(string complemento = "")
    {
        var llave = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.DecryptKey(Pwd.ToCharArray(), File.ReadAllBytes(Key));
        var rsa = DotNetUtilities.ToRSA(llave);
        string sello = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes("||3.2|" + Rfc + "|100.00||"), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
        return "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/3\" total=\"100.00\" sello=\"" + sello + "\"><cfdi:Emisor rfc=\"" + Rfc + "\"/>" + complemento + "</cfdi:Comprobante>";
    }

    // A UUID that the stand-in stamped for Rfc.
    public static string Timbrado()
    {
        string tim, cadena, xml, uuid, sello, serie; int saldo; DateTime f;
        string r = CfdiRestService.ws_rest(Host, Rfc, "pwd", Cfdi(), out tim, out cadena, out saldo, out xml, out uuid, out f, out sello, out serie);
        if (r != "") throw new Exception(r);
        return uuid;
    }
}
