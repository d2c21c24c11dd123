/*
 * Reads a text invoice file plus key and certificate files named on the command line, posts them
 * with credentials to a remote stamping endpoint, and writes the results next to the input file.
 * Main checks the arguments, loads an optional logo and y values for the rfc through lee_logo,
 * then calls ws_sellar, which returns the XML reply or a string starting with "@@" on error. Main
 * turns that reply into a status text, built by get_uuid on success, and saves it as .sat, with
 * the XML as .xml and any embedded PDF as .pdf. When the seventh argument is CBB, gen_cbb draws a
 * QR image from the XML into .jpg.
 */
using System.IO;
using System;
using System.Text;
//-----------------------------------------
using lib_q;
using lib_r;

public class CfdiStamper
{
public static void Main(string[] args) 
{
// Eight arguments are required; the ninth, email, is optional.
if (args.Length < 8) { LogMessage("Uso:  pelvetro  rfc  pwd    archivo  archivo_key   archivo_cer  pwd_key  servicio   PDF   email"); return; }

try 
{
DateTime t_ini=DateTime.Now;

string res="";
string err="";
string pdf="";
string path="";

string	servicio="stamp.provider.example";

string	rfc=args[0];
string	pwdw=args[1];

string	arch_txt=args[2];
string	arch_key=args[3];
string	arch_cer=args[4];

string	pwdk=args[5];
string	modo=args[6];
string	cbb=args[7];	// SI  or  NO
string	email="";
if (args.Length >= 9) email=args[8];
// modo is later sent to ws_sellar as its servicio parameter, which fills the SERV line.
if (modo!="PROD" && modo!="PRUEBAS") { LogMessage("error en servicio solo PROD o PRUEBAS, dio "+modo); return;}

string cbb1="";
// CBB asks for a local QR image; cbb is then reset to NO, and that value goes out as the GPDF
// line.
if (cbb=="CBB") { cbb1="SI"; cbb="NO"; }

if (email!="") 
{
// Addresses are separated by ';', and every one must pass valida_email or the run stops before
// anything is sent.
string[] correos=email.Split(';');
bool todos=true;
if (correos==null || correos.Length<=0) todos=false; else
foreach (string email1 in correos)
if (!CfdiUtil.valida_email(email1)) todos=false;
if (!todos) { LogMessage("Email invalido "+email); return; }
}

// formar archivo ini para pasar al ws
string ini="";
Encoding enc1=Encoding.Default;
// A file named ENCODING_UTF8 in the working directory switches reading to UTF-8; the reader also
// detects a byte order mark.
if (File.Exists("ENCODING_UTF8")) enc1=Encoding.UTF8;
if (!File.Exists(arch_txt)) err="No hay Archivo "+arch_txt; else
{
StreamReader sr=new StreamReader(arch_txt,enc1,true);
ini=sr.ReadToEnd();
sr.Close();
byte[]	cert=CfdiUtil.file_bytes(arch_cer); 
byte[]	key = CfdiUtil.file_bytes(arch_key); 

if (ini=="")	err=arch_txt+"  vacio"; else
if (cert==null || cert.Length<=0) err=arch_cer+"  vacio"; else
if (key==null || key.Length<=0) err=arch_key+"  vacio"; else
{
string resp="";
byte[] dec_key=null;
byte[] dec_pdf=null;
string logo="";
int y_ini=0;
int y_fin=0;

lee_logo(rfc,out logo,out y_ini,out y_fin);

resp=ws_sellar(servicio,rfc,pwdw,pwdk,key,cert,modo,cbb,email,ini,logo,y_ini,y_fin);

while(resp.Length>3 && resp[0]==' ') resp=resp.Substring(1);
// The status text starts with a code line: 1 success, 2 transmission failure, 3 any other error.
// An "@@" reply becomes code 3 without the prefix, and a reply not starting with '<' becomes code
// 3 as it is.
if (resp=="")	err="3\nregreso vacio"; else
if (resp=="@@TXM")	err="2\nError de Transmision"; else
if (resp.Length>3 && resp[0]=='@' && resp[1]=='@')
	err="3\n"+resp.Substring(2)+"\n";
	else
if (resp[0]!='<')	err="3\n"+resp+"\n"; else
{
string	resp1=resp;
// The service may append a base64 PDF after this marker; the text before it is kept as the XML,
// and the text after it is decoded into dec_pdf.
if (resp1.Contains("!!!@@#@@!!!"))
	{
	int	j=resp1.IndexOf("!!!@@#@@!!!");
	pdf=resp1.Substring(j+12);
	resp1=resp1.Substring(0,j);

	dec_pdf=Convert.FromBase64String(pdf);
	}

res=resp1;
err="1\n"+get_uuid(resp1);
}

// res stays empty on every error, so .xml is written only on success.
if (res!="")
	{
	path=arch_txt+".xml";
	if (File.Exists(path)) File.Delete(path);
	dec_key=Encoding.UTF8.GetBytes(res);
	CfdiUtil.saveFile5(path,dec_key);
	}

LogMessage(err);

path=arch_txt+".sat";
if (File.Exists(path)) File.Delete(path);
dec_key=Encoding.UTF8.GetBytes(err);
err=CfdiUtil.saveFile5(path,dec_key);

if (dec_pdf!=null && dec_pdf.Length > 0)
{
	path=arch_txt+".pdf";
	if (File.Exists(path)) File.Delete(path);
	err=CfdiUtil.saveFile5(path,dec_pdf);
}

TimeSpan tardo=DateTime.Now.Subtract(t_ini);
decimal segundos=(decimal)tardo.TotalSeconds;
LogMessage("Tardo= "+segundos);

// The QR image is built from the XML after the .sat file is already saved.
if (cbb1=="SI")
{
	path=arch_txt+".jpg";
	if (File.Exists(path)) File.Delete(path);
        err=gen_cbb(path,res);
                if (err!="")    LogMessage(err);
}
// Returning here skips the .sat write below, which serves only the missing or empty input cases.
return;
}
}	// fin archivo ini OK

path=arch_txt+".sat";
if (File.Exists(path)) File.Delete(path);
CfdiUtil.saveFile5(path,Encoding.UTF8.GetBytes(err));
}
catch (Exception ex) { Console.WriteLine("Error "+ex.ToString()); }
}

public static void LogMessage(String s) { Console.WriteLine(s); }

//-----------------------------------------------
public static string get_uuid(string xml1)
{
string	uuid=CfdiUtil.get_xml(xml1,"UUID");
DateTime fec_t=CfdiUtil.str_dt(CfdiUtil.get_xml(xml1,"FechaTimbrado"));
string	selloSAT=CfdiUtil.get_xml(xml1,"selloSAT");
string	noCertificadoSAT=CfdiUtil.get_xml(xml1,"noCertificadoSAT");
string	sello=CfdiUtil.get_xml(xml1,"sello=");
string	noCertificado=CfdiUtil.get_xml(xml1,"noCertificado=");
// The stamp chain is built from uuid, the stamp date, the issuer's sello and noCertificadoSAT.
string	cadena_sat=CfdiUtil.gen_cadena_tim(uuid,fec_t,sello,noCertificadoSAT);
string	res;
res="UUID="+uuid+
"\nFECHA-TIMBRE="+CfdiUtil.fecha_xml(fec_t)+
"\nSERIE-SAT="+noCertificadoSAT+
"\nSELLO-SAT="+selloSAT+
"\nCADENA-TIMBRE="+cadena_sat+
"\nSERIE-CER="+noCertificado+
"\nSELLO-ORIG="+sello+
"\n";

return res;
}


//-------------------------------------------
public static string ws_sellar(string host,string rfc,string pwd,string pve,byte[] key,byte[] cert,string servicio,string pdf,string email,string ini_txt,string logo,int y_ini,int y_fin)
{
System.Net.HttpWebRequest	oHttpWebRequest=null;
System.Net.HttpWebResponse	oHttpWebResponse=null;
string url="https://"+host+"/sellar/sellar.aspx";
string key1=Convert.ToBase64String(key);
string cert1=Convert.ToBase64String(cert);
// The body is NAME=value lines, with key and certificate as base64, followed by the raw ini text.
// MAIL and LOGO are added only when non-empty, YINI and YFIN only when positive.
string txt_mensaje="RFC ="+rfc+"\nPWDW="+pwd+"\nPWDK="+pve+"\nKEYF="+key1+"\nCERT="+cert1+"\nSERV="+servicio+"\nOPER=SELLAR\nGPDF="+pdf+"\n";
if (email!="") 	txt_mensaje+="MAIL="+email+"\n";
if (logo!="") 	txt_mensaje+="LOGO="+logo+"\n";
if (y_ini>0)	txt_mensaje+="YINI="+y_ini.ToString()+"\n";
if (y_fin>0)	txt_mensaje+="YFIN="+y_fin.ToString()+"\n";
txt_mensaje+=ini_txt;
string respuesta="";
// Any exception while sending or reading is logged and returned as "@@TXM", which Main reports
// with code 2.
try{
byte[] cfdiBytes=System.Text.Encoding.UTF8.GetBytes(txt_mensaje);
oHttpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create( url );
oHttpWebRequest.Method = "POST";
oHttpWebRequest.ContentType = "text/plain";
// The timeout is in milliseconds, so 90000 is 90 seconds.
oHttpWebRequest.Timeout = 90000;
oHttpWebRequest.ContentLength = cfdiBytes.Length;
System.IO.Stream requestStream = oHttpWebRequest.GetRequestStream();
requestStream.Write(cfdiBytes, 0, cfdiBytes.Length);
requestStream.Close();
oHttpWebResponse = (System.Net.HttpWebResponse)oHttpWebRequest.GetResponse();
StreamReader spr = new StreamReader(oHttpWebResponse.GetResponseStream());
respuesta = spr.ReadToEnd();
spr.Close();
// An empty reply becomes an "@@" string, so Main reports it with code 3.
if (respuesta=="") return "@@Error Respuesta vacia";
return respuesta;
}
catch(Exception ex) { Console.WriteLine("Error TXM "+url+"   err="+ex.ToString()+"\n\n"); return "@@TXM"; }
}


//---------------------------------------------
public static void lee_logo(string rfc,out string logo,out int y_ini,out int y_fin)
{
// These defaults make ws_sellar leave out the LOGO, YINI and YFIN lines.
logo="";
y_ini=0;
y_fin=0;

string	arch="";
// The logo is taken from a file named after the rfc with .jpg, in the working directory.
arch=rfc+".jpg";
if (File.Exists(arch))
	{
	byte[]	buf=CfdiUtil.file_bytes(arch);
	if (buf!=null)
		{
		try{ logo=Convert.ToBase64String(buf); }
		catch(Exception) { logo=""; }
		}
	}

// The rfc.y file is split on commas. The first token sets y_ini and the second y_fin, each only
// when Q.es_num accepts it. Parsing stops at the first rejected token, so a bad first token also
// leaves y_fin at 0.
arch=rfc+".y";
if (File.Exists(arch))
	{
	arch=CfdiUtil.lee_arch_ut8(arch);
	string[] ToKens=arch.Split(',');
	if (ToKens.Length <= 0) return;
	if (!Q.es_num(ToKens[0])) return;
	y_ini=Q.char_to_num(ToKens[0]);
	if (ToKens.Length<2) return;
	if (!Q.es_num(ToKens[1])) return;
	y_fin=Q.char_to_num(ToKens[1]);
	}
}

//--------------------------------------------
public static string gen_cbb(string fname,string cfdi)
{
if (cfdi=="" || !cfdi.Contains("<cfdi"))  return "No hay XML";
System.Xml.XmlDocument miDoc = new System.Xml.XmlDocument();
// With a null resolver, no external resources named in the XML are fetched.
miDoc.XmlResolver = null;
miDoc.LoadXml(cfdi);
System.Xml.XmlNamespaceManager nsmgr=new System.Xml.XmlNamespaceManager(miDoc.NameTable);
// These prefixes are what the XPath queries below use.
nsmgr.AddNamespace("cfdi", "http://www.sat.gob.mx/cfd/3");
nsmgr.AddNamespace("tfd", "http://www.sat.gob.mx/TimbreFiscalDigital");

string rfc_e = miDoc.SelectSingleNode("//cfdi:Emisor/@rfc", nsmgr).Value;
string rfc_r = miDoc.SelectSingleNode("//cfdi:Receptor/@rfc", nsmgr).Value;
string totl = miDoc.SelectSingleNode("//cfdi:Comprobante/@total", nsmgr).Value;
string uuid = miDoc.SelectSingleNode("//tfd:TimbreFiscalDigital/@UUID", nsmgr).Value;

try
{
// The QR payload is a query string of issuer rfc, receiver rfc, the total passed through Q.editn,
// and the uuid in upper case.
string cbb="?re="+rfc_e+
	"&rr="+rfc_r+
	"&tt="+Q.editn(totl,"9(10).999999")+
	"&id="+uuid.ToUpper();

ThoughtWorks.QRCode.Codec.QRCodeEncoder qrcode = new ThoughtWorks.QRCode.Codec.QRCodeEncoder();
qrcode.QRCodeEncodeMode = ThoughtWorks.QRCode.Codec.QRCodeEncoder.ENCODE_MODE.BYTE;
// The QR code uses byte mode, scale 3, version 7 and error correction level M.
qrcode.QRCodeScale = 3;
qrcode.QRCodeVersion = 7;
qrcode.QRCodeErrorCorrect = ThoughtWorks.QRCode.Codec.QRCodeEncoder.ERROR_CORRECTION.M;

System.Drawing.Image image = qrcode.Encode(cbb);
if (image==null) return "Error Generar Imagen Codigo de Barras: "+cbb;
image.Save(fname, System.Drawing.Imaging.ImageFormat.Jpeg);
}
catch(Exception ex) { return "Error cerrar QR barcode="+ex.ToString(); }

// An empty string means success; Main logs the result only when it is not empty.
return "";
}


}
