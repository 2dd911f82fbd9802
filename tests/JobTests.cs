/*
 * Integration tests that run the service's jobs against the database and check their effects in
 * table rows, written files and captured outgoing messages. Each database test empties the shared
 * tables with Clear, seeds rows, starts a job, and polls with WaitUntil until the job marks rows
 * (1 sent, 0 untouched, -1 refused). Each job is then stopped before files and marker columns are
 * inspected.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Needs MariaDB with src/schema.sql loaded and the stand-ins of stubs/ started (stubs/start), as .ci/run does.
public class JobTests
{
    /// <summary>
    /// Captured WhatsApp messages are read from its whatsapp subfolder and mail text files from its
    /// mail subfolder.
    /// </summary>
    const string Stubs = "/tmp/ws_salesmanager_outstanding/";

    static void Clear()
    {
        // Emptying every table makes the count checks below see only the current test's rows;
        // captured files are cleared separately by each test.
        Util.exeQuery("DELETE FROM Whatsapp_record; DELETE FROM f_ledgertransaction; DELETE FROM email_record_salesmanager; DELETE FROM f_panel_master; DELETE FROM employee_master;");
    }

    static bool WaitUntil(Func<bool> done)
    {
        // Polls at most 120 times, 500 ms apart, about 60 seconds; the final call reports the
        // state after the last sleep, e.g. a condition met after 3 seconds exits at i = 6 and
        // returns true.
        for (int i = 0; i < 120 && !done(); i++)
            Thread.Sleep(500);
        return done();
    }

    [Fact]
    public void ServiceStartsAndBothLoopsReachTheDatabase()
    {
        Clear();
        // An unusable address and a hyphenated mobile give each loop a row it can only mark -1,
        // which proves both loops queried their table.
        Util.exeQuery("INSERT INTO email_record_salesmanager (SalesManagerID, NAME, EmailID) VALUES (1, 'No Address', 'nobody');"
            + "INSERT INTO f_ledgertransaction (LedgerTransactionNo, Date) VALUES ('2001', NOW());"
            + "INSERT INTO Whatsapp_record (LedgerTransactionNo, Test_ID, PName, Mobile) VALUES ('2001', 1, 'P', '98765-4321');");
        string dir = AppDomain.CurrentDomain.BaseDirectory, day = DateTime.Now.ToString("yyyyMMdd");
        string status = Path.Combine(dir, "DataLog", day, day + "_status.txt"), lockFile = Path.GetTempFileName();
        // Removing today's status file stops an earlier run's "Application started" from
        // satisfying the first wait; the temp file is deleted so only its path goes to -l.
        File.Delete(status);
        File.Delete(lockFile);
        Process service = Process.Start(new ProcessStartInfo("mono-service", "--debug -l:" + lockFile + " ws_salesmanager_outstanding.exe") { WorkingDirectory = dir, UseShellExecute = false });
        try
        {
            Assert.True(WaitUntil(() => File.Exists(status) && File.ReadAllText(status).Contains("Application started")));
            Assert.True(WaitUntil(() => Util.exeScalar("SELECT IsEmailSend FROM email_record_salesmanager") == "-1"));
            Assert.True(WaitUntil(() => Util.exeScalar("SELECT isSent FROM Whatsapp_record") == "-1"));
        }
        finally
        {
            // Killing in finally keeps a failed assert from leaving the service running against
            // the tables the next test uses.
            service.Kill();
        }
    }

    [Fact]
    public void WhatsappSendsTheReportOfTenDigitMobilesAndMarksRefusals()
    {
        Clear();
        foreach (string file in Directory.GetFiles(Stubs + "whatsapp"))
            File.Delete(file);
        Util.exeQuery("INSERT INTO f_ledgertransaction (LedgerTransactionNo, Date) VALUES ('1001', NOW()), ('1002', NOW()), ('1003', NOW());"
            + "INSERT INTO Whatsapp_record (LedgerTransactionNo, Test_ID, TestName, PName, Mobile) VALUES"
            + " ('1001', 11, 'CBC', 'Asha \"Baby\" Rao', '9876543210'), ('1001', 12, 'TSH', 'Asha \"Baby\" Rao', '9876543210'),"
            + " ('1002', 13, 'CBC', 'Short Mobile', '98765'), ('1003', 14, 'CBC', 'Refused Mobile', '98765-4321');");
        Whatsapp_Nornevo whatsapp = new Whatsapp_Nornevo();
        whatsapp.load();
        try
        {
            // The wait ends once only the five-digit mobile's row is still 0; both 1001 rows
            // become 1 and the hyphenated one -1.
            Assert.True(WaitUntil(() => Util.exeScalar("SELECT COUNT(*) FROM Whatsapp_record WHERE isSent = 0") == "1"));
        }
        finally
        {
            whatsapp.stop_App();
        }
        Assert.Equal("1,1,0,-1", Util.exeScalar("SELECT GROUP_CONCAT(isSent ORDER BY Test_ID) FROM Whatsapp_record"));
        // The same date-folder path locates the PDF under SavingPath and forms the URL under
        // ReportPath.
        string report = DateTime.Now.ToString("yyyy-MM-dd") + "/1001.pdf";
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(Util.getApp("SavingPath"), report)));
        // Single shows that the two tests of lab 1001 produce one message.
        string message = File.ReadAllText(Assert.Single(Directory.GetFiles(Stubs + "whatsapp")));
        Assert.Contains("\"destination\": \"+919876543210\"", message);
        Assert.Contains("\"url\": \"" + Util.getApp("ReportPath") + "/" + report + "\"", message);
        // Quotes in the patient name must arrive escaped inside the JSON string.
        Assert.Contains("\"Asha \\\"Baby\\\" Rao\"", message);
    }

    [Fact]
    public void ResultLogAndSettingsKeepWhatIsWritten()
    {
        DataTable rows = new DataTable();
        rows.Columns.Add("LabNo");
        rows.Columns.Add("Result");
        // Commas, colons and %2C check that the log neither splits nor decodes the value on the
        // round trip.
        rows.Rows.Add("5001", "10:30:05, 4,500 cells, 12%2C");
        DataLog log = new DataLog { strPrefix = "RoundTrip" };
        log.Write_ResultLog(rows);
        Assert.Equal("10:30:05, 4,500 cells, 12%2C", ((DataRow)Assert.Single(log.Read_ResultLog(rows.Clone()).Rows))["Result"]);
        // A fresh Guid prevents a value saved by an earlier run from passing the check.
        string value = Guid.NewGuid().ToString();
        DBmanager.setApp("SetAppCheck", value);
        Assert.Contains("\"SetAppCheck\" value=\"" + value + "\"", File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
    }

    [Fact]
    public void SalesManagerIsMailedTheCreditClientsThatOwe()
    {
        Clear();
        foreach (string file in Directory.GetFiles(Stubs + "mail", "*.txt"))
            File.Delete(file);
        // Only panel 101 should be mailed: 102 paid in full, 103 is Cash, and 104's manager 8 has
        // no usable address, so that row becomes -1.
        Util.exeQuery("INSERT INTO employee_master (Employee_ID, Name, Email) VALUES (7, 'Ravi Kumar', 'ravi@lab.localhost'), (8, 'No Address', '');"
            + "INSERT INTO f_panel_master VALUES (101, 'Owing Clinic', 101, 'Credit', 7), (102, 'Paid Clinic', 102, 'Credit', 7), (103, 'Cash Clinic', 103, 'Cash', 7), (104, 'Other Clinic', 104, 'Credit', 8);"
            + "INSERT INTO f_ledgertransaction VALUES ('1', NOW(), 101, 1500, 250), ('2', NOW(), 102, 800, 800), ('3', NOW(), 103, 400, 0), ('4', NOW(), 104, 900, 0);"
            + "INSERT INTO email_record_salesmanager (SalesManagerID, NAME, EmailID) VALUES (7, 'Ravi Kumar', 'ravi@lab.localhost'), (8, 'No Address', 'not an address');");
        new AutoValidate().load();
        Assert.True(WaitUntil(() => Util.exeScalar("SELECT COUNT(*) FROM email_record_salesmanager WHERE IsEmailSend = 0") == "0"));
        Assert.Equal("1,-1", Util.exeScalar("SELECT GROUP_CONCAT(IsEmailSend ORDER BY ID) FROM email_record_salesmanager"));
        string mail = File.ReadAllText(Assert.Single(Directory.GetFiles(Stubs + "mail", "*.txt")));
        Assert.Contains("To: ravi@lab.localhost", mail);
        Assert.Contains("Ravi Kumar", mail);
        Assert.Contains("'Owing Clinic'</td>", mail);
        // 1250.00 is 1500 less 250 on ledger row '1'.
        Assert.Contains("'1250.00'</td>", mail);
        Assert.DoesNotContain("Paid Clinic", mail);
        Assert.DoesNotContain("Cash Clinic", mail);
    }
}
