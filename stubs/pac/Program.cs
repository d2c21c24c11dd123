// Stand-in for the outside services that can't be had here: the stamping service (sellar.aspx,
// timbrar.aspx), the cancellation service (UUID.aspx, cancelar.aspx, AcuseSat.aspx) and the XML
// signer on port 8080, all over HTTPS. It does the work of the calls made, with its own key; state
// lives in memory.
// Errors are HTTP 200 with a body starting "@@", as the callers expect.
using System.Collections.Concurrent;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

var timbres = new ConcurrentDictionary<string, string>();   // UUID -> RFC that stamped it
var acuses = new ConcurrentDictionary<string, string>();    // UUID cancelled -> its acuse
var saldos = new ConcurrentDictionary<string, int>();
RSA propia = RSA.Create(2048);
string certSat = "3000" + Random.Shared.NextInt64(1000000000000000, 9999999999999999);

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k =>
{
    var tls = X509Certificate2.CreateFromPemFile(args[0], args[1]);
    k.Listen(IPAddress.Loopback, 443, o => o.UseHttps(tls));
    k.Listen(IPAddress.Loopback, 8080, o => o.UseHttps(tls));
});
var app = builder.Build();

string Ahora() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
string Esc(string s) => SecurityElement.Escape(s);
async Task<string> Cuerpo(HttpRequest r) => await new StreamReader(r.Body).ReadToEndAsync();

Dictionary<string, string> Lineas(string texto)
{
    var d = new Dictionary<string, string>();
    foreach (var l in texto.Split('\n'))
    {
        int i = l.IndexOf('=');
        if (i > 0) d.TryAdd(l[..i].Trim(), l[(i + 1)..].TrimEnd('\r'));
    }
    return d;
}

string Llave(Dictionary<string, string> d, out RSA rsa, out X509Certificate2 cer)
{
    rsa = RSA.Create();
    cer = null;
    try
    {
        rsa.ImportEncryptedPkcs8PrivateKey(d.GetValueOrDefault("PWDK", ""), Convert.FromBase64String(d.GetValueOrDefault("KEYF", "")), out _);
        cer = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(d.GetValueOrDefault("CERT", "")));
        return "";
    }
    catch (Exception e) { return "@@Error al abrir la llave privada o el certificado: " + e.Message; }
}

string Sello(RSA rsa, string cadena) =>
    Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(cadena), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

string Tfd(string rfc, string selloCfd)
{
    string uuid = Guid.NewGuid().ToString().ToUpper(), fecha = Ahora();
    string sat = Sello(propia, $"||1.0|{uuid}|{fecha}|{selloCfd}|{certSat}||");
    timbres[uuid] = rfc.ToUpper();
    return $"<tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" version=\"1.0\" UUID=\"{uuid}\" FechaTimbrado=\"{fecha}\" selloCFD=\"{selloCfd}\" noCertificadoSAT=\"{certSat}\" selloSAT=\"{sat}\"/>";
}

string Firmar(string xml, RSA rsa, X509Certificate2 cer)
{
    var doc = new XmlDocument { PreserveWhitespace = true };
    doc.LoadXml(xml);
    var sx = new SignedXml(doc) { SigningKey = rsa };
    var r = new Reference("");
    r.AddTransform(new XmlDsigEnvelopedSignatureTransform());
    sx.AddReference(r);
    sx.KeyInfo = new KeyInfo();
    sx.KeyInfo.AddClause(cer != null ? new KeyInfoX509Data(cer) : new RSAKeyValue(propia));
    sx.ComputeSignature();
    doc.DocumentElement.AppendChild(doc.ImportNode(sx.GetXml(), true));
    return doc.OuterXml;
}

// 201 stamped here by that RFC and now cancelled, 202 cancelled before, 203 stamped by another RFC,
// 205 unknown.
string Acuse(string rfc, IEnumerable<string> uuids)
{
    rfc = rfc.ToUpper();
    var sb = new StringBuilder($"<Acuse xmlns=\"http://cancelacfd.sat.gob.mx\" Fecha=\"{Ahora()}\" RfcEmisor=\"{Esc(rfc)}\">");
    var nuevos = new List<string>();
    foreach (var u0 in uuids)
    {
        string u = u0.Trim().ToUpper();
        string st = acuses.ContainsKey(u) ? "202" : !timbres.TryGetValue(u, out var de) ? "205" : de != rfc ? "203" : "201";
        if (st == "201") nuevos.Add(u);
        sb.Append($"<Folios><UUID>{Esc(u)}</UUID><EstatusUUID>{st}</EstatusUUID></Folios>");
    }
    string acuse = Firmar(sb.Append("</Acuse>").ToString(), propia, null);
    foreach (var u in nuevos) acuses[u] = acuse;
    return acuse;
}

