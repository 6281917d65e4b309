/*
 * Static helpers for app settings, loose value conversion and single-value queries; exeScalar
 * reads the first cell of a table that Util_local.getDT fills.
 */
using System;
using System.Configuration;
using System.Data;

public class Util
{
    public static string getApp(string key)
    {
        return ConfigurationManager.AppSettings[key];
    }

    public static int GetInt(object value)
    {
        int result;
        // A failed parse leaves result at 0, so null, "", "abc" and "1.5" all give 0.
        int.TryParse(GetString(value), out result);
        return result;
    }

    public static string GetString(object value)
    {
        if (value == null || value == DBNull.Value)
            return "";
        return value.ToString();
    }

    public static string exeScalar(string sql)
    {
        DataTable dt = Util_local.getDT(sql);
        // No rows gives "", the same as a first cell that is null or DBNull.
        if (dt.Rows.Count == 0)
            return "";
        return GetString(dt.Rows[0][0]);
    }
}
