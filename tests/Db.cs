using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using MySqlConnector;

static class Db
{
    // Runs SQL with @p0, @p1 ... bound to values and returns the first column of the first row.
    public static object Run(string sql, params object[] values)
    {
        using (MySqlConnection con = new MySqlConnection(ConfigurationManager.ConnectionStrings["conString"].ConnectionString))
        {
            con.Open();
            MySqlCommand cmd = new MySqlCommand(sql, con);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd.ExecuteScalar();
        }
    }

    public static int Int(string sql, params object[] values)
    {
        return Convert.ToInt32(Run(sql, values));
    }

    public static string NewId()
    {
        return Guid.NewGuid().ToString("N").Substring(0, 10);
    }

    // Polls for up to a minute.
    public static bool WaitFor(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.Elapsed.TotalSeconds > 60)
                return false;
            Thread.Sleep(200);
        }
        return true;
    }
}
