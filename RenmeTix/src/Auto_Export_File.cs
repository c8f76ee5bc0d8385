/*
 * Windows service that, on each timer tick, loads records through BaoCaoDAO and renders each row
 * to its own PDF with the rptDoanhSo.rdlc local report. Each PDF is saved in the PDF folder beside
 * the executable, and then UpdateSync is called for that row's PK_iRID. OnStart logs a connection
 * check and starts the timer, evttimerAutoScan runs one pass per tick, and OnStop stops the timer.
 * Errors are caught and written to the Application event log.
 */
using System;
using System.Data;
using System.Timers;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using DataAccessObject;
using Microsoft.Reporting.WinForms;
using ZalveRel.FUNC;
using RenmeTix.Properties;

namespace RenmeTix
{
    internal class Auto_Export_File : ServiceBase
    {
        public Auto_Export_File()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // The connection check only decides what gets logged; the timer is started whether
                // or not it succeeds.
                if (new BaoCaoDAO(true, "connMSSql_DF").CheckConnect())
                    ErrorLog.WriteToEventLog("Connected", Settings.Default.Service_Name, EventLogEntryType.Information, "Application");
                else
                    ErrorLog.WriteToEventLog("Connect Fail", Settings.Default.Service_Name, EventLogEntryType.Error, "Application");
                timerAutoReport = new Timer();
                // The setting is in seconds and Interval is in milliseconds, so the default of 600
                // gives 600000 ms, which is one pass every ten minutes; the first pass runs one
                // interval after start, not immediately.
                timerAutoReport.Interval = Settings.Default.IntervalAutoReport * 1000;
                timerAutoReport.Elapsed += new ElapsedEventHandler(evttimerAutoScan);
                timerAutoReport.Start();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToEventLog(string.Format("Err:{0} - Trace: {1}", ex.ToString(), ex.StackTrace), Settings.Default.Service_Name, EventLogEntryType.Error, "Application");
            }
        }

        public void evttimerAutoScan(object sender, ElapsedEventArgs args)
        {
            Timer timer = (Timer)sender;
            try
            {
                // Stopping the timer for the length of a pass keeps ticks from overlapping while
                // reports render; the finally block starts it again, and that includes the early
                // return on an empty result.
                timer.Stop();
                DataTable dataTable = new BaoCaoDAO(true, "connMSSql_DF").SelectList(true, "0");
                if (dataTable == null || dataTable.Rows.Count <= 0)
                    return;
                // The copy keeps the schema, so each loop step can empty it and hold only the
                // current row, which gives the report a one-row data source.
                DataTable dataTableRecord = dataTable.Copy();
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    LocalReport localReport = new LocalReport();
                    dataTableRecord.Clear();
                    dataTableRecord.Rows.Add(dataRow.ItemArray);
                    localReport.ReportPath = baseDirectory + "\\rptDoanhSo.rdlc";
                    localReport.DataSources.Clear();
                    localReport.DataSources.Add(new ReportDataSource("dsDoanhSo", dataTableRecord));
                    byte[] bytes = localReport.Render("PDF");
                    localReport.Dispose();
                    // The PDF folder must already exist; File.Create overwrites any earlier file
                    // with the same PK_iRID.
                    using (FileStream fileStream = File.Create(baseDirectory + "\\PDF\\" + dataTableRecord.Rows[0]["PK_iRID"] + ".pdf"))
                        fileStream.Write(bytes, 0, bytes.Length);
                    // This runs only after the file is written; if rendering or writing throws,
                    // this row is not updated and the loop ends, so the later rows in this batch
                    // are skipped.
                    new BaoCaoDAO(true, "connMSSql_DF").UpdateSync(Convert.ToInt32(dataTableRecord.Rows[0]["PK_iRID"]), 1);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToEventLog(string.Format("Err:{0} - Trace: {1}", ex.ToString(), ex.StackTrace), Settings.Default.Service_Name, EventLogEntryType.Error, "Application");
            }
            finally
            {
                timer.Start();
            }
        }

        protected override void OnStop()
        {
            try
            {
                timerAutoReport.Stop();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToEventLog(string.Format("Err:{0} - Trace: {1}", ex.ToString(), ex.StackTrace), Settings.Default.Service_Name, EventLogEntryType.Error, "Application");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Auto_Export_File";
        }

        private Timer timerAutoReport;

        private IContainer components = null;
    }
}
