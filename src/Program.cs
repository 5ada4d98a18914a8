/*
 * The program starts a report-management thread, loads API and scan settings from the database
 * into GlobalVariable's static fields, restores saved scan task IDs, and retries an endpoint
 * update every 20 seconds until it succeeds. It then polls the database's command table about once
 * a second. With no scan request pending, it may answer a diagnostics request by checking whether
 * the API returns any endpoints. Otherwise it resolves the named endpoint, starts a scan through
 * the API, records the task and marks the endpoint Pending. The report thread is started before
 * these static fields are filled in.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using JsonRPC;
using System.Threading;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

namespace BrataVex
{
    /// <summary>
    /// Static state that the main loop and the report thread both use; ScanTaskList is assigned in
    /// Main before that thread starts.
    /// </summary>
    static class GlobalVariable
    {
        public static string APIUrl;
        public static string APIKey;
        public static string ScanType;
        public static string ReportType;
        public static int[] ReportTypeList;
        public static string ServerSolution;
        public static List<string> ScanTaskList;
    }
    class Program
    {
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        static void Main(string[] args)
        {
            var handle = GetConsoleWindow();
            GlobalVariable.ScanTaskList = new List<string>();

            // Start the thread report management
            ReportThread TheReport = new ReportThread();
            Thread Report = new Thread(TheReport.ReportManagement);
            Report.Start();

            // Initialize
            Database ScanDB = new Database();
            SecurityAPI Api = new SecurityAPI();
            bool StatusUpdate;

            ScanDB.ReadDBParameters();
            GlobalVariable.APIUrl = ScanDB.ReadGarlariaConfig("API_URL");
            GlobalVariable.APIKey = ScanDB.ReadGarlariaConfig("API_KEY");
            GlobalVariable.ScanType = ScanDB.ReadGarlariaConfig("SCAN_TYPE");
            GlobalVariable.ReportType = ScanDB.ReadGarlariaConfig("REPORT_TYPE");
            GlobalVariable.ServerSolution = ScanDB.ReadGarlariaConfig("SERVER_CHOICE");
            int TaskListCount = ScanDB.ReadTaskListCount();
            // The array is sized from the stored count, and its IDs join ScanTaskList only when
            // ReadTaskList reports success, so tasks saved by earlier runs are tracked again.
            string[] TaskList = new string[TaskListCount];
            StatusUpdate = ScanDB.ReadTaskList(TaskList, TaskListCount);
            if (StatusUpdate == true)
            {
                foreach (string TaskID in TaskList)
                {
                    GlobalVariable.ScanTaskList.Add(TaskID);
                }
            }
            // Polling does not begin until UpdateEndpoint completes without throwing; each failure
            // waits 20 seconds and tries again.
            while (true)
            {
                try
                {
                    ScanDB.UpdateEndpoint();
                    break; 
                }
                catch
                {
                    Console.WriteLine("Failed to update endpoint");
                    Thread.Sleep(20000);
                    continue;
                }            
            }            
            while (true)
            {
                try
                {
                    string ScanEndpointName = "";
                    string EndpointID;
                    ScanDB.CheckCommandTable(ref ScanEndpointName);
                    // An empty name means no scan command is waiting, so this pass only checks for
                    // a diagnostics request.
                    if (ScanEndpointName.Length ==0)
                    {
                        if(ScanDB.CheckDiagnosticsRequest() == true)
                        {
                            IDictionary<string, string> EndpointStatus = new Dictionary<string, string>();
                            ScanDB.ClearCommandTable("CheckSecurity");
                            Api.GetEndPointList(ref EndpointStatus);
                            string CheckPointStatus;
                            // Diagnostics report PASS when the API returns at least one endpoint
                            // and Fail when the list is empty.
                            if(EndpointStatus.Count == 0)
                            {
                                CheckPointStatus = "Fail";
                            }
                            else
                            {
                                CheckPointStatus = "PASS";
                            }
                            ScanDB.WriteDiagnosticsResult(CheckPointStatus);
                        }
                        Thread.Sleep(1000);
                        continue;
                    }
                    // The scan command is cleared before the name is resolved, so an unknown
                    // endpoint name is dropped rather than retried on every pass.
                    ScanDB.ClearCommandTable("ScanDevice");

                    EndpointID = "";
                    ScanDB.FindEndpointIDByName(ScanEndpointName, ref EndpointID);
                    if (EndpointID.Length == 0)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    DateTimeOffset currentUtcTime = DateTime.UtcNow;
                    // The task ID is the endpoint ID, a hyphen and the current UTC time as 17
                    // digits down to milliseconds, so repeated scans of one endpoint get distinct
                    // IDs.
                    string TaskID = EndpointID + "-" + currentUtcTime.ToString("yyyyMMddHHmmssfff");
                    // The endpoint ID is sent as a one-element JSON array string, for example
                    // ["42"].
                    StatusUpdate = Api.DeviceScan("[\"" + EndpointID + "\"]", TaskID);
                    if (StatusUpdate == false)
                    {
                        Console.WriteLine("Failed to run DeviceScan");
                        Thread.Sleep(1000);
                        continue;
                    }

                    GlobalVariable.ScanTaskList.Add(TaskID);
                    // The task is kept both in memory and in the database, which is where the
                    // startup code reads it back from.
                    ScanDB.InsertIntoTaskList(TaskID);
                    int DataExist = ScanDB.CheckStatusExistence(EndpointID);
                    // An existing status row is updated and a missing one is inserted, both set to
                    // Pending.
                    if (DataExist == 1)
                    {
                        ScanDB.UpdateEndpointStatus(EndpointID, "Pending", false);
                    }
                    else
                    {
                        ScanDB.InsertItemStatus(ScanEndpointName, EndpointID, "Pending", false);
                    }

                    Thread.Sleep(1000);
                }
                catch
                {
                    // Any exception ends only the current pass; the loop waits 2 seconds and polls
                    // again.
                    Console.WriteLine("Failed in main function");
                    Thread.Sleep(2000);
                }
            }            
        }
    }
}
