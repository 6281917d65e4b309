/*
 * Emails patient lab reports as PDF attachments. load starts a timer and an immediate pass, and
 * each tick starts another pass only when the BackgroundWorker is idle. A pass calls
 * insert_email_auto and handles each returned row. For a row, the config subject and a stored
 * template body have their {column} placeholders filled from the row, the report PDF is downloaded
 * with an empty POST, and the mail is sent over SMTP. email_record_patient.isSend is set to 2
 * before the attempt, 1 after a send and -1 on any failure.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Timers;
using System.Xml.Serialization;
public class EmailProcess_JalvaNia
{

    #region global variable

    BackgroundWorker bwWork = new BackgroundWorker();

    DataLog dl = new DataLog();


    #endregion

    public void load()
    {


        System.Timers.Timer time = new System.Timers.Timer();
        time.Interval = Util.GetInt(Util.getApp("SyncInterval"));

        time.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        time.Enabled = true;
        time.Start();

        dl.GeneralLog("Service started");

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();


    }

    void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        
       
            sendMail();
    }


    void sendMail()
    {
        try
        {


            // One row's download or send failure is caught inside CreatePDF, so the remaining rows
            // still run; errors outside that try end the pass here.
            DataTable dt = Util_local.getDT("CALL insert_email_auto();");
            foreach (DataRow dr in dt.Rows)
            {

                CreatePDF(dr["EmailID"].ToString(), dr["Test_ID"].ToString(), dr["id"].ToString(), dr);

            }
        }
        catch (Exception ex)
        {
            dl.GeneralLog(ex.Message);
        }
    }

    void CreatePDF(string EmailAddress, string TestID, string ID, DataRow dr)
    {
        string pdfpath = Util.getApp("pdfPath");
        string EmailPath = pdfpath + "\\" + DateTime.Now.ToString("yyyyMMdd");
        string fileCenter = EmailPath + "\\" + EmailAddress;


        string finalfilename = fileCenter + "\\" + EmailAddress + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";

        // The test id is followed by a comma, e.g. id 123 gives "&TestID=123,".
        string weblink = Util.getApp("WebPath") + "&TestID=" + TestID + ",";

        string emailsub = Util.getApp("EmailSubject");
        emailsub = mergeString(dr, emailsub);

        string emailbody = "Your Lab Report";
        // The template is chosen by the row's MailedTo value and replaces the default body above;
        // this runs before the try, so a failure here is caught in sendMail and ends the pass.
        emailbody = Util.exeScalar(@"SELECT template FROM email_template_master  WHERE TYPE='Patient Lab Report' AND CallFor='" + EscapeSql(Convert.ToString(dr["MailedTo"])) + "' ");
        emailbody = mergeString(dr, emailbody);

        try
        {
            // isSend=2 marks the row as in progress, with a send time, before the download starts.
            Util_local.exeQuery("update email_record_patient set isSend=2,dtSent=now() where id='" + EscapeSql(ID) + "'");
            WebClient client = new WebClient();
            dl.GeneralLog(weblink);

            string postData = "";

            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            byte[] byteArray = encoding.GetBytes(postData);

            byte[] responseArray = client.UploadData(weblink, byteArray);


            //*******Code for sending email-------------------
            string email_From = Util.getApp("from_Username");
            string email_To = EmailAddress;

            MailMessage message = new MailMessage(email_From, email_To, emailsub, emailbody);
            message.IsBodyHtml = true;
            // The attachment reads the downloaded bytes from memory, and its name is the address
            // plus a timestamp to the second, as address_yyyyMMddHHmmss.pdf.
            System.Net.Mail.Attachment at = new System.Net.Mail.Attachment(new MemoryStream(responseArray), EmailAddress + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf");
            message.Attachments.Add(at);



            SmtpClient client2 = new SmtpClient();
            client2.Host = Util.getApp("smtp_Host");

            client2.Port = Util.GetInt(Util.getApp("smtpPort"));
            // SSL is on only when sslEnable is exactly "1".
            if (Util.getApp("sslEnable") == "1")
                client2.EnableSsl = true;
            else
                client2.EnableSsl = false;

            client2.Credentials = new NetworkCredential("SMTP_USERNAME", "SMTP_PASSWORD");


            // Disposing the message also disposes its attachment and the MemoryStream beneath it.
            using (client)
            using (message)
            using (client2)
                client2.Send(message);

            Util_local.exeQuery("update email_record_patient set isSend=1,dtSent=now() where id='" + EscapeSql(ID) + "'");

            dl.GeneralLog("Email sent for " + ID);



        }
        catch (Exception ex)
        {
            // Any failure in the download or the send marks the row -1 and keeps the dtSent set
            // when the attempt began.
            Util_local.exeQuery("update email_record_patient set isSend=-1 where id='" + EscapeSql(ID) + "'");
            dl.GeneralLog("Error  " + ex.GetBaseException().ToString());

        }
    }

    /// <summary>
    /// Replaces each {ColumnName} placeholder with that column's value for the row, e.g. "Dear
    /// {Name}" with Name "Patient A" gives "Dear Patient A"; matching is case-sensitive, and
    /// placeholders with no matching column are left as typed.
    /// </summary>
    public string mergeString(DataRow dr, string s)
    {

        foreach (DataColumn col in dr.Table.Columns)
        {

            s = s.Replace("{" + col.ColumnName + "}", dr[col].ToString());
        }

        return s;
    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }

    /// <summary>
    /// Issues a GET to the URL, accepting gzip or deflate, and returns the body as text; a
    /// non-success status makes GetResponse throw WebException, which is not caught here.
    /// </summary>
    public string SendSMS_str(string Path)
    {
        dl.GeneralLog(Path);
        string result = "";
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Path);
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (StreamReader reader = new StreamReader(stream))
        {

            result = reader.ReadToEnd();
        }

        return result;
    }

    /// <summary>
    /// Doubles backslashes and single quotes so the value fits inside the quoted id literals above;
    /// null becomes an empty string.
    /// </summary>
    private static string EscapeSql(string value)
    {
        return (value ?? "").Replace("\\", "\\\\").Replace("'", "''");
    }






}
