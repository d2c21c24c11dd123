/*
 * Runs CfdiUtil's database calls against a live MariaDB through a SqlSession and checks the stored
 * rows with separate queries. Names and subjects built from new Guids keep one run's rows apart
 * from earlier ones.
 */
using System;
using lib_r;
using lib_ss;
using MySqlConnector;
using Xunit;

// lib_r's database jobs on the MariaDB that stubs/setup starts.
public class BaseDatosTest
{
    const string Cadena = "Server=127.0.0.1;User ID=cfdi;Password=cfdi;Database=efact";
    readonly SqlSession e2 = new SqlSession(Cadena);

    static object Uno(string sql, params object[] v)
    {
        using (var con = new MySqlConnection(Cadena))
        {
            con.Open();
            var cmd = new MySqlCommand(sql, con);
            for (int i = 0; i < v.Length; i++) cmd.Parameters.AddWithValue("@" + i, v[i]);
            return cmd.ExecuteScalar();
        }
    }

    [Fact]
    public void LogToDatabase_guarda_el_texto_tal_cual()
    {
        // The description holds a quote, a backslash and a newline, so the check shows they are
        // stored unchanged.
        string prog = "t" + Guid.NewGuid().ToString("N").Substring(0, 8), desc = "it's C:\\dir\nnueva";
        Assert.Equal("", CfdiUtil.LogToDatabase(e2, prog, "EEJ010101AA1", desc));
        Assert.Equal(desc, Uno("select lg_desc from efact_log.log3 where lg_prog=@0", prog));
        // A 200-character program name is expected to make the insert fail and the error text to
        // be returned.
        Assert.StartsWith("Error INS log3", CfdiUtil.LogToDatabase(e2, new string('x', 200), "", ""));
    }

    [Fact]
    public void Email2_y_get_email()
    {
        string asunto = "Factura " + Guid.NewGuid();
        Assert.Equal("", CfdiUtil.email2(e2, new[] { "a@b.mx", "c@d.mx" }, asunto, "cuerpo 'uno'", new byte[] { 1 }, "f.xml", new byte[] { 2 }, "f.pdf"));
        object id = Uno("select em_id from efact_log.emails where em_subject=@0", asunto);
        Assert.Equal("a@b.mx|c@d.mx", Uno("select em_to from efact_log.emails where em_id=@0", id));
        Assert.Equal("1:f.xml,2:f.pdf", Uno("select group_concat(ef_line,':',ef_nom_arch order by ef_line) from efact_log.emails_file where ef_id=@0", id));
        Assert.Equal("Error a quien enviar", CfdiUtil.email2(e2, new string[0], "s", "b", null, "", null, ""));

        string emp = Guid.NewGuid().ToString("N").Substring(0, 12);
        Uno("insert into empresas values (@0, 'fact@x.mx', 'info@x.mx')", emp);
        Assert.Equal(new[] { "fact@x.mx", "info@x.mx" }, CfdiUtil.get_email(e2, emp));
        Assert.Null(CfdiUtil.get_email(e2, "nadie"));
    }

    /// <summary>
    /// The insert lists no columns, so it relies on the table's column order: RFC, certificate,
    /// obligation and status, then a validity from 2020-01-01 to 2030-12-31.
    /// </summary>
    static void Fila(string tabla, string rfc, string cert, string obliga, string status) =>
        Uno("insert into efact_lco." + tabla + " values (@0, @1, @2, @3, '2020-01-01', '2030-12-31')", rfc, cert, obliga, status);

    [Fact]
    public void Lista_de_certificados()
    {
        var hoy = new DateTime(2025, 6, 1);
        // Both tables are emptied on each pass and the rows go into just one, so every expectation
        // must hold whichever table has them.
        foreach (string tabla in new[] { "cert_validos", "cert_validos2" })
        {
            Uno("delete from efact_lco.cert_validos");
            Uno("delete from efact_lco.cert_validos2");
            Fila(tabla, "AAA010101AA1", "001", "1", "A");
            Fila(tabla, "AAA010101AA1", "002", "1", "C");
            Fila(tabla, "AAA010101AA1", "003", "1", "R");
            Fila(tabla, "AAA010101AA1", "004", "1", "X");
            Fila(tabla, "BBB010101BB1", "005", "0", "A");
            Assert.Equal("", CfdiUtil.lco_valida(e2, "aaa010101aa1", "001", hoy));
            // Expected codes: 909 for a certificate number with a letter, 402 for an unknown RFC,
            // 306 for a certificate not listed for that RFC, 803 for obligation 0, 304 for
            // statuses C, R and X, and 305 once the date passes the end of validity.
            Assert.StartsWith("909 ", CfdiUtil.lco_valida(e2, "AAA010101AA1", "00a", hoy));
            Assert.StartsWith("402 ", CfdiUtil.lco_valida(e2, "CCC010101CC1", "001", hoy));
            Assert.StartsWith("306 ", CfdiUtil.lco_valida(e2, "AAA010101AA1", "009", hoy));
            Assert.StartsWith("803 ", CfdiUtil.lco_valida(e2, "BBB010101BB1", "005", hoy));
            Assert.StartsWith("304 Certificado Caduco", CfdiUtil.lco_valida(e2, "AAA010101AA1", "002", hoy));
            Assert.StartsWith("304 Certificado Revocado", CfdiUtil.lco_valida(e2, "AAA010101AA1", "003", hoy));
            Assert.StartsWith("304 Certificado no activo", CfdiUtil.lco_valida(e2, "AAA010101AA1", "004", hoy));
            Assert.StartsWith("305 ", CfdiUtil.lco_valida(e2, "AAA010101AA1", "001", new DateTime(2031, 1, 1)));
            Assert.True(CfdiUtil.lco_validaRfc(e2, "bbb010101bb1"));
            Assert.False(CfdiUtil.lco_validaRfc(e2, "CCC010101CC1"));
            Assert.Equal("001", CfdiUtil.lco_get_cert(e2, "AAA010101AA1"));
            Assert.Equal("", CfdiUtil.lco_get_cert(e2, "CCC010101CC1"));
            Assert.True(CfdiUtil.lco_obligacion(e2, "AAA010101AA1"));
            Assert.False(CfdiUtil.lco_obligacion(e2, "BBB010101BB1"));
        }
    }
}
