/*
 * Runs a recurring job that emails each sales manager listed for today a table of their credit
 * clients with outstanding amounts. load starts a timer and a BackgroundWorker, and each timer
 * tick restarts the worker only when the previous run has finished, so runs never overlap. The
 * worker reads pending rows from email_record_salesmanager and fills the HTML template with one
 * table row per client. It sends the mail through the SMTP client set up in the constructor and
 * writes the send result back to the row. Mail settings are read from application configuration in
 * the constructor, and the timer interval is read in load.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Mail;
using System.Timers;
using System.IO;
using System.Data;
using MySql.Data.MySqlClient;
using System.Text;

public class AutoValidate
{
    /// <summary>
    /// Does the database work and is reused for every tick, so only one run exists at a time.
    /// </summary>
    BackgroundWorker bwWork = new BackgroundWorker();

    public string EmailID;
    public string EmailPassword;
    public string EmailDisplayName;
    public string FromEmailid;
    /// <summary>
    /// Shared by every send: it is configured once in the constructor and given its timeout on each
    /// send.
    /// </summary>
    SmtpClient client = new SmtpClient();
    DataLog dl = new DataLog();
    System.Timers.Timer timer1 = new System.Timers.Timer();
    /// <summary>
    /// Reads the mail account and the SMTP host and port from app settings; the same account
    /// supplies the credentials and the From address. Setting ServicePointManager.SecurityProtocol
    /// to TLS 1.2 affects every connection the process makes, not only this client.
    /// </summary>
    public AutoValidate()
    {

        EmailID = Util.GetString(Util.getApp("EmailID"));
        EmailPassword = Util.GetString(Util.getApp("EmailPassword"));
        EmailDisplayName = Util.GetString(Util.getApp("EmailDisplayName"));
        client.Port = Util.GetInt(Util.getApp("Port"));
        client.Host = Util.GetString(Util.getApp("Host"));
        client.DeliveryMethod = SmtpDeliveryMethod.Network;
        client.EnableSsl = true;
        client.UseDefaultCredentials = false;
        client.Credentials = new NetworkCredential(EmailID, EmailPassword);
        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }
    /// <summary>
    /// Call once after construction: it schedules later runs every TimerInterval1 milliseconds and
    /// also starts the first run at once, without waiting a full interval. A second call attaches
    /// both handlers again, so each run would call salesteam_master twice.
    /// </summary>
    public void load()
    {
        try
        {
            // If the setting yields 0 or less, the Interval setter throws, the exception is logged
            // below, and the worker is never started.
            timer1.Interval = Util.GetInt(Util.getApp("TimerInterval1"));
            timer1.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
            timer1.Enabled = true;
            timer1.Start();
            bwWork.DoWork += new DoWorkEventHandler(salesteam_master);
            bwWork.RunWorkerAsync();

        }
        catch (Exception ex)
        {
            dl.strPrefix = "Exception";
            dl.GeneralLog(ex.ToString());

        }
    }
    /// <summary>
    /// Runs on a thread-pool thread. RunWorkerAsync throws while the worker is busy, so the IsBusy
    /// check makes a tick that arrives during a long run get skipped rather than queued.
    /// </summary>
    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }

    }
    /// <summary>
    /// One full pass: it notes the start in a daily text file, then processes each of today's
    /// unsent recipients on a single connection. An exception anywhere stops the loop, so rows
    /// after the failing one keep IsEmailSend=0 and are picked up again on a later tick the same
    /// day.
    /// </summary>
    private void salesteam_master(object sender, DoWorkEventArgs e)
    {
        MySqlConnection MySqlCon = new MySqlConnection(System.Configuration.ConfigurationManager.AppSettings["MySqlConnectionString"].ToString());

        // There is one folder per calendar day, so the first run of a day takes the else branch
        // and creates the folder and the file.
        string strPath = AppDomain.CurrentDomain.BaseDirectory + "Service Start" + "\\" + DateTime.Now.ToString("dd-MMM-yyyy") + "\\";

        if (File.Exists(strPath + "Log.txt"))
        {
            StreamWriter sw = File.AppendText(strPath + "Log.txt");
           
            sw.WriteLine(" Start for salesteam_master At  : " + DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss"));
            sw.Close();
        }
        else
        {
            System.IO.Directory.CreateDirectory(strPath);
            FileStream fs = System.IO.File.Create(strPath + "Log.txt");
            StreamWriter sw = new StreamWriter(fs);
            sw.WriteLine("  Start for salesteam_master At  : " + DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss"));
            sw.Close();
        }
        try
        {
            MySqlCon.Open();
            // Selects only rows entered today that have a non-empty address and have not yet been
            // attempted; rows from earlier days are never picked up again.
            string strQuery = "SELECT  ID, SalesManagerID,NAME,EmailID FROM email_record_salesmanager WHERE DATE(EntryDate)=DATE(NOW()) and EmailID<>'' and IsEmailSend=0 ;";
            DataTable dtDest = MySqlHelper.ExecuteDataset(MySqlCon, CommandType.Text, strQuery).Tables[0];
            if (dtDest.Rows.Count > 0)
            {
                DataTable dtAdd = null;
                StringBuilder sb = new StringBuilder();
                foreach (DataRow dr in dtDest.Rows)
                {
                    StringBuilder sbUpdate = new StringBuilder();
                    string strTo = "-1";
                    // The template is read from disk for every recipient and copied into sb after
                    // Clear. Each manager therefore gets a fresh copy with its placeholders
                    // intact; without this, the previous manager's values would remain.
                    string templatPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "EmailBody", "ClientCreationMail.html");
                    string htmlBody = File.ReadAllText(templatPath);
                    sb.Clear();
                    sb.Append(htmlBody);
                    StringBuilder sbMailId = new StringBuilder();
                    // Lists the distinct InvoiceTo panels with the Credit payment mode that are
                    // assigned to this manager, computes get_pcc_outstanding for each InvoiceTo,
                    // and keeps only those owing more than zero. The manager ID is bound as a
                    // parameter.
                    sbMailId.Append("SELECT t2.*  FROM(");
                    sbMailId.Append(" SELECT  get_pcc_outstanding(InvoiceTo)OutstandingAmount , t.* FROM(SELECT DISTINCT pm.InvoiceTo ,");
                    sbMailId.Append(" pm.Company_Name, em.Employee_ID,em.Name, em.Email, em.IsSalesTeamMember");
                    sbMailId.Append(" FROM f_panel_master pm ");
                    sbMailId.Append(" INNER JOIN employee_master em ON em.Employee_ID=pm.SalesManagerID AND pm.Payment_Mode='Credit'");
                    sbMailId.Append(" AND em.Employee_ID=@SalesManagerID ");
                    sbMailId.Append(" GROUP BY  pm.InvoiceTo, em.Employee_ID)t");
                    sbMailId.Append(" )t2 WHERE t2.OutstandingAmount>0");

                    MySqlCommand cmdMailId = new MySqlCommand(sbMailId.ToString(), MySqlCon);
                    cmdMailId.Parameters.AddWithValue("@SalesManagerID", dr["SalesManagerID"]);
                    dtAdd = new DataTable();
                    new MySqlDataAdapter(cmdMailId).Fill(dtAdd);
                    StringBuilder tblData = new StringBuilder();

                    // Adds one HTML table row per client, with the name and the amount each
                    // wrapped in single quotes inside the cell. If the manager has no outstanding
                    // clients, tblData stays empty and the mail is still sent with an empty
                    // {ClientDetails}.
                    foreach (DataRow dd in dtAdd.Rows)
                    {
                        tblData.Append(" <tr >");
                        tblData.Append("  <td style='border:1px solid black; padding: 10px;'>'" + dd["Company_Name"] + "'</td> ");
                        tblData.Append(" <td style='border:1px solid black; padding: 10px;'>'" + dd["OutstandingAmount"] + "'</td>");
                        tblData.Append(" </tr>");


                    }

                    if (dr["EmailID"].ToString() != null)
                    {
                        sb.Replace("{SalesPersonName}", Util.GetString(dr["Name"]));
                        sb.Replace("{ClientDetails}", tblData.ToString());
                        string[] toAdd = new string[1];
                        toAdd[0] = dr["EmailID"].ToString();
                        // Returns "1" on success and "-1" on failure, and either value is stored
                        // in IsEmailSend below. Because the selection requires IsEmailSend=0, a
                        // row marked -1 is not selected again.
                        strTo = sendCustomerCareEmail(toAdd, "Outstanding Mail", sb.ToString());
                        StringBuilder sbRemoveID = new StringBuilder();

                        if (strTo == "1")
                        {
                            // strTo is always "1" or "-1" as set by this code, so it is
                            // concatenated into the SQL while the row ID is passed as a parameter.
                            // The date condition limits the update to the row selected today.
                            sbRemoveID.Append("Update  email_record_salesmanager  set IsEmailSend='" + strTo + "', UpdateDate=Now() where ID=@ID and DATE(EntryDate)=DATE(NOW()) ");
                            MySqlCommand cmdRemoveID = new MySqlCommand(sbRemoveID.ToString(), MySqlCon);
                            cmdRemoveID.Parameters.AddWithValue("@ID", dr["ID"]);
                            cmdRemoveID.ExecuteNonQuery();
                        }
                        else
                        {
                            sbRemoveID.Append("Update  email_record_salesmanager  set IsEmailSend='" + strTo + "', UpdateDate=Now() where ID=@ID and DATE(EntryDate)=DATE(NOW()) ");
                            MySqlCommand cmdRemoveID = new MySqlCommand(sbRemoveID.ToString(), MySqlCon);
                            cmdRemoveID.Parameters.AddWithValue("@ID", dr["ID"]);
                            cmdRemoveID.ExecuteNonQuery();
                        }
                    }

                }
            }
           
        }
        catch (Exception ex)
        {
         
            if (File.Exists(strPath + "Log.txt"))
            {
                StreamWriter sw = File.AppendText(strPath + "Log.txt");
                
                sw.WriteLine("  Failed for email_record_salesmanager  :  " + ex.ToString() + " " + DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss"));
                sw.Close();
            }
            else
            {
                System.IO.Directory.CreateDirectory(strPath);
                FileStream fs = System.IO.File.Create(strPath + "Log.txt");
                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine("  Failed for email_record_salesmanager  :  " + ex.ToString() + " " + DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss"));
                sw.Close();
            }
        }
        finally
        {

            // Closes only if the connection is still open; it is opened inside try, so a failed
            // Open leaves nothing to close.
            if (MySqlCon.State == System.Data.ConnectionState.Open)
            {
                MySqlCon.Close();
                MySqlCon.Dispose();
            }
        }

    }



    /// <summary>
    /// Sends one HTML mail in UTF-8 from the configured account to every address in toAddresses. It
    /// reports the outcome as a string instead of throwing.
    /// </summary>
    public string sendCustomerCareEmail(string[] toAddresses, string subject, string emailBody, string[] ccAddresses = null, string[] bccAddresses = null, string[] attachmentList = null, string TicketID = "")
    {

        string output = "-1";

        try
        {
            MailAddress from = new MailAddress(EmailID, EmailDisplayName);
            // 100000 ms is 100 seconds for the synchronous Send; a slower server raises an
            // exception, which is caught below.
            client.Timeout = 100000;
            MailMessage message = new MailMessage();
            message.From = from;
            foreach (string address in toAddresses)
            {
                // An address that MailAddress cannot parse throws here, so nothing is sent to any
                // recipient and the result is "-1".
                message.To.Add(new MailAddress(address));
            }

            message.Subject = subject;

            message.Body = emailBody;
            message.BodyEncoding = System.Text.Encoding.UTF8;
            message.IsBodyHtml = true;
            // Asks the server for a delivery status notice to the sender, but only if delivery
            // fails.
            message.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.OnFailure;
            client.Send(message);
            message.Dispose();
            output = "1";
        }
        catch (Exception e)
        {
            output = "-1";
            // A new DataLog has an empty prefix, so this text goes to the yyyyMMdd_.txt file under
            // DataLog, and only when CreateLog is "1".
            DataLog dl = new DataLog();
            dl.GeneralLog(e.GetBaseException().ToString());
        }
        finally
        { }
        return output;
    }
}
