/*
 * Runs a polling job that sends lab-report PDFs through a WhatsApp HTTP API. load starts a
 * System.Timers.Timer set from SyncInterval and runs one pass at once on a BackgroundWorker; each
 * later tick starts a pass only if the worker is idle. A pass queries today's unsent or failed
 * Whatsapp_record rows, one per ledger transaction and mobile number. For each row, sendnow
 * downloads the report from WebPath and saves it under SavingPath in a dated folder. It then posts
 * JSON whose media URL is ReportPath joined with that relative path, and sets isSent to 1 on
 * success or -1 on failure.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Timers;
using MySql.Data.MySqlClient;
using ws_salesmanager_outstanding;

    public class Whatsapp_Nornevo
    {
        private DBmanager db = new DBmanager();
        DataLog dl = new DataLog();
        /// <summary>
        /// Runs sendmailnow away from the timer thread. time_Elapsed reads its IsBusy flag to avoid
        /// starting a second pass.
        /// </summary>
        private BackgroundWorker bwWork = new BackgroundWorker();
        private Timer timer1 = new Timer();        
        DataLog trace = new DataLog();

        private void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            sendmailnow();
        }

        public bool checkInternetConnection()
        {
            try
            {
                // Uses a 10 ms timeout. Any exception is logged and reported as false.
                Ping myPing = new Ping();
                String host = "google.com";
                int timeout = 10;
                PingReply reply = myPing.Send(host, timeout);
               return reply.Status == IPStatus.Success;
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Internet";
                dl.GeneralLog(DateTime.Now.ToString() + "  " + ex.GetBaseException());
                return false;
            }
        }

        public MemoryStream ConvertToStream(string fileUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(fileUrl);
            // GetResponse throws a WebException on an error status. The response is closed only
            // after its body has been copied.
            var response = (HttpWebResponse)request.GetResponse();

            try
            {
                return CopyStream(response.GetResponseStream());
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// Copies in 16 KB chunks. The returned stream's position is left at its end, so a reader
        /// must rewind it first.
        /// </summary>
        public MemoryStream CopyStream(Stream input)
        {
            var memStream = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int bytesRead;

            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                memStream.Write(buffer, 0, bytesRead);
            }

            return memStream;
        }

        public void load()
        {
            trace.strPrefix = "Trcae";
            // Interval is in milliseconds. A missing or blank setting gives 0, which
            // System.Timers.Timer rejects with an ArgumentException.
            timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
            timer1.Enabled = true;
            timer1.Start();            
            // The DoWork handler must be attached before RunWorkerAsync, or this first pass would
            // do nothing.
            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            bwWork.RunWorkerAsync();
        }

        public void sendmailnow()
        {
            trace.GeneralLog("Start");
            DataLog dl = new DataLog();
            try
            {
                DataTable dt1 = new DataTable();

                // Selects records entered since midnight today that have isSent 0 (not yet tried)
                // or -1 (failed), ErrorCount up to 3 and a mobile number. Grouping gives one row
                // per transaction and mobile, with test IDs and names comma-joined. The columns
                // sendnow '1' and IsSmartreport 0 are constants.
                string strQuery = " SELECT er.LedgerTransactionNo,LOWER(er.Mobile) Mobile,GROUP_CONCAT(er.Test_ID) TestID, er.PName,GROUP_CONCAT(er.TestName) TestName , er.isHeader,'' isDoctor,'1' sendnow ,'' BarcodeNo,0 IsSmartreport,lt.Date RegDate FROM f_ledgertransaction lt inner join  Whatsapp_record er on lt.LedgerTransactionNO=er.LedgerTransactionNO WHERE er.dtEntry>=CONCAT(CURRENT_DATE(),' 00:00:00') AND er.isSent IN (0, -1) AND er.ErrorCount<=3 AND er.Mobile != ''  GROUP BY er.LedgerTransactionNo,er.Mobile ";
                
                dt1 = db.GetDataTable(strQuery);
                bool isDataFound = dt1.Rows.Count > 0;
                trace.GeneralLog("strQuery: " + strQuery);
                trace.GeneralLog("dt1 row count : " + dt1.Rows.Count);
                if (isDataFound)
                {
                    foreach (DataRow dtrs in dt1.Rows)
                    {
                        if (Util.GetString(dtrs["sendnow"]).Trim() == "1")
                        {
                            // Each row has its own try, so one failed send is logged and the
                            // remaining rows still go out.
                            try
                            {
                                sendnow(Util.GetInt(dtrs["IsSmartreport"]), Util.GetString(dtrs["Mobile"]), Util.GetString(dtrs["TestID"]), Util.GetString(dtrs["LedgerTransactionNo"]), Util.GetString(dtrs["PName"]), Util.GetString(dtrs["TestName"]), "1", "", Util.GetString(dtrs["RegDate"]));
                            }
                            catch (Exception ex)
                            {
                                dl.strPrefix = "Error in sendWhatsapp - ";
                                dl.GeneralLog(ex.GetBaseException().ToString());
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                dl.strPrefix = "Error";
                dl.GeneralLog(ex.GetBaseException().ToString());
            }

            trace.GeneralLog("*****************Stop*****************");
        }

		public void sendnow(int IsSmartreport, string MobileNo, string TestID, string LedgerTransactionNo, string PName,
			string TestName, string Header, string TemplateName, string RegDate)
		{
			DataLog dl = new DataLog();
			string ReportPath = "";


            // WebPath must already carry a query string, since "&TestID=" is appended to it.
            // TestID is the comma-joined list from the query.
            string url = Util.getApp("WebPath") + "&TestID=" + TestID + ",&Phead=" + Header;

            // Download and save run before the mobile check and outside the try below. A failure
            // there propagates to the per-row catch in sendmailnow, and the record is not updated.
            ReportPath = SaveReport(getBase64Report(url), Util.GetString(LedgerTransactionNo));


            if (MobileNo.Trim() == "")
			{	
                dl.GeneralLog(DateTime.Now.ToString() + " Whatsapp Not Sent for: " + Util.GetString(MobileNo));
			}
			else
			{
				try
				{
                    if (ReportPath.ToUpper().Contains(".PDF"))
					{
						// Only 10-digit numbers are sent, each prefixed with +91. Other lengths
						// leave the record untouched, so it is selected again on every pass that
						// day.
						if (MobileNo.Length == 10)
						{
                            string Path = Util.getApp("ReportPath").ToString();
                            string FileUrl = System.IO.Path.Combine(Path, ReportPath);
                            // Backslashes from Path.Combine become slashes so the result reads as
                            // a URL: base plus "yyyy-MM-dd\L1.pdf" gives "base/yyyy-MM-dd/L1.pdf".
                            FileUrl = FileUrl.Replace("\\", "/");
							System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
							var client = new HttpClient();
							var request = new HttpRequestMessage(HttpMethod.Post, Util.getApp("WhatsappApiUrl"));
							client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
							// Name, mobile and URL are escaped with JavaScriptStringEncode;
							// configuration values are inserted as they are. The two template
							// dates come from RegDate, and a blank RegDate gives the
							// GetMinDateTime value.
							var json = @"{
    ""apiKey"": """ + Util.getApp("apikey").ToString() + @""",
    ""campaignName"": """ + Util.getApp("campaignName").ToString() + @""",
    ""destination"": ""+91" + System.Web.HttpUtility.JavaScriptStringEncode(Util.GetString(MobileNo)) + @""",
    ""userName"": """ + Util.getApp("userName").ToString() + @""",
    ""templateParams"": [
        """ + System.Web.HttpUtility.JavaScriptStringEncode(PName) + @""",
        """ + Util.GetDateTime(RegDate).ToString("dd-MM-yyyy") + @""",
        """ + Util.GetDateTime(RegDate).ToString("hh:mm tt") + @"""
    ],
    ""media"": {
        ""url"": """ + System.Web.HttpUtility.JavaScriptStringEncode(FileUrl) + @""",
        ""filename"": ""Lab Report""
    }
}
";
							// Before logging, the apiKey value is masked by replacing the exact
							// "apiKey" property text.
							dl.GeneralLog(DateTime.Now.ToString() + " Json for LabNo:" + LedgerTransactionNo + "_JSON :" + Util.GetString(json).Replace("\"apiKey\": \"" + Util.getApp("apikey") + "\"", "\"apiKey\": \"***\""));
							var content = new StringContent(json, null, "application/json");
							request.Content = content;

							var response = client.SendAsync(request).GetAwaiter().GetResult();
						
							// A non-2xx status throws here, and the catch below marks the record
							// -1.
							response.EnsureSuccessStatusCode();
							var result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                            if (response.IsSuccessStatusCode)
                            {
                                HttpContent cnt = response.Content;
                                string json2 = cnt.ReadAsStringAsync().GetAwaiter().GetResult();

                                // Only records still at 0 or -1 are marked sent, so one already
                                // marked 1 keeps its original dtSent.
                                db.ExecuteDML("update Whatsapp_record set isSent=1,dtSent=now() where LedgerTransactionNo='" + MySqlHelper.EscapeString(Util.GetString(LedgerTransactionNo)) + "' and isSent IN (0,-1);");
                                dl.strPrefix = "Success";
                                dl.GeneralLog(DateTime.Now.ToString() + " WhatsApp Sent for " + Util.GetString(MobileNo) + "," + Util.GetString(TestID) + "," + Util.GetString(LedgerTransactionNo));
                            }
                        }
					}
					else
					{
                        dl.strPrefix = "ReportNotFound";
                        dl.GeneralLog(DateTime.Now.ToString() + "_" + LedgerTransactionNo);
                        db.ExecuteDML("update Whatsapp_record set isSent=-1,dtSent=now() where LedgerTransactionNo='" + MySqlHelper.EscapeString(LedgerTransactionNo) + "'");							
					}
				}
				catch (Exception ex)
				{
                    dl.strPrefix = "Error";
                    dl.GeneralLog(DateTime.Now.ToString() + "  " + ex.Message);
                    // The ?? "" keeps a null transaction number out of EscapeString.
                    db.ExecuteDML("update Whatsapp_record set isSent=-1,dtSent=now() where LedgerTransactionNo='" + MySqlHelper.EscapeString(LedgerTransactionNo ?? "") + "'");
				}
			}
		}


		public void stop_App()
        {
            // Stops only the timer. A pass already running on the worker finishes.
            this.timer1.Stop();            
        }

        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread. Calling RunWorkerAsync on a busy worker
            // throws, so the IsBusy check comes first.
            if (!this.bwWork.IsBusy)
            {
                this.bwWork.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Writes the decoded PDF into a folder named by today's date, replacing any file with the
        /// same name. It returns the relative path "yyyy-MM-dd\name.pdf", which sendnow appends to
        /// ReportPath. Any error is rethrown wrapped, with the original as the inner exception.
        /// </summary>
        public string SaveReport(string base64String, string PdfName)
        {
            try
            {
                string Path = Util.getApp("SavingPath").ToString();
                string folderName = DateTime.Now.ToString("yyyy-MM-dd");
                string folderPath = System.IO.Path.Combine(Path, folderName);

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                string filePath = System.IO.Path.Combine(folderPath, PdfName + ".pdf");

                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }

                byte[] pdfBytes = Convert.FromBase64String(base64String);
                System.IO.File.WriteAllBytes(filePath, pdfBytes);
                return System.IO.Path.Combine(folderName, PdfName + ".pdf");
            }
            catch (Exception ex)
            {
                throw new Exception("Error saving the PDF: " + ex.Message, ex);
            }
        }

        public string getBase64Report(string Path)
        {
            try
            {
                // Sets TLS 1.2 for the whole process before downloading. The bytes are
                // base64-encoded here and decoded again in SaveReport.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                WebClient myWebClient = new WebClient();
                byte[] myDataBuffer = myWebClient.DownloadData(Path);
                return Convert.ToBase64String(myDataBuffer);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
