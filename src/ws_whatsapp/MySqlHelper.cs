/*
 * Thin static wrappers that build a MySqlCommand from caller-supplied SQL text and command type,
 * then run it to fill a DataSet, return one scalar, or execute a non-query inside a transaction.
 */
using System.Data;
using MySql.Data.MySqlClient;

public class MySqlHelper
{
    public static DataSet ExecuteDataset(MySqlConnection connection, CommandType commandType, string commandText)
    {
        MySqlCommand cmd = new MySqlCommand(commandText, connection);
        cmd.CommandType = commandType;
        DataSet ds = new DataSet();
        // Fill opens a closed connection itself and closes it again, whereas ExecuteScalar below
        // needs the caller to open it first.
        new MySqlDataAdapter(cmd).Fill(ds);
        return ds;
    }

    public static object ExecuteScalar(MySqlConnection connection, CommandType commandType, string commandText)
    {
        MySqlCommand cmd = new MySqlCommand(commandText, connection);
        cmd.CommandType = commandType;
        return cmd.ExecuteScalar();
    }

    public static int ExecuteNonQuery(MySqlTransaction transaction, CommandType commandType, string commandText)
    {
        // The connection is taken from the transaction, so the command cannot run outside the
        // transaction it is enlisted in.
        MySqlCommand cmd = new MySqlCommand(commandText, transaction.Connection, transaction);
        cmd.CommandType = commandType;
        return cmd.ExecuteNonQuery();
    }

    public static string EscapeString(string value)
    {
        // Fully qualified, because an unqualified MySqlHelper here would resolve to this class and
        // call itself endlessly.
        return MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
    }
}