// A PDF of one page with the given lines.
byte[] Pdf(params string[] lineas)
{
    var txt = new StringBuilder("BT /F1 12 Tf 50 740 Td");
    foreach (var l in lineas) txt.Append($" ({l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")}) Tj 0 -16 Td");
    txt.Append(" ET");
    string[] obj = {
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
        $"<< /Length {txt.Length} >>\nstream\n{txt}\nendstream",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
    var sb = new StringBuilder("%PDF-1.4\n");
    var pos = new List<int>();
    for (int i = 0; i < obj.Length; i++) { pos.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{obj[i]}\nendobj\n"); }
    int xref = sb.Length;
    sb.Append($"xref\n0 {obj.Length + 1}\n0000000000 65535 f \n");
    foreach (var p in pos) sb.Append($"{p:D10} 00000 n \n");
    sb.Append($"trailer\n<< /Size {obj.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    return Encoding.ASCII.GetBytes(sb.ToString());
}

// pelvetro: header lines, then the invoice as RECEPTOR=, NOMBRE=, TOTAL= lines.
app.MapPost("/sellar/sellar.aspx", async (HttpRequest req) =>
{
    var d = Lineas(await Cuerpo(req));
    string e = Llave(d, out var rsa, out var cer);
    if (e != "") return e;
    string rfc = d.GetValueOrDefault("RFC", "").ToUpper(), receptor = d.GetValueOrDefault("RECEPTOR", ""), nombre = d.GetValueOrDefault("NOMBRE", ""), total = d.GetValueOrDefault("TOTAL", "");
    if (receptor == "" || total == "") return "@@La factura no tiene RECEPTOR o TOTAL";
    string fecha = Ahora();
    string sello = Sello(rsa, $"||3.2|{fecha}|{rfc}|{receptor}|{nombre}|{total}||");
    string xml = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/3\" version=\"3.2\" fecha=\"{fecha}\" total=\"{Esc(total)}\" noCertificado=\"{cer.SerialNumber}\" sello=\"{sello}\">" +
        $"<cfdi:Emisor rfc=\"{Esc(rfc)}\"/><cfdi:Receptor rfc=\"{Esc(receptor)}\" nombre=\"{Esc(nombre)}\"/><cfdi:Complemento>{Tfd(rfc, sello)}</cfdi:Complemento></cfdi:Comprobante>";
    if (d.GetValueOrDefault("GPDF") != "SI") return xml;
    string uuid = xml.Split("UUID=\"")[1][..36];
    byte[] logo = Convert.FromBase64String(d.GetValueOrDefault("LOGO", ""));
    return xml + "!!!@@#@@!!!\n" + Convert.ToBase64String(Pdf("CFDI " + uuid, "Emisor " + rfc + "  Receptor " + receptor, "Total " + total,
        "Logo " + logo.Length + " bytes, y " + d.GetValueOrDefault("YINI", "0") + "-" + d.GetValueOrDefault("YFIN", "0")));
});

// lib_rest2.ws_rest: a sealed CFDI in, its TimbreFiscalDigital out, the balance in a header.
app.MapPost("/timbre/timbrar.aspx", async (HttpContext ctx) =>
{
    string rfc = ctx.Request.Query["rfc"].ToString().ToUpper(), xml = await Cuerpo(ctx.Request);
    var doc = new XmlDocument();
    try { doc.LoadXml(xml); } catch (Exception e) { return "@@301 XML mal formado " + e.Message; }
    if (xml.Contains("TimbreFiscalDigital")) return "@@307 CFDI contiene timbre previo";
    string sello = doc.DocumentElement.GetAttribute("sello");
    if (sello == "") return "@@302 Sello mal formado o invalido";
    ctx.Response.Headers["saldo"] = saldos.AddOrUpdate(rfc, 99, (_, s) => s - 1).ToString();
    return Tfd(rfc, sello);
});

// telvitra and lib_rest2.cancela_uuid: the key opened with PWDK; ACUS=SI asks for the acuse.
app.MapPost("/cancela/UUID.aspx", async (HttpRequest req) =>
{
    var d = Lineas(await Cuerpo(req));
    string e = Llave(d, out _, out _);
    if (e != "") return e;
    string acuse = Acuse(d.GetValueOrDefault("RFC", ""), new[] { d.GetValueOrDefault("UUID", "") });
    return d.GetValueOrDefault("ACUS") == "SI" ? acuse : acuse.Split("<EstatusUUID>")[1][..3];
});

// lib_rest2.ws_cancela: the signed <Cancelacion> of CAN2.gen_xml, checked with the certificate in it.
app.MapPost("/cancela/cancelar.aspx", async (HttpRequest req) =>
{
    var doc = new XmlDocument { PreserveWhitespace = true };
    try { doc.LoadXml(await Cuerpo(req)); } catch (Exception e) { return "@@301 XML mal formado " + e.Message; }
    var firma = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
    var sx = new SignedXml(doc);
    bool valida = false;
    try { sx.LoadXml((XmlElement)firma[0]); valida = sx.CheckSignature(); } catch (Exception) { }
    string rfc = doc.DocumentElement.GetAttribute("RfcEmisor");
    if (!valida) return $"<Acuse xmlns=\"http://cancelacfd.sat.gob.mx\" Fecha=\"{Ahora()}\" RfcEmisor=\"{Esc(rfc)}\" CodEstatus=\"302\"/>";
    return Acuse(rfc, doc.GetElementsByTagName("UUID").Cast<XmlNode>().Select(n => n.InnerText));
});

app.MapPost("/x/AcuseSat.aspx", (HttpRequest req) =>
    acuses.TryGetValue(req.Query["uuid"].ToString().ToUpper(), out var a) ? a : "@@No hay acuse de cancelacion del UUID " + req.Query["uuid"]);

// lib_canc2's fallback signer: key and certificate are file paths in the headers.
app.MapPost("/crypto/rest/xmldsig/sign", async (HttpRequest req) =>
{
    try
    {
        var rsa = RSA.Create();
        rsa.ImportEncryptedPkcs8PrivateKey(req.Headers["key-password"].ToString(), File.ReadAllBytes(req.Headers["private-key"].ToString()), out _);
        var cer = X509CertificateLoader.LoadCertificateFromFile(req.Headers["certificate"].ToString());
        return Results.Text(Firmar(await Cuerpo(req), rsa, cer));
    }
    catch (Exception e) { return Results.Text("Error al firmar: " + e.Message, statusCode: 500); }
});

app.Run();
