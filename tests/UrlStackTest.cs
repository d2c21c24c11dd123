/*
 * Feeds the example host program a list of requests, each a page path optionally followed by | and
 * a referrer. Its output is read one line per request. The tests follow how referrers push pages
 * onto a stack, how op=get steps back and how op=str lists the stack.
 */
using System.Linq;
using Xunit;
using static Comun;

// url_stack in its host: 003_libq/example's page, driven through its host program.
public class UrlStackTest
{
    const string H = "http://127.0.0.1/pila.aspx/";
    static readonly string Host = Raiz + "/003_libq/example/bin/host.exe";

    static string[] Pide(params string[] peticiones) => Mono(Host, Raiz, peticiones).Split('\n');

    [Fact]
    public void Ida_y_vuelta()
    {
        var r = Pide("pila.aspx/a|" + H + "menu", "pila.aspx/b|" + H + "a", "pila.aspx/c|" + H + "b",
                     "pila.aspx/c?op=get|" + H + "c", "pila.aspx/b|" + H + "c", "pila.aspx/b?op=get|" + H + "b", "pila.aspx/a?op=str|" + H + "b");
        Assert.Equal(H + "b", r[3]);
        Assert.Equal(H + "a", r[5]);
        Assert.Equal("Len=1<br/>(0)=" + H + "menu  va=" + H + "a<br/>", r[6]);
    }

    [Fact]
    public void Pasos_que_no_se_guardan()
    {
        // A missing referrer, the same page with a query and another host are not stored, so get
        // falls back to menu.aspx.
        var r = Pide("pila.aspx/x", "pila.aspx/x?q=1|" + H + "x", "pila.aspx/y|http://otro.example/pila.aspx/x", "pila.aspx/y?op=get", "pila.aspx/y?op=str");
        Assert.Equal("menu.aspx", r[3]);
        Assert.Equal("Len=0<br/>", r[4]);
    }

    [Fact]
    public void Guarda_40_pasos_y_codifica_html()
    {
        var pasos = Enumerable.Range(0, 41).Select(i => "pila.aspx/p" + (i + 1) + "|" + H + "p" + i + (i == 40 ? "?a=1&b=2" : ""));
        var r = Pide(pasos.Concat(new[] { "pila.aspx/z?op=str" }).ToArray());
        // Forty-one steps keep only 40 entries, dropping the oldest, p0; the ampersand is written
        // as &amp;.
        Assert.StartsWith("Len=40<br/>(0)=" + H + "p1  va=" + H + "p2<br/>", r[41]);
        Assert.EndsWith("(39)=" + H + "p40?a=1&amp;b=2  va=" + H + "p41<br/>", r[41]);
    }
}
