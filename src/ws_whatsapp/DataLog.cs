/*
 * Writes and reads plain-text files under the application base directory. Three methods append
 * diagnostic text to dated folders, but only when the CreateLog setting is "1". The Result methods
 * save a DataTable as one "column:value,..." line per row in a file named by the day and
 * strPrefix. Read_ResultLog loads such a file back into a table whose columns the caller supplies.
 * Set strPrefix before calling the methods whose file names include it. Each public method that
 * touches files catches its own exceptions, so callers do not see them.
 */
using System;
using System.IO;
using System.Data;
using System.Security.Cryptography;

public class DataLog
{
    /// <summary>
    /// Forms part of the file names used by GeneralLog and the Result methods; an empty prefix
    /// gives GeneralLog and Write_ResultLog names ending in "_.txt".
    /// </summary>
    private string _strPrefix = "";
    public string strPrefix
    {
        get { return _strPrefix; }
        set { _strPrefix = value; }
    }
    /// <summary>
    /// Saves one payload per call. The file name combines LabNo with a new Guid, so every call
    /// creates its own file in DataLogJson/yyyyMMdd instead of appending to an earlier one.
    /// </summary>
    public void GeneralLogJson(string LabNo, string Json)
    {

        try
        {
            // Nothing is written unless the CreateLog setting is exactly "1". Errors, such as a
            // LabNo that is not valid in a path, are ignored.
            if (Util.getApp("CreateLog") == "1")
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLogJson/" + DateTime.Now.ToString("yyyyMMdd")))
                {
                    System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLogJson/" + DateTime.Now.ToString("yyyyMMdd"));
                }

                string filepath = AppDomain.CurrentDomain.BaseDirectory + "/DataLogJson/" + DateTime.Now.ToString("yyyyMMdd") + "/" + LabNo + "_" + Guid.NewGuid() + ".txt";
                if (File.Exists(filepath))
                {
                    StreamWriter sw = File.AppendText(filepath);
                    sw.WriteLine(Json);
                    sw.Close();
                    sw.Dispose();
                }
                else
                {
                    FileStream fs = System.IO.File.Create(filepath);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(Json);
                    sw.Close();
                    sw.Dispose();
                    fs.Close();
                }
            }
        }
        catch
        {

        }
    }
    /// <summary>
    /// Works like GeneralLogJson but writes under DataLogBase64; the text is written as given and
    /// is not decoded.
    /// </summary>
    public void GeneralLogBase64(string LabNo, string Base64)
    {
        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLogBase64/" + DateTime.Now.ToString("yyyyMMdd")))
                {
                    System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLogBase64/" + DateTime.Now.ToString("yyyyMMdd"));
                }

                string filepath = AppDomain.CurrentDomain.BaseDirectory + "/DataLogBase64/" + DateTime.Now.ToString("yyyyMMdd") + "/" + LabNo + "_" + Guid.NewGuid() + ".txt";
                if (File.Exists(filepath))
                {
                    StreamWriter sw = File.AppendText(filepath);
                    sw.WriteLine(Base64);
                    sw.Close();
                    sw.Dispose();
                }
                else
                {
                    FileStream fs = System.IO.File.Create(filepath);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(Base64);
                    sw.Close();
                    sw.Dispose();
                    fs.Close();
                }
            }
        }
        catch
        {

        }
    }
    /// <summary>
    /// Appends one line to a single file per day and prefix,
    /// DataLog/yyyyMMdd/yyyyMMdd_&lt;prefix&gt;.txt, so calls made on the same day with the same
    /// prefix accumulate in one file.
    /// </summary>
    public void GeneralLog(string exp)
    {

        try
        {
            if (Util.getApp("CreateLog") == "1")
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd")))
                {
                    System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd"));
                }

                string filepath = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";
                if (File.Exists(filepath))
                {
                    StreamWriter sw = File.AppendText(filepath);
                    sw.WriteLine(exp);
                    sw.Close();
                    sw.Dispose();
                }
                else
                {
                    FileStream fs = System.IO.File.Create(filepath);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(exp);
                    sw.Close();
                    sw.Dispose();
                    fs.Close();
                }
            }
        }
        catch
        {

        }
    }
    /// <summary>
    /// Replaces today's result file for this prefix with one line per row of dt, and it is not
    /// gated by CreateLog. The old file is deleted first, so an empty table leaves no file at all.
    /// Values go through EscapeValue, but column names are written unchanged.
    /// </summary>
    public void Write_ResultLog(DataTable dt)
    {
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
            {
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            }

            string filepath = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";
            if (File.Exists(filepath))
            {
                // Deleting first makes the file a snapshot of dt rather than a history: the loop
                // below creates the file for the first row and appends the rest.
                File.Delete(filepath);
            }

            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    string s = "";
                    foreach (DataColumn dc in dt.Columns)
                    {
                        if (s == "")
                        {
                            s = dc.ColumnName + ":" + EscapeValue(dr[dc]);
                        }
                        else
                        {
                            s = s + "," + dc.ColumnName + ":" + EscapeValue(dr[dc]);
                        }
                    }

                    if (File.Exists(filepath))
                    {
                        StreamWriter sw = File.AppendText(filepath);
                        sw.WriteLine(s);
                        sw.Close();
                        sw.Dispose();

                    }
                    else
                    {
                        FileStream fs = System.IO.File.Create(filepath);
                        StreamWriter sw = new StreamWriter(fs);
                        sw.WriteLine(s);
                        sw.Close();
                        sw.Dispose();
                        fs.Close();

                    }

                }
            }
        }
        catch (Exception ex)
        {
            // Failures, including a null dt, are logged through a separate DataLog with the
            // Exception prefix, which writes only when CreateLog is "1".
            DataLog dl = new DataLog();
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.Message);
        }
    }
    // a value of a "column:value,column:value" line: '%' and ',' are written as %25 and %2C, which Read_ResultLog decodes
    static string EscapeValue(object value)
    {
        // '%' must be replaced before ',', or the '%' in %2C would itself become %252C. Example:
        // "5%,6" first becomes "5%25,6" and then "5%25%2C6".
        return value.ToString().Replace("%", "%25").Replace(",", "%2C");
    }
    /// <summary>
    /// Adds one row to dt for each non-blank line of today's result file for this prefix and
    /// returns the same table. dt must already have columns named as in the file. An unknown name
    /// throws and is swallowed, so the rows read before that line remain.
    /// </summary>
    public DataTable Read_ResultLog(DataTable dt)
    {
        try
        {

            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
            {
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            }

            string filepath = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";

            if (File.Exists(filepath))
            {

                string[] arrs = System.IO.File.ReadAllLines(filepath);

                for (int i = 0; i < arrs.Length; i++)
                {
                    if (arrs[i].Trim() != "")
                    {
                        // Splitting on ',' does not cut values, because EscapeValue wrote any
                        // comma inside a value as %2C.
                        string[] vals = arrs[i].Split(',');

                        DataRow dr = dt.NewRow();

                        for (int ind = 0; ind < vals.Length; ind++)
                        {
                            // The column name is the text before the first ':', and the value is
                            // everything after it, so colons inside a value survive.
                            // Uri.UnescapeDataString turns %2C and %25 back into ',' and '%'.
                            // Example: "Amt:5%25%2C6" sets Amt to "5%,6".
                            dr[vals[ind].Split(':')[0]] = Uri.UnescapeDataString(vals[ind].Split(new char[] { ':' }, 2)[1]);
                        }
                        dt.Rows.Add(dr);
                        // AcceptChanges after each add marks the rows Unchanged, so the returned
                        // table reports no pending additions.
                        dt.AcceptChanges();
                    }
                }
            }

        }
        catch
        { }
        return dt;
    }
    /// <summary>
    /// Appends one escaped line for dr to Result/yyyyMMdd_Synced&lt;prefix&gt;.txt. Unlike
    /// Write_ResultLog it never deletes, so the file grows through the day.
    /// </summary>
    public void Sync_Log(DataRow dr)
    {
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
            {
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            }

            string filepath = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_Synced" + _strPrefix + ".txt";

            string s = "";
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (s == "")
                {
                    s = dc.ColumnName + ":" + EscapeValue(dr[dc]);
                }
                else
                {
                    s = s + "," + dc.ColumnName + ":" + EscapeValue(dr[dc]);
                }
            }

            if (File.Exists(filepath))
            {
                StreamWriter sw = File.AppendText(filepath);
                sw.WriteLine(s);
                sw.Close();
                sw.Dispose();

            }
            else
            {
                FileStream fs = System.IO.File.Create(filepath);
                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine(s);
                sw.Close();
                sw.Dispose();
                fs.Close();

            }
        }
        catch
        {

        }
    }
    /// <summary>
    /// Loads the file named by the MachineParam setting into dt, using the same "column:value" line
    /// format as Read_ResultLog, but takes values as written with no unescaping.
    /// </summary>
    public DataTable ReadParam(DataTable dt)
    {
        try
        {

            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
            {
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            }

            // The setting is appended directly to the base directory path, so a relative name is
            // placed under it; the Result folder created above is not part of this path.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "" + Util.getApp("MachineParam") + "";

            if (File.Exists(filepath))
            {

                string[] arrs = System.IO.File.ReadAllLines(filepath);

                for (int i = 0; i < arrs.Length; i++)
                {
                    if (arrs[i].Trim() != "")
                    {
                        string[] vals = arrs[i].Split(',');

                        DataRow dr = dt.NewRow();

                        for (int ind = 0; ind < vals.Length; ind++)
                        {
                            // Example: the line "Port:COM1:9600" sets column Port to "COM1:9600".
                            // A part without ':' throws, and the rest of the file is skipped.
                            dr[vals[ind].Split(':')[0]] = vals[ind].Split(new char[] { ':' }, 2)[1];
                        }
                        dt.Rows.Add(dr);
                        dt.AcceptChanges();
                    }
                }
            }
           

        }
        catch
        { }
        return dt;
    }
}
