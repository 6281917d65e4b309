/*
 * Renders queued lab reports to files on disk. load starts a timer and also runs one pass at once,
 * and each tick starts another pass only when the BackgroundWorker is idle. A pass calls
 * sp_LabReportQueue and handles its rows in parallel, up to ChunkSize at a time. For each row, the
 * report is fetched with an empty POST to the configured web page for its lab number and written
 * to pdfPath\Folder\File. Each row's isPrint counter in LabReportPrint_Queue is incremented
 * whether the download succeeded or threw.
 */
using System;
using System.Data;
using System.Timers;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Mail;
using System.Security.AccessControl;
using System.Security.Principal;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using System.Text;

namespace DataServer.LocalApp
{
    public class LabReportGeneration
    {


        BackgroundWorker bwWork = new BackgroundWorker();

        BackgroundWorker bwWorkDeleteFolder = new BackgroundWorker();

        DataLog dl = new DataLog();

        #region global variable

        #endregion

       
        public void load()
        {

        
            Timer time = new Timer();
            time.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            time.Elapsed += new ElapsedEventHandler(time_Elapsed);
            time.Enabled = true;
            time.Start();

            dl.GeneralLog("Service started");

            bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
            // Runs one pass right away rather than waiting for the first timer tick.
            bwWork.RunWorkerAsync();


        }

        void bwWork_DoWork(object sender, DoWorkEventArgs e)
        {

          
            GenerateLabReport();
           
        }


        void GenerateLabReport()
        {
            try
            {

                DataTable dt = Util_local.getDT("CALL sp_LabReportQueue();");

                dl.GeneralLog("Total record:" + dt.Rows.Count);


                // Workers receive row positions rather than rows, and each reads its row back from
                // the shared table by index.
                List<int> rowIndexes = new List<int>();
                int ChunkSize = Util.GetInt(Util.getApp("ChunkSize"));
                foreach (DataRow dr in dt.Rows)
                    rowIndexes.Add(dt.Rows.IndexOf(dr));
                // MaxDegreeOfParallelism caps concurrent rows at ChunkSize; a value of 0 makes
                // ParallelOptions throw ArgumentOutOfRangeException, which the catch below logs.
                Parallel.ForEach(rowIndexes, new ParallelOptions { MaxDegreeOfParallelism = ChunkSize }, item =>
                {
                    var myTask = Task.Factory.StartNew(() =>
                    {
                        ExecuteParallel(item, dt);
                    });

                    // A row still running after 60 seconds is only logged and left: its task keeps
                    // running and may still write the file and bump isPrint later.
                    if (!myTask.Wait(60000)) // Timeout after 60 seconds
                        dl.GeneralLog("Timed out. Leave this one and continue with the rest");
                });
            }
            catch (Exception ex)
            {
                dl.GeneralLog(ex.Message);
            }
        }
        private void ExecuteParallel(int rowIndex, DataTable dt)
        {
            try
            {
                DataRow dr = dt.Rows[rowIndex];
                string pdfpath = Util.getApp("pdfPath");

                string fileCenter = pdfpath + "\\" + dr["Folder"].ToString();


                string finalfilename = fileCenter + "\\" + dr["File"].ToString();

                Directory.CreateDirectory(fileCenter);

                string weblink = Util.getApp("WebPath") + "&LabNo=" + dr["ledgertransactionno"].ToString();



                WebClient client = new WebClient();


                // Posting an empty body makes UploadData send a POST, and the report comes back as
                // the response bytes.
                string postData = "";

                System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                byte[] byteArray = encoding.GetBytes(postData);

                byte[] responseArray = client.UploadData(weblink, byteArray);

                File.WriteAllBytes(finalfilename, responseArray);

                Util_local.exeQuery("update LabReportPrint_Queue set isPrint=isPrint+1 WHERE id=" + dt.Rows[rowIndex]["id"]);
            }
            catch (Exception ex)
            {
                // A failure increments isPrint too, so the counter records an attempt whether or
                // not a file was written; whether the row is queued again depends on
                // sp_LabReportQueue.
                Util_local.exeQuery("update LabReportPrint_Queue set isPrint=isPrint+1 WHERE id=" + dt.Rows[rowIndex]["id"]);
                dl.GeneralLog(ex.ToString());
            }

        }


        private void time_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!bwWork.IsBusy)
                bwWork.RunWorkerAsync();


        }



    }
}
