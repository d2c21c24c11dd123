/*
 * Static helpers for a CFDI fiscal-document program. They cover fixed issuer data and XML
 * namespace strings, and file read and write under a dir/rfc/date/uuid layout. They also cover
 * date parsing and formatting, XML and pipe-chain text escaping, quote-based attribute extraction
 * from stamped XML, and email queuing and logging through SqlSession inserts. Checks of an RFC and
 * certificate number run against a certificate table in the LcoDatabase schema. File routines
 * report failure as null, "" or an error string instead of throwing, and the date parsers fall
 * back to 1900-01-01 on bad input. The lco_ queries switch to cert_validos2 when cert_validos is
 * empty, and lco_valida builds on ReadCertificateStatus.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using lib_00;
using lib_q;
using lib_ss;

namespace lib_r
{
public class CfdiUtil
{

/// <summary>
/// Issuer identity and address fields; they are public and not readonly, so any code can reassign
/// them.
/// </summary>
public static string emisor_nom = "Empresa Ejemplo S.A. de C.V.";
public static string emisor_rfc = "EEJ010101AA1";
public static string emisor_calle = "Calle Ejemplo";
public static string emisor_num_exterior="100";
public static string emisor_num_interior = "";
public static string emisor_colonia = "Colonia Ejemplo";
public static string emisor_localidad =  "Cd. Juarez";
public static string emisor_referencia="Entre Calle Uno y Calle Dos";
public static string emisor_municipio = "Cd. Juarez";
public static string emisor_estado = "CHIH";
public static string emisor_pais = "MEXICO";
public static string emisor_cp = "00000";

public static string CfdiNamespaceUri = "http://www.sat.gob.mx/cfd/3";
public static string XsiNamespaceUri = "http://www.w3.org/2001/XMLSchema-instance";
/// <summary>
/// Pairs the CFDI namespace with its XSD, separated by a space, as xsi:schemaLocation expects.
/// </summary>
public static string SchemaLocationUri = "http://www.sat.gob.mx/cfd/3 http://www.sat.gob.mx/sitio_internet/cfd/3/cfdv3.xsd";

/// <summary>
/// Built once from the URIs above during type initialization; reassigning a URI later does not
/// change these attribute texts.
/// </summary>
public static string CfdiNamespaceAttr = "xmlns:cfdi=\"" + CfdiNamespaceUri + "\"";
public static string XsiNamespaceAttr = "xmlns:xsi=\"" + XsiNamespaceUri + "\"";
public static string SchemaLocationAttr = "xsi:schemaLocation=\"" + SchemaLocationUri + "\"";

public static int gen_l=1;
/// <summary>
/// Schema name placed before cert_validos in every lco_ query below.
/// </summary>
public static string LcoDatabase = "efact_lco";


/// <summary>
/// Wraps var in an SQL date_format call, e.g. FormatDateDay("f") gives date_format(f,'%Y-%m-%d');
/// var is inserted as is.
/// </summary>
public static string FormatDateDay(string var)
{string z="date_format(" + var + ",'%Y-%m-%d')"; return z;}


public static string FormatDateMinute(string var)
{string z="date_format(" + var + ",'%Y-%m-%d %H:%i')"; return z;}


/// <summary>
/// Returns "" both for a missing or unreadable file and for an empty one; bytes become text through
/// Q.byte_str, not a named encoding.
/// </summary>
public static string lee_arch(string arch)  /* lee un archivo y lo pasa a un string */
{byte[] buf;
 buf = file_bytes(arch);
 if(buf==null) return "";
 string s = Q.byte_str(buf,0,buf.Length);
 return s;
}




public static string lee_arch_ut8(string arch)  /* lee un archivo y lo pasa a un string */
{byte[] buf;
 buf = file_bytes(arch);
 if(buf==null) return "";
 string s = Encoding.UTF8.GetString(buf);
 return s;
}


