/*
 * Gives static access to app settings and a MySQL connection string, plus instance helpers that
 * each run one SQL text on a connection they open and close themselves. The static methods build
 * connections from the ConnectionString_local setting, while the instance methods get theirs from
 * Util.GetMySqlCon. Each call uses its own connection, so no state is shared between calls.
 */
using System;
using System.Text;
using System.Web;
using System.Data;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using System.Configuration;

public class DBmanager
{
    public static string getConString()
    {
        return getApp("ConnectionString_local");
    }

    public static string getApp(string str)
    {
        return System.Configuration.ConfigurationManager.AppSettings[str];
    }

    public static void setApp(string strKey, string strValue)
    {
        Util.setApp(strKey, strValue);
    }

    /// <summary>
    /// Takes the text of a new Guid with the hyphens removed, giving a fresh unique value on each
    /// call.
    /// </summary>
    public static string getHash()
    {
        return Util.GetString(Guid.NewGuid()).Replace("-","");
    }
    public static MySqlConnection GetMySqlCon()
    {
        return new MySqlConnection(getConString());
    }

    /// <summary>
    /// Opens before the try block, so a failed Open throws to the caller. Otherwise the finally
    /// closes the connection even when the query throws.
    /// </summary>
    public static string exeScalar(string qstr)
    {
        MySqlConnection Con = new MySqlConnection(getConString());
        MySqlCommand cmd = new MySqlCommand();
        cmd.CommandText = qstr;
        cmd.CommandType = CommandType.Text;
        cmd.Connection = Con;
        Con.Open();
        string id = "";
        try
        {
            id = Util.GetString(cmd.ExecuteScalar());

        }
        finally
        {
            if (Con.State == ConnectionState.Open)
            {
                Con.Close();
                Con.Dispose();
            }
        }

        return id;
    }

    /// <summary>
    /// Returns the first result table of strQuery; the query text is run as given, with no
    /// parameters.
    /// </summary>
    public System.Data.DataTable GetDataTable(string strQuery)
    {
        MySqlConnection MySqlCon = Util.GetMySqlCon();
        if (MySqlCon.State == System.Data.ConnectionState.Closed)
        {
            MySqlCon.Open();
        }
        System.Data.DataTable dt = MySqlHelper.ExecuteDataset(MySqlCon, CommandType.Text, strQuery).Tables[0];
        if (MySqlCon.State == System.Data.ConnectionState.Open)
        {
            MySqlCon.Close();
        }
        if (MySqlCon != null)
        {
            MySqlCon.Dispose();
        }
        return dt;
    }
    public string ExecuteScalar(string strQuery)
    {
        MySqlConnection MySqlCon = Util.GetMySqlCon();
        if (MySqlCon.State == System.Data.ConnectionState.Closed)
        {
            MySqlCon.Open();
        }

        string outpt = Util.GetString(MySqlHelper.ExecuteScalar(MySqlCon, CommandType.Text, strQuery));
        if (MySqlCon.State == System.Data.ConnectionState.Open)
        {
            MySqlCon.Close();
        }
        if (MySqlCon != null)
        {
            MySqlCon.Dispose();
        }
        return outpt;
    }
    /// <summary>
    /// Runs strQuery in a transaction and commits only if it affected at least one row; otherwise
    /// it rolls back and returns false. Example: an UPDATE whose WHERE matches no rows returns
    /// false and changes nothing.
    /// </summary>
    public bool ExecuteDML(string strQuery)
    {
        MySqlConnection MySqlCon = Util.GetMySqlCon();
        if (MySqlCon.State == System.Data.ConnectionState.Closed)
        {
            MySqlCon.Open();
        }
        MySqlTransaction Tnx = MySqlCon.BeginTransaction();
        int result = MySqlHelper.ExecuteNonQuery(Tnx, CommandType.Text, strQuery);
        if (result > 0)
        {
            Tnx.Commit();
            Tnx.Dispose();
            if (MySqlCon.State == System.Data.ConnectionState.Open)
            {
                MySqlCon.Close();
                MySqlCon.Dispose();
            }
           return true;
        }
        else
        {
            Tnx.Rollback();
            Tnx.Dispose();
            if (MySqlCon.State == System.Data.ConnectionState.Open)
            {
                MySqlCon.Close();
                MySqlCon.Dispose();
            }
            return false;
        }
    }
}
