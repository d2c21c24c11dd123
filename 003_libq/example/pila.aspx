<%@ Page Language="C#" %>
<%@ Import Namespace="lib_q" %>
<script runat="server">
// One url_stack for the application: each request records its step; ?op=get answers the page to
// go back to, ?op=str lists the history.
void Page_Load(object sender, EventArgs e)
{
    url_stack pila = (url_stack)Application["pila"];
    if (pila == null) { pila = new url_stack(); Application["pila"] = pila; }
    pila.pon(this);
    if (Request.QueryString["op"] == "get") Response.Write(pila.get(this));
    if (Request.QueryString["op"] == "str") Response.Write(pila.str());
}
</script>