/// <summary>
/// FileShare.ReadWrite lets the file be read while another process has it open for writing; any
/// exception yields null, which both readers above test for.
/// </summary>
public static byte[] file_bytes(string archivo)
{byte[] B;
 try {
  using(FileStream f = File.Open(archivo,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
  {B = new byte[f.Length];
   f.Read(B,0,(int)f.Length);
  }
  return B;
 }catch(System.Exception){return null;}
}


/// <summary>
/// Collapses each run of ' ' to one space, e.g. "a   b" gives "a b"; tabs and other whitespace are
/// left as they are.
/// </summary>
public static string comprime2(string in1)
{int j,k;
 char c;
 if(!(in1.Length > 0)) return "";
 StringBuilder sb=new StringBuilder(in1);
 for(j=0;j < sb.Length;j++)
  {c=sb[j];
   if(c != ' ') continue;
   k=j+1;
   while(k < sb.Length && sb[k] == ' ') sb.Remove(k,1);
  }
 string s = sb.ToString();
 return s;
}


/// <summary>
/// Path is dir/rfc/fech/uuid, or dir/rfc/uuid when fech is empty; a missing file still returns "",
/// and only an exception gives an error string.
/// </summary>
public static string borra3(string dir,string rfc,string fech,string uuid)
{string f1=dir + "/" + rfc;
 if(fech != "")
   {f1=f1 + "/" + fech ;
   }
 string fname=f1 + "/" + uuid;
 try{
 // The return is unconditional; it runs whether or not a file was deleted.
 if(File.Exists(fname)) File.Delete(fname); return "";
 }catch(System.Exception e){return "Error borrar archivo " + fname + "   " + e;}
}


/// <summary>
/// Writes buf as UTF-8 to the same path layout as borra3, creating the rfc and date folders as
/// needed. Unlike saveFile5 it will not overwrite: an existing file or a write failure gives a
/// message starting with '@', and success gives "".
/// </summary>
public static string saveFile3(string dir,string rfc,string fech,string uuid,string buf)
{string f1=dir + "/" + rfc;
 if(!Directory.Exists(f1)) Directory.CreateDirectory(f1);

 if(fech != "")
   {f1=f1 + "/" + fech ;
    if(!Directory.Exists(f1)) Directory.CreateDirectory(f1);
   }
 string fname=f1 + "/" + uuid;
 if(File.Exists(fname)) return "@Ya existe " + fname;
 byte[] b=Encoding.UTF8.GetBytes(buf);
 string e2=CfdiUtil.saveFile5(fname,b);
 if(e2!="") return "@Error grabar archivo(" + fname + ")=" + e2 + "\n";
 return "";
}


/// <summary>
/// Returns "" on success or text starting "savefile5" with the exception on any failure.
/// </summary>
public static string saveFile5(string fname,byte[] b)
{
 try{
  // Deletes first; Create mode also empties a file that could not be deleted, so old content never
  // stays.
  if(File.Exists(fname)) 
    {try {File.Delete(fname);} catch(System.Exception){}
    }
  FileStream f;
  f=new FileStream(fname,FileMode.Create);
  f.Write(b,0,b.Length);
  f.Close();  
 return "";
 }catch(System.Exception e){return "savefile5 " + fname + "  Error=" +  e;}
}



/// <summary>
/// Same path layout as borra3, but with no exception handling, so a failed delete propagates to the
/// caller.
/// </summary>
public static string delFile3(string dir,string rfc,string fech,string uuid,string buf)
{string f1=dir + "/" + rfc;
 if(fech != "")
   {f1=f1 + "/" + fech ;
   }
 string fname=f1 + "/" + uuid;
 if(File.Exists(fname)) File.Delete(fname);
 return "";
}






/// <summary>
/// Appends buf and a newline to disco/cfdi/&lt;date&gt;/log/&lt;tipo&gt;&lt;date&gt;.txt, using the
/// date text from Q.editf and creating both folders; errors only go to the console, so a logging
/// failure is not raised to the caller.
/// </summary>
public static void WriteLogFile(string tipo,string buf)
{try{
 string yyyymmdd=Q.editf("aaaa-mm-dd");
 string dir_cfdi=AppConfig.disco + "/cfdi/" + yyyymmdd;
 if(!Directory.Exists(dir_cfdi)) Directory.CreateDirectory(dir_cfdi);
 dir_cfdi=dir_cfdi + "/log";
 if(!Directory.Exists(dir_cfdi)) Directory.CreateDirectory(dir_cfdi);
 dir_cfdi=dir_cfdi + "/" + tipo + yyyymmdd + ".txt";
 byte[] b=Encoding.UTF8.GetBytes(buf + "\n");
 FileStream f=new FileStream(dir_cfdi,FileMode.Append);
 f.Write(b,0,b.Length);
 f.Close();
 }catch(Exception e){Console.WriteLine("log3 Error=" + e);}
}



/// <summary>
/// Year, month, day, hour, minute and second take 4, 2, 2, 2, 2 and 2 digits and milliseconds take
/// 4, giving 18 digits that sort in time order.
/// </summary>
public static string nom_hora()
{DateTime f=DateTime.Now;
 string z="{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D4}";
 string w=String.Format(z,f.Year,f.Month,f.Day,f.Hour,f.Minute,f.Second,f.Millisecond);
 return w;
}


/// <summary>
/// Maps a value 0 to 15 held in a char to its lowercase hex digit, e.g. (char)11 gives 'b'; values
/// 0 to 9 become '0' to '9', and anything above 15 gives 'x'.
/// </summary>
public static char conv_hex(char c)
{ char z=' ';
  if(c < 10) {z=(char) (48 + c); return z;}
  switch(c)
  {case (char)10: z = 'a'; break;
   case (char)11: z = 'b'; break;
   case (char)12: z = 'c'; break;
   case (char)13: z = 'd'; break;
   case (char)14: z = 'e'; break;
   case (char)15: z = 'f'; break;
   default: z='x'; break;
  }
 return z;
}



/// <summary>
/// Accepts 8 chars as yyyymmdd, or 10 chars with year, month and day at offsets 0, 5 and 8 and any
/// separators between. Other lengths, non-numeric parts, a year below 1900 or a month outside 1 to
/// 12 give 1900-01-01.
/// </summary>
public static DateTime ParseDateYmd(string val)
{ int aaaa,mm,dd;
  DateTime dt=new DateTime(1900,1, 1);
  if(val.Length == 8)
   {try{
        aaaa=int.Parse(val.Substring(0, 4));
        mm=int.Parse(val.Substring(4 ,2));
        dd=int.Parse(val.Substring(6 ,2));
       }catch(Exception){return dt;}
   }
  else if(val.Length == 10)
   {try{
        aaaa = int.Parse(val.Substring( 0, 4));
        mm = int.Parse(val.Substring( 5, 2));
        dd = int.Parse(val.Substring( 8, 2));
       }catch(Exception){return dt;}
   }
  else return dt;
  if(aaaa < 1900) return dt;
  if(mm < 1 || mm > 12) return dt;
  // A day past the month's end, such as "2011-02-30", also gives the default.
  if(dd < 1 || dd > DateTime.DaysInMonth(aaaa,mm)) return dt;
  dt=new DateTime(aaaa,mm,dd);
  return dt;
}





/// <summary>
/// Splits on 'T' and reads fixed offsets: year 0-3, month 5-6, day 8-9 of the date part, and hour
/// 0-1, minute 3-4, second 6-7 of the time part. Separators are not checked, so '-' works like '/'.
/// </summary>
public static DateTime str_dt(string s)
{// el dt es del formato aaaa/mm/ddThh:mm:ss con un largo minimo de 18 caracteres
 // 2011/10/05T17:10:37
 DateTime er1=new DateTime(1900,1,1,0,0,0);
 int from_d=0;  int to_d=5; int from_d1=8; int to_h=0; int to_m=3; int to_s=6;
 if(s==""|| s.Length<18) return er1;
 string[] v=s.Split('T');
 if(v.Length < 2) return er1;
 if(v[0][1]=='/') v[0]="0"+v[0];
 // A one-digit hour such as "9:05:00" is padded to "09:05:00" so the fixed offsets line up.
 if(v[1][1]==':') v[1]="0"+v[1];
 int yyyy,mm,dd,hora,mi,seg;
 yyyy = Q.char_to_num(v[0].Substring( from_d, 4));
 mm = Q.char_to_num(v[0].Substring( to_d, 2));
 dd = Q.char_to_num(v[0].Substring( from_d1, 2));
 hora = Q.char_to_num(v[1].Substring( to_h, 2));
 mi = Q.char_to_num(v[1].Substring( to_m, 2));
 seg = Q.char_to_num(v[1].Substring(to_s, 2));
 if(yyyy < 1900) return er1;
 if(mm < 1 ||mm > 12) return er1;
 if(dd < 1 || dd > 31) return er1;
 if(hora < 0 || hora > 24) return er1;
 if(mi < 0 || mi > 60) return er1;
 if(seg < 0 || seg > 60) return er1;
 DateTime dt=new DateTime(yyyy,mm,dd,hora,mi ,seg);
 return dt;
}



/// <summary>
/// Format is left to DateTime.Parse under the current culture; empty or unparsable input gives
/// 1900-01-01 00:00:00.
/// </summary>
public static DateTime str_dt2(string s)
{DateTime dt;
 if(s != "")
   {try{
               dt=DateTime.Parse(s);
               return dt;
       }catch(System.Exception){}
   }
 return new DateTime(1900, 1, 1, 0, 0, 0);
}




public static string fecha_xml(DateTime f1)
{string z;
 z=Q.editf(f1,"aaaa-mm-dd hh:mm:ss");
 // The char at index 10, the space between date and time in the Q.editf pattern, is replaced by
 // 'T', giving yyyy-mm-ddThh:mm:ss.
 z= z.Substring( 0, 10)  + 'T'  + z.Substring( 11);
 return z;
}





/// <summary>
/// Inserts one row into efact_log.log3 stamped with the current time. desc is first passed through
/// Q.sql_encode, and text longer than 4000 chars is cut to its first 3999. Returns "" or an error
/// with the failed statement and err_txt.
/// </summary>
public static string LogToDatabase(SqlSession e2,string prog,string rfc,string desc)
{string d;
 d=Q.sql_encode(desc);
 if(d.Length > 4000) d=d.Substring(0 ,3999); 
 string n="insert into efact_log.log3(lg_hora,lg_prog,lg_rfc,lg_desc) values (";
 n = n + Q.sql(Q.editf(DateTime.Now ,"aaaa-mm-dd hh:mm:ss")) + ",";
 n = n + Q.sql(prog) + ",";
 n = n + Q.sql(rfc) + ",";
 n = n + Q.sql(d) + ")";
 if(e2.sql_exec(n) < 0)
  {return "Error INS log3 (" + n + ")=" + e2.err_txt;
  }
 return "";
}





/// <summary>
/// Reads emp_email_fact and emp_email of one company and returns the addresses split on ';', or
/// null when both are empty.
/// </summary>
public static string[] get_email(SqlSession e2,string emp_id)
{string m;
 string em_to;
 m=" from empresas where emp_id=" + Q.sql(emp_id);
 em_to=e2.sql_chr("select emp_email_fact " + m);
 string em_to2 =e2.sql_chr("select emp_email "      + m);
 if(em_to == "" && em_to2=="") return null;
 // When one address string already contains the other, only the first list is kept; otherwise both
 // are joined with ';'. An empty emp_email_fact leaves emp_email alone.
 if(em_to.Contains(em_to2))
  {}
 else if(em_to == "") em_to=em_to2;
 else em_to=em_to + ";" + em_to2;
 // Because every string contains "", an empty emp_email leaves emp_email_fact alone; entries are
 // not trimmed, so "a; b" keeps a leading space on the second.
 string[] v;
 v=em_to.Split(';');
 return v;
}





/// <summary>
/// Overload that supplies a fixed sender address and forwards everything else.
/// </summary>
public static string email2(SqlSession e2,string[] quien,string subject,string body,byte[] buf1,string  arch1,byte[] buf2,string arch2)
{return email2(e2,quien,"soporte@facturas.example",subject,body,buf1,arch1,buf2,arch2);
}



/// <summary>
/// Queues a message in tables instead of sending it. Recipients joined by '|' and the encoded body
/// go into efact_log.emails. Each attachment with a non-empty name is then stored as base64 in
/// efact_log.emails_file under the id from last_id, read right after that insert.
/// </summary>
public static string email2(SqlSession e2,string[] quien,string from1,string subject,string body,byte[] buf1,string  arch1,byte[] buf2,string arch2)
{if(body.Length > 31990) return "Error Cuerpo email muy grande";
 if( quien == null || quien.Length < 1)  return "Error a quien enviar";
 string sql_s,s2;
 sql_s="";
 string all_to="";
 foreach(string em in  quien)
  {if(all_to != "") all_to = all_to + "|";
   all_to=all_to + em;
  }

 string m="insert into efact_log.emails (em_to,em_from,em_subject,em_body) values (";
 m=m + Q.sql(all_to) + ",";
 m=m + Q.sql(from1) + ",";
 m=m + Q.sql( subject) + ",";
 m=m + Q.sql(Q.sql_encode(body)) + ")";
 sql_s=m;
 // A failed message insert is logged and returns "ERROR"; failed attachment inserts are only
 // logged, and the method still returns "".
 if(e2.sql_exec(sql_s) < 0)
    {LogToDatabase(e2,"email2","","Error INS email " + e2.err_txt); return "ERROR";}
 string id1=e2.last_id();
 int conta=0;
 // Any exception in the attachment part, such as Convert.ToBase64String given a null buffer under
 // a non-empty name, is caught and the method returns "".
 try{
 // codifica con base 64
 if(arch1!="")
   {s2=Convert.ToBase64String(buf1);
    conta++;
    m="insert into efact_log.emails_file ( ef_id,ef_line,ef_nom_arch,ef_text) values (";
    m=m + Q.sql(id1) + ",";
    m=m + Q.sql(conta) + ",";
    m=m + Q.sql(arch1) + ",";
    m=m + Q.sql(Q.sql_encode(s2)) + ")";
    sql_s=m;
    if(e2.sql_exec(sql_s) < 0)
          {LogToDatabase(e2,"email2","","Error INS email_file: " + arch1  + "    ERROR= " + e2.err_txt);}
   }

 if(arch2!="")
   {s2=Convert.ToBase64String(buf2);
    conta++;
    m="insert into efact_log.emails_file ( ef_id,ef_line,ef_nom_arch,ef_text) values (";
    m=m + Q.sql(id1) + ",";
    m=m + Q.sql(conta) + ",";
    m=m + Q.sql(arch2) + ",";
    m=m + Q.sql(Q.sql_encode(s2)) + ")";
    sql_s=m;
    if(e2.sql_exec(sql_s) < 0)
          {LogToDatabase(e2,"email2","","Error INS email_file: " + arch2  + "    ERROR=" + e2.err_txt);}
   }
 }catch(System.Exception){}
 return "";
}








/// <summary>
/// Returns a 9-char string drawn from 62 letters and digits using a cryptographic generator; the
/// user arguments only decide the empty result.
/// </summary>
public static string gen_pwd(string user_cve, string user_nom)
{if(user_cve == "" || user_nom == "") return "";
 string letras = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
 // 256 % 62 is 8, so limite is 248; bytes 248-255 are skipped, leaving each of the 62 chars
 // exactly 4 byte values and no bias toward the first 8.
 int limite = 256 - (256 % letras.Length);
 StringBuilder sb;
 sb = new StringBuilder();
 byte[] r = new byte[1];
 using(RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
  {while(sb.Length < 9)
    {rng.GetBytes(r);
     if(r[0] >= limite) continue;
     sb.Append(letras[r[0] % letras.Length]);
    }
  }
 string z=sb.ToString();
 return z;
}





/// <summary>
/// Replaces the five predefined XML entities one kind at a time, in the order shown.
/// </summary>
public static string xml_decode(string s)
{s=s.Replace("&amp;",  "&");
 s=s.Replace("&apos;", "'");
 s=s.Replace("&quot;", "\"");
 s=s.Replace("&lt;", "<");
 s=s.Replace("&gt;", ">");
 return s;
}


/// <summary>
/// StringBuilder.Replace changes and returns the same builder, so the caller's sb is decoded in
/// place.
/// </summary>
public static StringBuilder xml_decode(StringBuilder sb)
{sb=sb.Replace("&amp;",  "&");
 sb=sb.Replace("&apos;", "'");
 sb=sb.Replace("&quot;", "\"");
 sb=sb.Replace("&lt;", "<");
 sb=sb.Replace("&gt;", ">");
 return sb;
}



public static string xml_encode(string s, char tipo)
{// encode          check
 // encode('&') =   &amp;
 // encode('\'')  = &apos;
 // encode('"')  =  &quot;
 // encode('<')  =  &lt;
 // encode('>')  =  &gt;
 // check(tipo=X)   no eliminar controles
 // doble espacio dejar solo uno  uno

 if(s == "" ) return "";

 int j;
 StringBuilder sb = new StringBuilder(s.Length);
 sb.Length = 0;
 // An '&' already followed by "amp;" is copied as is, so "&amp;" stays "&amp;". Any other '&' is
 // escaped, so "&lt;" becomes "&amp;lt;".
 for(j = 0; j < s.Length; j++)
  {if(s[j] == '&')
    {if(j+4 < s.Length && s[j+1] == 'a' && s[j+2] == 'm' && s[j+3] == 'p' && s[j+4] == ';')
       {sb.Append(s[j]);
       }
     else
       {sb.Append('&'); sb.Append('a'); sb.Append('m'); sb.Append('p');sb.Append(';');}
    }
   else switch(s[j])
   {
    case '\'':     sb.Append('&');sb.Append('a');sb.Append('p');sb.Append('o');sb.Append('s'); sb.Append(';'); break;
    case '"':      sb.Append('&');sb.Append('q');sb.Append('u');sb.Append('o');sb.Append('t'); sb.Append(';'); break;
    case '<':      sb.Append('&');sb.Append('l');sb.Append('t'); sb.Append(';'); break;
    case '>':      sb.Append('&');sb.Append('g');sb.Append('t'); sb.Append(';'); break;
    case '=':      sb.Append(s[j]); break;
    default     :  sb.Append(s[j]);break;
    }
  }
 // Collapses space runs as comprime2 does. It runs before tabs and line breaks become spaces, so
 // "a \tb" still ends as "a  b" with two spaces.
 for(j = 0; j < sb.Length; j++)
  {int l;
   char c=sb[j];
   if(c != ' ') continue;
   l=j + 1;
   if(l >= sb.Length) break;
   while(sb[l]==' ') 
     {sb.Remove(l,1);
      if(l >= sb.Length) break;
     }
  }

 // With tipo other than 'X' each tab, LF or CR becomes a space and each '|' a '!', in place.
 if(tipo=='X')                     // no eliminar controles
  {}
 else for(j = 0; j < sb.Length;j++)
  {switch(sb[j])
   {
    case (char)9:  sb[j]=' '; break;
    case (char)10: sb[j]=' ' ;break;
    case (char)13: sb[j]=' '; break;
    case '|': sb[j]='!'; break;
    }
  }
 return sb.ToString();
}





public static string cadena_encode(string s)
{if(s == "") return "";
 // Spaces are collapsed first. The loop then indexes the collapsed s, whose length equals sb's, so
 // positions line up, and tabs turned into spaces afterwards can still leave doubled spaces.
 s = Regex.Replace(s," +"," ");
 int j;
 StringBuilder sb = new StringBuilder(s);
 // As in xml_encode: tab, LF and CR become a space and '|' a '!', in place.
 for(j = 0; j < s.Length; j++)
  {
   switch(s[j])
   {
    case (char)9:  sb[j]=' '; break;
    case (char)10: sb[j]=' ' ;break;
    case (char)13: sb[j]=' '; break;
    case '|': sb[j]='!'; break;
    }
  }
 return sb.ToString();
}





/// <summary>
/// Checks the 8-4-4-4-12 layout: 36 chars, '-' at 8, 13, 18 and 23, and hex digits of either case
/// in every other position; a '-' elsewhere fails inside the loop.
/// </summary>
public static bool valida_uuid(string uuid)
{if(uuid == null) return false;
 if(uuid.Length != 36) return false;
 if(uuid[8] !=  '-') return false;
 if(uuid[13] != '-') return false;
 if(uuid[18] != '-') return false;
 if(uuid[23] != '-') return false;
 int j =  - 1;
 foreach(char c in uuid)
  {j++;
   if(c >= '0' && c <= '9') continue;
   if(c >= 'A' && c <= 'F') continue;
   if(c >= 'a' && c <= 'f') continue;
   if(c == '-' && (j == 8 || j == 13 || j == 18 || j == 23)) continue;
   return false;
  }
 return true;
}





/// <summary>
/// Forbidden substrings are rejected first; after that only letters, digits and . _ - $ % @ may
/// appear. Exactly one '@' is required, the last char may not be '.' or '@', and the domain part
/// must contain '.'. Char.IsLetterOrDigit also accepts non-ASCII letters.
/// </summary>
public static bool valida_email(string s)
{if(s.Contains(",")) return false;
 if(!s.Contains("@")) return false;

 if(s.Contains(";"))  return false;
 if(s.Contains(".."))  return false;
 if(s.Contains("@@"))  return false;

 if(s.Contains("'"))  return false;
 if(s.Contains("\"")) return false;
 if(s.Contains("`"))  return false;
 if(s.Contains("~"))  return false;
 if(s.Contains("?"))  return false;
 if(s.Contains("!"))  return false;
 if(s.Contains("#"))  return false;
 if(s.Contains("^"))  return false;
 if(s.Contains("&"))  return false;
 if(s.Contains("*"))  return false;
 int n=0;
 foreach(char c in s)
  {if(c=='@') n++;
   if(Char.IsLetterOrDigit(c)) continue;
   switch(c)
     {case '.': case '_':  case '-': 
      case '$': case '%': case '@':
      continue;
     }
   return false;
  }
 if(n > 1) return false; 
 char z=s[s.Length - 1]; if(z == '.' || z=='@') return false;
 string[] v = s.Split('@');
 if(v.Length  != 2) return false;
 if(!v[1].Contains(".")) return false;
 if(v[1].Trim() == "") return false;
 return true;
}







/// <summary>
/// Finds the first occurrence of nodo anywhere in the text, then returns the characters between the
/// next two double quotes, or "" when nodo is absent. Nothing is parsed as XML, so get_timbre
/// passes "sello=" so that it cannot match "selloSAT".
/// </summary>
public static string get_xml(string xml1,string nodo)
{string dato;
 dato="";
 int j=xml1.IndexOf(nodo); if(j < 0) return "";
 for(;j < xml1.Length;j++)
   {
    if(xml1[j]=='"') break;
   }
 j++;
 for(;j < xml1.Length;j++)
  {if(xml1[j]=='"')
     {break;
     }
   dato=dato + xml1[j];
  }
 // Only "&amp;" is decoded; other entities come back still escaped.
 if(dato.Contains("&amp;")) dato=dato.Replace("&amp;", "&");
 return dato;
}






public static string gen_cadena_tim(string uuid,DateTime dt2,string sello_orig,string cert_sat)
{StringBuilder sb=new StringBuilder(2000);
 // Fields are uuid, the stamp time via fecha_xml, the original sello and the certificate number,
 // joined with '|' after a fixed "1.0" and wrapped in "||" at both ends.
 sb.Append("||1.0|");
 sb.Append(uuid);
 sb.Append("|");
 sb.Append(CfdiUtil.fecha_xml(dt2));
 sb.Append("|");
 sb.Append(sello_orig);
 sb.Append("|");
 sb.Append(cert_sat);
 sb.Append("||");
 return sb.ToString();
}




public static void get_timbre(string xml1,out string uuid,out DateTime fecha_timbre,out string sello_sat,out string serie_sat,out string sello_orig,
                              out string cadena_tim,out string serie_cer)
{uuid=""; fecha_timbre=DateTime.Now; sello_sat=""; serie_sat=""; sello_orig=""; cadena_tim=""; serie_cer="";
 uuid=CfdiUtil.get_xml(xml1,"UUID");
 fecha_timbre=CfdiUtil.str_dt(CfdiUtil.get_xml(xml1,"FechaTimbrado"));
 sello_sat=CfdiUtil.get_xml(xml1,"selloSAT");
 serie_sat=CfdiUtil.get_xml(xml1,"noCertificadoSAT");
 sello_orig=CfdiUtil.get_xml(xml1,"sello=");
 serie_cer=CfdiUtil.get_xml(xml1,"noCertificado=");
 // Built last from values read above: the uuid, the parsed FechaTimbrado (1900-01-01 when
 // missing), the document sello and noCertificadoSAT.
 cadena_tim=gen_cadena_tim(uuid,fecha_timbre,sello_orig,serie_sat);
}









/// <summary>
/// Looks up one rfc and num_cert row, with the RFC uppercased, and on success returns "" with the
/// obligation flag, status and validity range set. Otherwise it returns a coded message: "ERR ..."
/// when the query fails, 402 when the RFC has no rows, and 306 when the RFC has rows but not that
/// certificate.
/// </summary>
public static string ReadCertificateStatus(SqlSession e2,string rfc,string num_cert,
                                  out string obliga,out string status,
                                  out DateTime inicia,out DateTime termina)                     
{obliga=""; status=""; inicia=DateTime.Now; termina=DateTime.Now;
 string error1="";
 rfc=rfc.ToUpper();
 // An empty cert_validos makes error1 "2", so the queries below read cert_validos2 instead.
 long n = e2.sql_num("select count(*) from " + LcoDatabase + ".cert_validos");
 if(!(n > 0))
   {error1="2";}
 // verifica rfc y obliga
 string sql="select *  from " + LcoDatabase + ".cert_validos" + error1 + 
                   " where rv_rfc=" + Q.sql(rfc) + " and rv_num_cert=" + Q.sql(num_cert);
 string err="";
 err=e2.reader2(sql);
 if(err != "") return "ERR " + err; 
 if(!e2.fetch2())
   {e2.close2();
    if(!(e2.sql_num("select count(*) from " + LcoDatabase + ".cert_validos" + error1 + " where rv_rfc=" + 
               Q.sql(rfc) ) > 0))
       {return "402  RFC no esta en Lista de Contribuyentes  " +  rfc;}
    return "306 RFC " + rfc + " no tiene ese Numero Certificado " + num_cert + " en Lista de Contribuyentes";
   }

 // Column reads come after a successful fetch2 and before close2.
 obliga=e2.asign2("rv_obligaciones");   
 status=e2.asign2("rv_status");
 inicia=e2.asign2_dt("rv_inicia");   
 termina=e2.asign2_dt("rv_termina");
 e2.close2();
 return "";
}



/// <summary>
/// True when the uppercased RFC has at least one row in the active certificate table, whatever its
/// status or obligation.
/// </summary>
public static bool lco_validaRfc(SqlSession e2,string rfc)                     
{string error1="";
 rfc=rfc.ToUpper();
 long n = e2.sql_num("select count(*) from " + LcoDatabase + ".cert_validos");
 if(!(n > 0))
   {error1="2";}
 // verifica rfc
 if(!(e2.sql_num("select count(*) from " + LcoDatabase + ".cert_validos" + error1 + 
              " where rv_rfc=" + Q.sql(rfc) ) > 0))
       {return false;
       }
 return true;
}





/// <summary>
/// Checks run in this order: numeric certificate number (909), the lookup codes from
/// ReadCertificateStatus, obligation flag "1" (803), status "A" (304, with C and R named), then the
/// date range (305). Returns "" when all pass.
/// </summary>
public static string lco_valida(SqlSession e2,string rfc,string num_cert,DateTime dt1)
{string error1="";
 string obliga="";
 string status ="";
 rfc=rfc.ToUpper(); 
 if(!Q.es_num(num_cert)) return "909 Numero Certficado Invalido " + num_cert;
 DateTime inicia,termina;
 error1=ReadCertificateStatus(e2,rfc,num_cert,out obliga,out status,out inicia,out termina);
 if(error1!="") return error1;
 if(obliga != "1")       
    {return "803 RFC no tiene Obligacion de CFDI  " + rfc;}
 if(status == "C")
    {return "304 Certificado Caduco  " + rfc + "  " + num_cert;}
 if(status == "R")
    {return "304 Certificado Revocado  " + rfc + "  " + num_cert;}
 if(status != "A")
    {return "304 Certificado no activo en lista de del SAT  " + rfc + "  " + num_cert;}
 // Both ends of the range are inclusive: dt1 equal to inicia or termina passes.
 if(dt1 < inicia || dt1 > termina)
    {return "305 Certificado " + num_cert + " de " + rfc + "  Fecha emision fuera vigencia del Certificado";}
 return "";
}






/// <summary>
/// Returns the number of one 'A'-status certificate of the RFC; with several, limit 1 without order
/// by leaves the choice to the database.
/// </summary>
public static string lco_get_cert(SqlSession e2,string rfc)         
{string error1="";
 rfc=rfc.ToUpper(); 
 long n = e2.sql_num("select count(*) from " + LcoDatabase + ".cert_validos");
 if(!(n > 0))
   {error1="2";}
 string q;
 q="select rv_num_cert from " + LcoDatabase + ".cert_validos" + error1 + " where rv_rfc=" + Q.sql(rfc) + " and rv_status='A' limit 1";
 return e2.sql_chr(q);
}







/// <summary>
/// True only when the RFC has a row with obligation '1' and status 'A'; the first count returns
/// false early for an RFC with no rows at all.
/// </summary>
public static bool lco_obligacion(SqlSession e2,string rfc)                     
{string error1="";
 rfc=rfc.ToUpper(); 
 long n = e2.sql_num("select count(*) from " + LcoDatabase + ".cert_validos");
 if(!(n > 0))
   {error1="2";}
 // verifica rfc
 if(!(e2.sql_num("select count(*) from " + LcoDatabase + ".cert_validos" + error1 + " where rv_rfc=" + Q.sql(rfc) ) > 0))
       {return false;}
 // verifica si tiene obligacion
 if(!(e2.sql_num("select count(*) from " + LcoDatabase + ".cert_validos" + error1 + " where rv_rfc=" + Q.sql(rfc) + 
                  " and rv_obligaciones='1' and rv_status='A' ") >0 )) return false;
 return true;
}







/// <summary>
/// Maps a code string to its Spanish message; codes not listed, such as 803 and 909 from
/// lco_valida, come back unchanged.
/// </summary>
public static string err_sat(string in1)
{switch(in1)
 {
   case "201" : return "Folio Fiscal Cancelado Exitosamente";
   case "202" : return "Folio Fiscal Previamente cancelado";
   case "203" : return "Folio Fiscal no corresponde a RFC Emisor y de quien solicita Cancelacion";
   case "205" : return "Folio Fiscal no existe";
   case "300" : return "Usuario con que se quiere conectar es invalido";
   case "301" : return "XML mal formado";
   case "302" : return "Sello mal formado o Invalido";
   case "303" : return "Sello no corresponde al emisor";
   case "304" : return "Certificado revocado o caduco";
   case "305" : return "Fecha emision no esta dentro de vigencia CSD emisor";
   case "306" : return "Certificado no es tipo CSD ( puede ser FIEL)";
   case "307" : return "CFDI contiene timbre previo";
   case "308" : return "Certificado no expedido por SAT";
   case "401" : return "Fecha y hora de generacion fuera de rango (72 horas)";
   case "402" : return "RFC emisor no se encuentra en regimen contribuyentes";
   case "403" : return "Fecha emision no es posterior a 2011-01-01";
   case "501" : return "Autenticacion invalida";
   case "502" : return "Comprobante no encontrado";
   case "503" : return "Metadatos recibidos invalidos";
   case "504" : return "Estructura CFD invalida";
   case "505" : return "Metadatos no corresponden al emisor";
   case "506" : return "Timbre inexistente";
   case "507" : return "CFD ha sido perviamente cancelado";
   case "601" : return "Informacion para buscar CFD invalida";
   case "602" : return "CFD que desea descargar no existe";
  }
 return in1;
}




} // clase end
} // namespace end
