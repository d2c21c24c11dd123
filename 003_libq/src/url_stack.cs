/*
 * Keeps a bounded back-navigation history for an ASP.NET site as two parallel lists of referrer
 * and requested URL. pon fills it on each page load, while get consumes it to decide where "back"
 * leads. pon skips requests without a referrer, reloads, cross-host moves and same-path moves, and
 * empties the history when the default page is reached. get pops entries until one whose requested
 * path matches the current page and returns that entry's referrer. url_sale, set by get, makes the
 * next pon skip the move that leaves that page.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using lib_q;
namespace lib_q
{
    public class url_stack
    {
        public string url_default = "menu.aspx";
        public string url_sale = "";
        
        /// <summary>
        /// u1 holds lowercase referrer URLs and u2 the requested URL at the same index; every add,
        /// remove and clear touches both so indices stay paired.
        /// </summary>
        public System.Collections.ArrayList u1 = new System.Collections.ArrayList();
        public System.Collections.ArrayList u2 = new System.Collections.ArrayList();
   
        public int pon(System.Web.UI.Page p)
        {
            string va3="";//referrer
            string va4="";//url
            
            if (p.Request.UrlReferrer != null) 
            {                    
              va3 = p.Request.UrlReferrer.ToString().ToLower();
            }           
            if (va3 == "") return 0;
                        
            va4 = p.Request.Url.ToString().ToLower();                
            if (va3 == va4) return 0;
                                    
            // Reaching the default page, by exact string or by a path ending in "/" plus
            // url_default, wipes the history.
            if (va4 == url_default || new Uri(va4).AbsolutePath.EndsWith("/" + url_default.ToLower())) 
            {
                u1.Clear();u2.Clear();
                return 0;
            }            
            
            Uri url1 = new Uri(va3);
            Uri url2 = new Uri(va4);            
            if (!string.Equals(url1.Host, url2.Host, StringComparison.OrdinalIgnoreCase)) return 0;
             // Postbacks and query-only changes share a path, so they are not recorded.
             if (url1.AbsolutePath.ToString().ToLower() == url2.AbsolutePath.ToString().ToLower()) return 0;
             
             // Consumes the flag left by get: after get resolves "/b.aspx", the next request whose
             // referrer path is "/b.aspx" clears url_sale and is not stored.
             if (url1.AbsolutePath.ToString().ToLower() == url_sale.ToLower())
             {
                url_sale = "";
                return 0;
             }
            
            // Caps the history at 40 pairs by dropping the oldest pair before adding.
            if (u1.Count < 40) {
                u1.Add(va3); u2.Add(va4);
            }
            else
            {
                u1.RemoveAt(0);u2.RemoveAt(0);
                u1.Add(va3); u2.Add(va4);
            }            
            return 0;
        }
        public string get(System.Web.UI.Page p)
        {
        
            string v1 = "";
            string v2 = "";
            string v3 = "";//url
            string v4 = "";//tomado

            Uri tiken1;
             
            Uri myUri = p.Request.Url;
            v3= myUri.AbsolutePath.ToString().ToLower();  
            
            int i=0;
            // Example: entries (a→b),(b→c) on path /b pop (b→c) since /c differs, then match (a→b)
            // and return a; unmatched entries are discarded, and an empty history returns
            // url_default.
            for (; true;)
            {                
                if (u1.Count <= 0)
                {
                    return url_default;
                }
                            
                i = u1.Count - 1;
                v4 = (string)u1[i];
                v1 = (string)u2[i];
                
                tiken1 = new Uri(v1);
                v2 = tiken1.AbsolutePath.ToString().ToLower();
                
                u1.RemoveAt(i);
                u2.RemoveAt(i);
                if (v3 != v2) 
                {
                     continue;
                }                    
                url_sale=v3;                
                return v4;
            }          
        }
        
        public void clear()
        {
            u1.Clear(); u2.Clear();
        }
        private void pon_log2(string va3, string va4,int l)
        {
            
            string log6 = "";
            log6 = "   Se quito l=" +l+ "\n" + " va3=" + va3 + "     va4=" + va4;
            Q.appendfile("/log22.txt", log6);
        }
        
         private void pon_log(string va1)
        {            
            string log6 = "";
            log6 = "\nVa="+va1+"\n"+"Len=" + u1.Count + "\nurl_sale=" + url_sale + "\n";
            for (int i = 0; i < u1.Count; i++)
            {
                    log6 += "(" + i + ")=" + viene(i) + "  va=" + va(i) + "\n";
            }
            Q.appendfile("/log22.txt", log6);
        }
        
        /// <summary>
        /// Returns the referrer at index i, or an empty string when i is past the end.
        /// </summary>
        public string viene(int i)
        {
             if (u1.Count <= i) { return ""; }
             string va=(string)u1[i];
             return va;
        }
        public string va(int i)
        {
             if (u2.Count <= i) { return ""; }
             string va2 = (string)u2[i];
             return va2;
        }         
        
        public string str()
        {
            
            string st = "Len=" + u1.Count+"<br/>";
            
            for (int i = 0; i < u1.Count; i++)
            {
                // Entries are HTML-encoded because the result is assembled as HTML with br tags.
                st += "("+i+")="+HttpUtility.HtmlEncode(viene(i))+"  va=" + HttpUtility.HtmlEncode(va(i)) + "<br/>";
            }              
            return st;
        }       
        
    }
}
