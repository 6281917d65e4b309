/*
 * xUnit tests of EmailProcess_JalvaNia. mergeString and SendSMS_str are called directly. The
 * mailing tests insert email_record_patient rows and poll isSend until the processor, started in
 * the static constructor, has handled them. Mail that was sent is read back from the SMTP server's
 * Maildir, and the SMS calls go to the stub gateway.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

public class EmailProcessTests
{
    // run.sh starts the SMTP server with its Maildir here, and the SMS gateway stand-in on 8090.
    const string maildir = "/tmp/backend/mail/new";
    const string smsGateway = "http://127.0.0.1:8090/sms/send";

    static EmailProcessTests()
    {
        // The static constructor runs before the first test of this class, so load is called once
        // and every test shares it.
        new EmailProcess_JalvaNia().load();
    }

    static int Pending(string email, string testId, string mailedTo)
    {
        // Both statements run on one connection, so last_insert_id returns this row's id, and the
        // test uses that id to find the row again.
        return Db.Int("insert into email_record_patient (EmailID, Test_ID, MailedTo) values (@p0, @p1, @p2); select last_insert_id()", email, testId, mailedTo);
    }

    static int IsSend(int id)
    {
        return Db.Int("select isSend from email_record_patient where id=@p0", id);
    }

    [Fact]
    public void MergeStringFillsColumnTokensAndLeavesOthers()
    {
        DataTable dt = new DataTable();
        dt.Columns.Add("Test_ID");
        dt.Columns.Add("EmailID");
        dt.Rows.Add("42", "a@lab.test");

        // {Name} is not a column of the row, so it is left as written, while {Test_ID} and
        // {EmailID} are filled from the row.
        Assert.Equal("Report 42 for a@lab.test {Name}", new EmailProcess_JalvaNia().mergeString(dt.Rows[0], "Report {Test_ID} for {EmailID} {Name}"));
    }

    [Fact]
    public void MailsEachPendingReport()
    {
        string mailedTo = Db.NewId();
        // A fresh mailedTo value ties this template row to the two pending rows inserted with the
        // same value below.
        Db.Run("insert into email_template_master values ('Patient Lab Report', @p0, '<p>Your report {Test_ID} is attached.</p>')", mailedTo);
        string email1 = Db.NewId() + "@lab.test", email2 = Db.NewId() + "@lab.test";
        int id1 = Pending(email1, "101", mailedTo), id2 = Pending(email2, "102", mailedTo);

        Assert.True(Db.WaitFor(() => IsSend(id1) == 1 && IsSend(id2) == 1));
        foreach (string[] sent in new[] { new[] { email1, "101" }, new[] { email2, "102" } })
        {
            // Single fails the test if no mail, or more than one, was sent to this address; random
            // addresses keep mail from earlier runs out of the match.
            string mail = Directory.GetFiles(maildir).Select(File.ReadAllText).Single(m => m.Contains("To: " + sent[0] + "\n"));
            Assert.Contains("Subject: Report " + sent[1] + " for " + sent[0] + "\n", mail);
            Assert.Contains("<p>Your report " + sent[1] + " is attached.</p>", mail);
            // The text after the first blank line that follows filename= is taken as the base64
            // attachment; decoded, it must hold the stub PDF's line naming this TestID.
            string attachment = mail.Substring(mail.IndexOf("filename=")).Split(new[] { "\n\n" }, StringSplitOptions.None)[1];
            Assert.Contains("(Lab report: TestID " + sent[1] + ")", Encoding.ASCII.GetString(Convert.FromBase64String(attachment)));
        }
    }

    [Fact]
    public void RowWhoseReportIsRefusedIsMarkedFailed()
    {
        // An empty Test_ID makes the stub report page answer 400, because it needs LabNo or
        // TestID, and the row is then expected to get isSend -1.
        int id = Pending(Db.NewId() + "@lab.test", "", "Patient");

        Assert.True(Db.WaitFor(() => IsSend(id) == -1));
    }

    [Fact]
    public void SendSMSReturnsTheGatewayReply()
    {
        // The expected result is exactly the body that the stub gateway sends back.
        Assert.Equal("SMS accepted for 9876543210: Report ready", new EmailProcess_JalvaNia().SendSMS_str(smsGateway + "?mobile=9876543210&message=Report%20ready"));
    }

    [Fact]
    public void SendSMSThrowsWhenTheGatewayRefuses()
    {
        // Without mobile the stub gateway answers 400, and the test expects that to come out as a
        // WebException.
        Assert.Throws<WebException>(() => new EmailProcess_JalvaNia().SendSMS_str(smsGateway + "?message=Report%20ready"));
    }
}
