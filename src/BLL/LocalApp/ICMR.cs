/*
 * Uploads pending COVID-19 sample records from the local database to a remote web form, with one
 * login session for each centre. load wires a timer to a BackgroundWorker, and each tick starts
 * ProcessICMR only when no pass is running, so passes never overlap. ProcessICMR reads the centres
 * that have portal credentials and fetches each centre's active, status-2, unsynced rows. It logs
 * in with a cookie-holding RestClient, posts each row as a multipart form, then writes isSync and
 * the start of the response back to the row. ProcessSRFNo logs in with configured credentials,
 * looks up one fixed SRF id and logs a slice of the returned page.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;
using RestSharp;
namespace BLL.LocalApp
{
    public class ICMR
    {
        /// <summary>
        /// Runs ProcessICMR off the timer thread; its IsBusy flag is what time_Elapsed checks to
        /// skip a tick while a pass is still running.
        /// </summary>
        BackgroundWorker bwWork = new BackgroundWorker();

        DataLog dl = new DataLog();

        /// <summary>
        /// Columns sent as plain form fields, in this order; a name the covid19 row set lacks is
        /// skipped rather than failing the submit.
        /// </summary>
        private string FieldList = "aadhar_number,aarogya_setu_app_downloaded,address,adenovirus,age,age_in,are_you_healthcare_worker,confirmed_patient_name_if_contact_made,contact_number,contact_number_belongs_to,contact_with_lab_confirmed_patient,covid19_result_egene,ct_value_orf1b,ct_value_rdrp,ct_value_screening,date_of_arrival_in_india,date_of_onset_of_symptoms,district,district_code,doctor_mobile,doctor_name,email,final_result_of_sample,final_status,gender,h_metapneumovirus,hospital_district,hospital_name,hospital_state,hospitalization_date,hospitalized,inf_a,inf_b,nationality,orf1b_confirmatory,other_test_conducted,other_underlying_medical_conditions,passport_number,patient_category,patient_id,patient_name,pincode,pinf,quarantined,quarantined_where,rdrp_confirmatory,remarks,result_of_other_test,rhinovirus,ri_ili,ri_sari,rsv,sample_cdate,sample_id,sample_rdate,sample_tdate,sample_type,srf_id,state,state_code,status,testing_kit_used,travel_history,travel_to_foreign_country,village_town,others_patients_category";

        /// <summary>
        /// Columns whose values are themselves comma-separated lists, with each item sent as a
        /// repeated "name[]" field, e.g. a symptoms value of "fever,cough" posts symptoms[]=fever
        /// and symptoms[]=cough.
        /// </summary>
        private string CheckBoxList = "underlying_medical_condition,symptoms";

        /// <summary>
        /// Call once only: each call adds another DoWork handler and another timer, so a second
        /// call would run ProcessICMR twice per pass.
        /// </summary>
        public void load()
        {
            bwWork.DoWork += bwWork_DoWork;
            Timer t = new Timer();
            // SyncInterval is read as milliseconds, the unit Timer.Interval uses.
            t.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            t.Elapsed += time_Elapsed;
            t.Enabled = true;
            t.Start();
            dl.GeneralLog("Service started");
        }
        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Starts a new pass only when the previous one has finished.
            if (!bwWork.IsBusy)
            {
                bwWork.RunWorkerAsync();
            }
        }
        private void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {
            dl.GeneralLog("ICMR Called");
            ProcessICMR();
        }
        private void ProcessICMR()
        {
            // Centres with an empty user id or password are left out; NULL values also fail the <>
            // comparison, so both must be set for a centre to sync.
            DataTable dcenter = Util_local.getDT(@"select CentreID,ICMR_UserID,ICMR_Password from Centre_Master where ICMR_UserID  <> '' and ICMR_Password <>'' ");
            foreach (DataRow drCenter in dcenter.Rows)
            {
                // Picks only active rows with LIMS status 2 and isSync=0; a failed upload sets
                // isSync to -1, so this query does not pick that row up again.
                DataTable dt = Util_local.getDT("select cv.* from covid19 cv inner join f_ledgertransaction lt on lt.Ledgertransactionno=cv.LedgertransactionID where CentreID='" + EscapeSql(drCenter["CentreID"].ToString()) + "' and isActive=1 and LimsStatus=2 and isSync=0");
                dl.GeneralLog("Total Record:" + dt.Rows.Count.ToString());
                // Skips the login round trip for centres with nothing to send.
                if (dt.Rows.Count > 0)
                {
                    string url = Util.getApp("icmr_url") + "login.php";
                    // Adds TLS 1.2 to the process-wide protocol set with |= so other protocols
                    // that are already enabled stay on.
                    System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    var clientlogin = new RestClient(url);
                    clientlogin.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/81.0.4044.129 Safari/537.36";
                    // The cookie container carries the session cookie from the first GET through
                    // the authentication POST into every submit; all of them reuse this one
                    // client.
                    clientlogin.CookieContainer = new CookieContainer();
                    var request = new RestRequest(Method.GET);

                    // The first GET fetches the login page so the server can set its session
                    // cookie before credentials are posted; its response is not read.
                    IRestResponse responseInitial = clientlogin.Execute(request);

                    clientlogin.BaseUrl = new Uri(Util.getApp("icmr_url") + "authentication.php");
                    request = new RestRequest(Method.POST);
                    // Credentials are percent-encoded so that characters such as & or = in a
                    // password do not split the form body.
                    request.AddParameter("application/x-www-form-urlencoded", "username=" + Uri.EscapeDataString(drCenter["ICMR_UserID"].ToString()) + "&password=" + Uri.EscapeDataString(drCenter["ICMR_Password"].ToString()), ParameterType.RequestBody);
                    IRestResponse response = clientlogin.Execute(request);
                    dl.GeneralLog("Login response:" + response.Content);
                    // Only a body containing "Yes|DEO" counts as a login; otherwise none of this
                    // centre's rows are touched, and they stay at isSync=0 for the next pass.
                    if (response.Content.Contains("Yes|DEO"))
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            string response_data = "";
                            // Starts as failure, so an exception before the submit leaves the row
                            // marked -1 with an empty response.
                            int nSync = -1;
                            try
                            {
                                clientlogin.BaseUrl = new Uri(Util.getApp("icmr_url") + "submit.php");

                                request = new RestRequest(Method.POST);
                                // Forces a multipart/form-data body even though every parameter is
                                // plain text.
                                request.AlwaysMultipartFormData = true;

                                request.AddParameter("page", "add_record");

                                foreach (string col in FieldList.Split(','))
                                {
                                    if (dr.Table.Columns.Contains(col))
                                        request.AddParameter(col, dr[col].ToString());
                                }

                                foreach (string col in CheckBoxList.Split(','))
                                {
                                    if (dr.Table.Columns.Contains(col))
                                    {

                                        // An empty value sends no field at all rather than one
                                        // empty item.
                                        if (Util.GetString(dr[col]) != "")
                                        {
                                            foreach (string m in Util.GetString(dr[col]).Split(','))
                                            {
                                                request.AddParameter(col + "[]", m);
                                            }
                                        }
                                    }
                                }
                                var submitResponse = clientlogin.Execute(request);
                                response_data = submitResponse.Content;
                                nSync = 1;
                                // Success is judged only by this text in the body; any other
                                // content, including an HTTP error page, marks the row -1.
                                if (!response_data.Contains("Record successfully submitted"))
                                    nSync = -1;
                                dl.GeneralLog("Response for " + dr["id"].ToString() + ":" + response_data);
                            }
                            catch (Exception e1)
                            {
                                dl.GeneralLog("Error for " + dr["id"].ToString() + ":" + e1.ToString());
                            }

                            // Runs after both success and exception, so every row tried in a
                            // logged-in session moves from isSync=0 to 1 or -1. The response is
                            // escaped for the quoted literal, and the database's substr keeps only
                            // its first 100 characters, e.g. a 250-character page stores
                            // characters 1 to 100.
                            Util_local.exeQuery("update covid19 set isSync=" + nSync + ",response=" + ("substr('" + EscapeSql(response_data) + "',1,100)") + " where id=" + dr["id"].ToString() + " ");

                        }
                    }

                }
            }
        }
        /// <summary>
        /// Uses the configured icmr_username and icmr_password instead of per-centre credentials.
        /// It posts a lookup for one fixed SRF id, and when the page echoes that id it writes the
        /// page to a local file and logs 12 lines starting at the line that sets #srf_id.
        /// </summary>
        private void ProcessSRFNo()
        {
            string url = "https://cvstatus.icmr.gov.in/login.php";
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var clientlogin = new RestClient(url);
            clientlogin.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/81.0.4044.129 Safari/537.36";
            clientlogin.CookieContainer = new CookieContainer();
            var request = new RestRequest(Method.GET);
            IRestResponse responseInitial = clientlogin.Execute(request);

            clientlogin.BaseUrl = new Uri("https://cvstatus.icmr.gov.in/authentication.php");
            request = new RestRequest(Method.POST);
            request.AddParameter("application/x-www-form-urlencoded", "username=" + Uri.EscapeDataString(Util.getApp("icmr_username")) + "&password=" + Uri.EscapeDataString(Util.getApp("icmr_password")), ParameterType.RequestBody);
            IRestResponse response = clientlogin.Execute(request);
            dl.GeneralLog("Login response:" + response.Content);
            if (response.Content.Contains("Yes|DEO"))
            {
                clientlogin.BaseUrl = new Uri("https://cvstatus.icmr.gov.in/add_record.php");
                request = new RestRequest(Method.POST);
                request.AddParameter("application/x-www-form-urlencoded", "srf_id=0767100000058&srf_patient_id=&srf_icmr_id=0&srf_repeat_sample=0", ParameterType.RequestBody);
                response = clientlogin.Execute(request);
                string html = response.Content;
                if (html.Contains("0767100000058"))
                {
                    System.IO.File.WriteAllText(@"D:\icmr.html", html);
                    // Splits on carriage return only, so every element after the first still
                    // begins with its line feed.
                    string[] lines = html.Split('\r');


                    StringBuilder sb = new StringBuilder();
                    // FirstOrDefault gives null when no line matches, and IndexOf of null over
                    // non-null lines gives -1, which the next check returns on.
                    int index = Array.IndexOf(lines, lines.Where(x => x.Contains("$('#srf_id').val('0767100000058');")).FirstOrDefault());
                    if (index == -1)
                        return;
                    // Takes the matched line plus the 11 after it, 12 in all; if fewer than 11
                    // lines follow, the loop throws IndexOutOfRangeException, which is not caught
                    // here.
                    for (int i = index; i <= index + 11; i++)
                    {
                        sb.Append(lines[i]);

                    }
                    dl.GeneralLog("SRF Response:" + sb.ToString());
                }
            }
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the value can sit inside a single-quoted SQL
        /// literal where backslash is an escape character, e.g. O'Br\an becomes O''Br\\an; null
        /// becomes an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }

    }
}
