/*
 * Runs SQL text against MySQL using the conString connection string; getDT fills a DataTable, and
 * exeQuery runs a statement without reading any rows.
 */
using System.Configuration;
using System.Data;
using MySqlConnector;

public class Util_local
{
    static string conString
    {
        // The string is read on each access, so a missing conString entry throws only when a query
        // runs.
        get { return ConfigurationManager.ConnectionStrings["conString"].ConnectionString; }
    }

    public static DataTable getDT(string sql)
    {
        DataTable dt = new DataTable();
        using (MySqlDataAdapter da = new MySqlDataAdapter(sql, conString))
            da.Fill(dt);
        return dt;
    }

    public static void exeQuery(string sql)
    {
        // Each call opens its own connection, and the using block disposes it even when the
        // statement throws.
        using (MySqlConnection con = new MySqlConnection(conString))
        {
            con.Open();
            new MySqlCommand(sql, con).ExecuteNonQuery();
        }
    }
}
