// Stand-ins, on one local port, for the outside services that the back end calls and that
// can't be had here: the ICMR portal (/icmr/login.php, authentication.php, submit.php), the
// lab system's report page (/report, answering a small PDF) and an SMS gateway (/sms/send,
// sending nothing). They keep no data beyond the process and print what they accept.
// Usage: mono Stubs.exe PORT [user:password ...]   (the ICMR accounts that may log in)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

class Stubs
{
    static Dictionary<string, string> accounts = new Dictionary<string, string>();

    // ICMR session cookie -> the user logged in with it ("" until then).
    static Dictionary<string, string> sessions = new Dictionary<string, string>();

    static void Main(string[] args)
    {
        for (int i = 1; i < args.Length; i++)
        {
            string[] account = args[i].Split(new[] { ':' }, 2);
            accounts[account[0]] = account[1];
        }
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Stubs listening on port " + args[0]);
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            try
            {
                Handle(ctx.Request, ctx.Response);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }

    static void Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        Cookie cookie = req.Cookies["PHPSESSID"];
        string session = cookie == null ? "" : cookie.Value;
        string path = req.Url.AbsolutePath;
        if (path == "/icmr/login.php")
        {
            session = Guid.NewGuid().ToString("N");
            sessions[session] = "";
            res.AppendHeader("Set-Cookie", "PHPSESSID=" + session + "; path=/");
            Reply(res, 200, "<html><body>Login</body></html>");
        }
        else if (path == "/icmr/authentication.php")
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                form[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
            }
            string user = form.ContainsKey("username") ? form["username"] : "";
            string password;
            if (!sessions.ContainsKey(session))
                Reply(res, 401, "No|Session expired");
            else if (accounts.TryGetValue(user, out password) && password == (form.ContainsKey("password") ? form["password"] : null))
            {
                sessions[session] = user;
                Reply(res, 200, "Yes|DEO");
            }
            else
                Reply(res, 401, "No|Invalid username or password");
        }
        else if (path == "/icmr/submit.php")
            Submit(req, res, session, body);
        else if (path == "/report")
        {
            List<string> numbers = new List<string>();
            foreach (string key in new[] { "LabNo", "TestID" })
                foreach (string n in (req.QueryString[key] ?? "").Split(','))
                    if (n != "")
                        numbers.Add(key + " " + n);
            if (numbers.Count == 0)
                Reply(res, 400, "LabNo or TestID is required");
            else
            {
                res.ContentType = "application/pdf";
                Reply(res, 200, Pdf("Lab report: " + string.Join(", ", numbers)));
            }
        }
        else if (path == "/sms/send")
        {
            string mobile = req.QueryString["mobile"];
            if (string.IsNullOrEmpty(mobile))
                Reply(res, 400, "Error: mobile is required");
            else
            {
                string reply = "SMS accepted for " + mobile + ": " + req.QueryString["message"];
                Console.WriteLine(reply);
                Reply(res, 200, reply);
            }
        }
        else
            Reply(res, 404, "Not found");
    }

    static void Submit(HttpListenerRequest req, HttpListenerResponse res, string session, string body)
    {
        string user;
        if (!sessions.TryGetValue(session, out user) || user == "")
        {
            Reply(res, 401, "Please login first");
            return;
        }
        // multipart/form-data: each part is headers, a blank line, then the value.
        List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        string boundary = "--" + req.ContentType.Substring(req.ContentType.IndexOf("boundary=") + 9).Trim('"');
        foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None))
        {
            int nameAt = part.IndexOf("name=\"");
            int valueAt = part.IndexOf("\r\n\r\n");
            if (nameAt < 0 || valueAt < 0)
                continue;
            string name = part.Substring(nameAt + 6, part.IndexOf('"', nameAt + 6) - nameAt - 6);
            string value = part.Substring(valueAt + 4);
            fields.Add(new KeyValuePair<string, string>(name, value.EndsWith("\r\n") ? value.Substring(0, value.Length - 2) : value));
        }
        string page = "", patientName = "";
        foreach (KeyValuePair<string, string> field in fields)
        {
            if (field.Key == "page") page = field.Value;
            if (field.Key == "patient_name") patientName = field.Value;
        }
        if (page != "add_record")
            Reply(res, 400, "Unknown page");
        else if (patientName.Trim() == "")
            Reply(res, 400, "Record not submitted: patient_name is required");
        else
        {
            Console.WriteLine("ICMR record from " + user + ":");
            foreach (KeyValuePair<string, string> field in fields)
                if (field.Value != "")
                    Console.WriteLine("  " + field.Key + "=" + field.Value);
            Reply(res, 200, "Record successfully submitted");
        }
    }

    static void Reply(HttpListenerResponse res, int status, string text)
    {
        Reply(res, status, Encoding.UTF8.GetBytes(text));
    }

    static void Reply(HttpListenerResponse res, int status, byte[] data)
    {
        res.StatusCode = status;
        res.ContentLength64 = data.Length;
        res.OutputStream.Write(data, 0, data.Length);
        res.Close();
    }

    // A one-page PDF with one line of text in Helvetica.
    static byte[] Pdf(string line)
    {
        string content = "BT /F1 16 Tf 72 720 Td (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET";
        string[] objects = {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream" };
        StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
        List<int> offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
        foreach (int offset in offsets)
            pdf.Append(offset.ToString("D10") + " 00000 n \n");
        pdf.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
