/*
 * Static helpers for a MySQL-backed program. They read and write appSettings values, run SQL text
 * on connections built from the MySqlConnectionString setting, and convert database values to CLR
 * types without failing on null. They also convert between hex text, characters and bytes, reshape
 * lab numbers and prune old log files. Most query helpers come in pairs: one opens and closes its
 * own connection, and the other uses a connection or transaction supplied and owned by the caller.
 * The Get* converters treat null, DBNull and whitespace-only text as absent and return a zero-like
 * default; otherwise they parse the value's ToString text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using MySql.Data.MySqlClient;
using System.Configuration;
using System.Globalization;
using System.IO;

	public sealed class Util
	{
		public static string getConString()
		{
            return Util.getApp("MySqlConnectionString");
		}

        public static string getApp(string str)
		{
			return ConfigurationManager.AppSettings[str];
		}

        /// <summary>
        /// Writes the key to the executable's own config file. RefreshSection drops the cached
        /// appSettings, so the next getApp call sees the new value.
        /// </summary>
        public static void setApp(string strKey, string strValue)
		{
			Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			config.AppSettings.Settings.Remove(strKey);
			config.AppSettings.Settings.Add(strKey, strValue);
			config.Save(ConfigurationSaveMode.Modified);
			ConfigurationManager.RefreshSection("appSettings");
		}

		public static string getHash()
		{
			// GetString of a Guid gives its default form, 32 hex digits in groups of 8-4-4-4-12.
			// Removing the hyphens leaves 32 characters.
			return Util.GetString(Guid.NewGuid()).Replace("-", "");
		}

		public static MySqlConnection GetMySqlCon()
		{
			return new MySqlConnection(Util.getConString());
		}

		/// <summary>
		/// Each call uses a fresh connection. Open runs before the try, so if opening fails there
		/// is nothing to close. The finally block closes the connection whether or not the command
		/// succeeds.
		/// </summary>
		public static void exeQuery(string qstr)
		{
			MySqlConnection conn = new MySqlConnection(Util.getConString());
			MySqlCommand cmd = new MySqlCommand();
			cmd.CommandText = qstr;
			cmd.CommandType = CommandType.Text;
			cmd.Connection = conn;
			conn.Open();
			try 
			{ 
				cmd.ExecuteNonQuery();
            }
			finally
            {
				if (conn.State == ConnectionState.Open)
				{
					conn.Close();
					conn.Dispose();
				}
            }
		}

        /// <summary>
        /// The caller must pass an already open connection. This overload neither opens nor closes
        /// it.
        /// </summary>
        public static void exeQuery(string qstr,MySqlConnection conn)
		{
			MySqlCommand cmd = new MySqlCommand();
			cmd.CommandText = qstr;
			cmd.CommandType = CommandType.Text;
			cmd.Connection = conn;
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Fill opens the adapter's connection itself and closes it again afterwards, so no
		/// explicit Open or Close is needed here.
		/// </summary>
		public static DataSet getDS(string qstr)
		{
			System.Data.DataSet dsSet = new DataSet();
            MySqlDataAdapter dAd = new MySqlDataAdapter(qstr,Util.getConString());
			dAd.Fill(dsSet);
			return dsSet;
		}

		public static DataTable getDT(string qstr)
		{
			DataSet dsSet = new DataSet();
            MySqlDataAdapter dAd = new MySqlDataAdapter(qstr,Util.getConString());
			dAd.Fill(dsSet);
			// Returns only the first result table. A statement that yields no result set leaves
			// Tables empty, and indexing it throws.
			return (dsSet != null ? dsSet.Tables[0]:null);
		}

        public static DataTable getDT(string qstr,MySqlConnection Conn)
		{
            DataSet dsSet = new DataSet();
            MySqlDataAdapter dAd = new MySqlDataAdapter(qstr, Conn);
			dAd.Fill(dsSet);
            return (dsSet != null ? dsSet.Tables[0] : null);
		}

		/// <summary>
		/// Connection and transaction both come from tnx. Commit or rollback is left to the caller.
		/// </summary>
		public static void exeTnx(MySqlTransaction tnx,string qstr)
		{
			MySqlCommand cmd = new MySqlCommand();
			cmd.CommandText = qstr;
			cmd.Connection = tnx.Connection;
			cmd.Transaction = tnx;
			cmd.CommandType = CommandType.Text;
			cmd.ExecuteNonQuery();
		}
		
        /// <summary>
        /// ExecuteScalar returns the first column of the first row. GetString turns the null from
        /// an empty result, or a DBNull value, into "".
        /// </summary>
        public static string exeScalar(string qstr)
		{
			MySqlConnection conn = new MySqlConnection(Util.getConString());
			MySqlCommand cmd = new MySqlCommand();
			cmd.CommandText = qstr;
			cmd.CommandType = CommandType.Text;
			cmd.Connection = conn;
			conn.Open();
            string result = "";
			try 
			{ 
            result = Util.GetString(cmd.ExecuteScalar());
            }
			finally
            {
				if (conn.State == ConnectionState.Open)
				{
					conn.Close();
					conn.Dispose();
				}
            }
			return result;
		}

        /// <summary>
        /// Calls Open itself, so conn must be closed on entry, because opening an open connection
        /// throws. The connection is left open afterwards.
        /// </summary>
        public static string exeScalar(string qstr, MySqlConnection conn)
        {
            MySqlCommand cmd = new MySqlCommand();
            cmd.CommandText = qstr;
            cmd.CommandType = CommandType.Text;
            cmd.Connection = conn;
            conn.Open();

            return Util.GetString(cmd.ExecuteScalar());
        }

		public static string exeScalarTnx(MySqlTransaction tnx,string qstr)
		{
			MySqlCommand cmd = new MySqlCommand();
			cmd.CommandText = qstr;
			cmd.Connection = tnx.Connection;
			cmd.Transaction = tnx;
			cmd.CommandType = CommandType.Text;
			// ToString is called directly here, so an empty result (null) throws a
			// NullReferenceException instead of giving "". A DBNull value becomes "".
			return cmd.ExecuteScalar().ToString();
		}

		/// <summary>
		/// Example: " 42 " passes the blank check, and Int32.Parse accepts the surrounding spaces,
		/// giving 42. DBNull gives 0, and "abc" throws a FormatException.
		/// </summary>
		public static int GetInt(object obj)
        {
            if (obj != null &&  !Convert.IsDBNull(obj) && obj.ToString().Trim() != String.Empty)
                return Int32.Parse(obj.ToString());
            else
                return 0;
        }

        public static long GetLong(object obj)
        {
            if (obj != null &&  !Convert.IsDBNull(obj) && obj.ToString().Trim() != String.Empty)
                return Int64.Parse(obj.ToString());
            else
                return 0;
        }

        /// <summary>
        /// Decimal, float and double parsing use the current culture, so the decimal separator
        /// depends on the machine's settings.
        /// </summary>
        public static decimal GetDecimal(object obj)
        {
            if (obj != null &&  !Convert.IsDBNull(obj) && obj.ToString().Trim() != String.Empty)
                return Decimal.Parse(obj.ToString());
            else
                return 0;
        }

        public static float GetFloat(object obj)
        {
            if (obj != null &&  !Convert.IsDBNull(obj) && obj.ToString().Trim() != String.Empty)
                return float.Parse(obj.ToString());
            else
                return 0;
        }
        
        public static double GetDouble(object obj)
        {
            if (obj != null &&  !Convert.IsDBNull(obj) && obj.ToString().Trim() != String.Empty)
                return double.Parse(obj.ToString());
            else
                return 0;
        }

        public static DateTime GetDateTime(object obj)
        {
            // Absent values fall back to GetMinDateTime rather than throwing.
            if (obj != null &&  !Convert.IsDBNull(obj) && obj.ToString().Trim() != String.Empty)
                return DateTime.Parse(obj.ToString());
            else
                return Util.GetMinDateTime();
        }

        public static DateTime GetMinDateTime()
        {
            return DateTime.Parse("01/jan/0001");
        }

        public static string GetString(object obj)
        {
            // Whitespace-only text returns "". Any other text is returned as is, untrimmed.
            if (obj != null &&  !Convert.IsDBNull(obj) && obj.ToString().Trim() != String.Empty)
                return obj.ToString();
            else
                return "";
        }
		
        public static Boolean GetBoolean(object obj)
        {
            // Boolean.Parse accepts only "true" or "false" in any case. "1" or "yes" throws a
            // FormatException.
            if (obj != null &&  !Convert.IsDBNull(obj) && obj.ToString().Trim() != String.Empty)
                return Boolean.Parse(obj.ToString());
            else
                return false;
        }

		public static bool isNumeric(string val)
		{
			// NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding
			// spaces, but no group separators. So "1e3" is true, and "1,000" is false wherever the
			// comma is not the decimal separator.
			double f; return double.TryParse(val, NumberStyles.Float, CultureInfo.CurrentCulture, out f);
		}

		public static string HexString2Ascii(string hexString)
        {
			hexString = hexString.Replace(" ", "");
			StringBuilder sb = new StringBuilder();
			// Each pair of hex digits becomes one character with that code: "48 69" gives "Hi".
			// The loop bound drops a final unpaired digit.
			for (int i = 0; i <= hexString.Length - 2; i += 2)
            {
			    sb.Append(Convert.ToString(Convert.ToChar(int.Parse(hexString.Substring(i, 2), NumberStyles.HexNumber))));
			}
			return sb.ToString();
		}

		public static string ConvertToHex(string asciiString)
        {
		  string hex = "";
		  for (int i=0; i < asciiString.Length; i++)
		  {
		    char c = asciiString[i];
		    int tmp = c;
		    // Each character's code is written in at least two hex digits: "Hi" gives "4869". A
		    // character above 0xFF, such as 0x20AC, adds four digits.
		    hex += String.Format("{0:x2}", Convert.ToUInt32(tmp.ToString()));
		  }
		  return hex.ToUpper();
		}

        public static byte[] HexStringToByteArray(string s)
        {
            s = s.Replace(" ", "");
            // Spaces are removed first. With an odd number of digits, the last Substring call runs
            // past the end and throws. Example: "0A FF" gives {0x0A, 0xFF}.
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
                buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            return buffer;
        }

        public static string ByteArrayToHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
            return sb.ToString().ToUpper();
        }

        public static string getLabNo_To_Machine(string LabNo)
        {
            // Inverse of getMachine_To_LabNo. It drops the four yyMM characters at index 2 and
            // then the padding zero at index 4. Example: "03yyMM150123" becomes "03150123" and
            // then "0315123".
            string Lab_No = LabNo.Remove(2, 4);
            return Lab_No.Remove(4, 1);
        }

        public static string getMachine_To_LabNo(string MachineCode)
        {
            // Characters 2-3 of the machine code are the day of the month. Example: "0315123" has
            // day 15 and becomes "03" + yyMM + "15123"; inserting "0" at index 8 then gives
            // "03yyMM150123".
            int day = GetInt(MachineCode.Substring(2, 2));
            string LabNo;
            // A day later than today's day of month must belong to the previous month.
            // AddMonths(-1) also steps the year back in January.
            if (day > DateTime.Now.Day)
                LabNo = MachineCode.Insert(2, DateTime.Now.AddMonths(-1).ToString("yyMM"));
            else
                LabNo = MachineCode.Insert(2, DateTime.Now.ToString("yyMM"));
            LabNo = LabNo.Insert(8, "0");
            return LabNo.PadLeft(12, '0');
        }
        
        public static void DeleteLogs()
        {
            // Deletes .txt files created more than 3 days ago, then prunes the two sibling
            // folders. GetFiles throws if a folder is missing, which also skips the folders after
            // it.
            var files = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "/DataLog").GetFiles("*.txt");
            foreach (FileInfo file in files)
            {
                if (DateTime.UtcNow - file.CreationTimeUtc > TimeSpan.FromDays(3))
                {
                    File.Delete(file.FullName);
                }
            }
            DeleteLogsBase64();
            DeleteLogsBaseJson();
        }

        public static void DeleteLogsBase64()
        {
            var files = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "/DataLogBase64").GetFiles("*.txt");
            foreach (FileInfo file in files)
            {
                if (DateTime.UtcNow - file.CreationTimeUtc > TimeSpan.FromDays(3))
                {
                    File.Delete(file.FullName);
                }
            }
        }

        public static void DeleteLogsBaseJson()
        {
            var files = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "/DataLogJson").GetFiles("*.txt");
            foreach (FileInfo file in files)
            {
                if (DateTime.UtcNow - file.CreationTimeUtc > TimeSpan.FromDays(3))
                {
                    File.Delete(file.FullName);
                }
            }
        }
	}
