/*
 * Starts an ASP.NET host in the folder two levels above the running assembly, sends each
 * command-line argument to it as one request and prints the trimmed response.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

/// <summary>
/// Sends each argument, "page?query|referer", as a request to pila.aspx and prints one answer a
/// line.
/// </summary>
public class host : MarshalByRefObject
{
    public static void Main(string[] args)
    {
        string dir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(typeof(host).Assembly.Location)));
        // The host class is created in the new application domain and a proxy comes back, so the
        // class derives from MarshalByRefObject.
        host h = (host)ApplicationHost.CreateApplicationHost(typeof(host), "/", dir);
        foreach (string a in args) Console.WriteLine(h.pide(a));
    }

    public string pide(string a)
    {
        string[] v = a.Split('|');
        // "a.aspx?x=1" gives page a.aspx and query x=1; with no '?' the query is empty.
        string[] pq = v[0].Split('?');
        StringWriter sw = new StringWriter();
        HttpRuntime.ProcessRequest(new peticion(pq[0], pq.Length > 1 ? pq[1] : "", sw, v.Length > 1 ? v[1] : null));
        return sw.ToString().Trim();
    }

    class peticion : SimpleWorkerRequest
    {
        string referer;
        public peticion(string page, string query, TextWriter tw, string referer) : base(page, query, tw) { this.referer = referer; }
        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderReferer) return referer;
            return base.GetKnownRequestHeader(index);
        }
    }
}
