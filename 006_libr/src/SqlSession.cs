/*
 * Runs SQL over one MySqlConnector connection opened in the constructor and turns failures into
 * err_txt plus a sentinel result. Rows are read by calling reader2, then fetch2 until it returns
 * false, then asign2 for each column, then close2 before any other command on the connection,
 * which holds one open reader at a time.
 */
using System;
using MySqlConnector;

namespace lib_ss
{
    /// <summary>
    /// One open connection to MariaDB a session; the reader2/fetch2/asign2/close2 calls walk one
    /// query's rows.
    /// </summary>
    public class SqlSession
    {
        /// <summary>
        /// Keeps the last error message; successful calls do not clear it.
        /// </summary>
        public string err_txt = "";
        MySqlConnection con;
        MySqlDataReader rd;
        long id;

        public SqlSession(string cadena)
        {
            con = new MySqlConnection(cadena);
            con.Open();
        }

        public int sql_exec(string sql)
        {
            try
            {
                MySqlCommand cmd = new MySqlCommand(sql, con);
                int n = cmd.ExecuteNonQuery();
                // Read by last_id; it changes only when the statement succeeds.
                id = cmd.LastInsertedId;
                return n;
            }
            catch (Exception e) { err_txt = e.Message; return -1; }
        }

        object escalar(string sql)
        {
            try { return new MySqlCommand(sql, con).ExecuteScalar(); }
            catch (Exception e) { err_txt = e.Message; return null; }
        }

        public string sql_chr(string sql)
        {
            object o = escalar(sql);
            // A failed query, no row and a NULL value all give ""; sql_num gives 0 for the same
            // cases.
            return (o == null || o is DBNull) ? "" : o.ToString();
        }

        public long sql_num(string sql)
        {
            object o = escalar(sql);
            return (o == null || o is DBNull) ? 0 : Convert.ToInt64(o);
        }

        public string last_id()
        {
            return id.ToString();
        }

        public string reader2(string sql)
        {
            try { rd = new MySqlCommand(sql, con).ExecuteReader(); return ""; }
            catch (Exception e) { err_txt = e.Message; return e.Message; }
        }

        public bool fetch2()
        {
            return rd.Read();
        }

        public string asign2(string col)
        {
            return rd[col].ToString();
        }

        public DateTime asign2_dt(string col)
        {
            return Convert.ToDateTime(rd[col]);
        }

        public void close2()
        {
            rd.Close();
        }
    }
}
