/*
 * Polls in an endless loop that produces security reports. Each pass handles a pending
 * SecurityReport command with a summary report over all endpoints. It then walks
 * GlobalVariable.ScanTaskList, and for each item whose GetScanList call returns true it creates,
 * polls and downloads one report per entry in ReportTypeList, writes the endpoint's status, and
 * starts an external unzip program on the file names. Handled items are deleted from the database
 * task list at once and removed from ScanTaskList at the end of the pass; items not ready wait for
 * the next pass.
 */
using System;
using System.Collections.Generic;

namespace BrataVex
{
    class ReportThread
    {
        public void ReportManagement()
        {
            SecurityAPI mySecurity = new SecurityAPI();
            Database myDB = new Database();
            // ReadDBParameters must run before any myDB query.
            myDB.ReadDBParameters();
            // GenerateSummaryReport loops over this array too, so it depends on ReportManagement
            // having set it.
            GlobalVariable.ReportTypeList = new int[5] { 12, 1, 3, 5, 9};

            List<string> myList;
            string device;
            bool returnValue;
            List<string> rList = new List<string>();
            while (true)
            {
                try
                {
                    // This copies the reference, not the list, so myList and
                    // GlobalVariable.ScanTaskList are the same object.
                    myList = GlobalVariable.ScanTaskList;
                    returnValue = myDB.CheckReportCommand();
                    if (returnValue)
                    {
                        IDictionary<string, string> myIDList = new Dictionary<string, string>();
                        myDB.ClearCommandTable("SecurityReport");
                        mySecurity.GetEndPointList(ref myIDList);
                        string sIDList = "";
                        foreach (var item in myIDList.Values)
                        {
                            // For IDs a, b this builds ",\"a\",\"b". Trimming quotes, then commas,
                            // then wrapping gives ["a","b"]. With no endpoints the result is [].
                            sIDList += "\",\"" + item;
                        }
                        sIDList = sIDList.Trim(new char[] { '"' });
                        sIDList = sIDList.Trim(new char[] { ',' });
                        sIDList = sIDList.Length == 0 ? "[]" : "[" + sIDList + "\"]";
                        GenerateSummaryReport(mySecurity, sIDList);
                    }

                    foreach (var item in myList)
                    {                        
                        // Only the text before the first '-' is used as the device, e.g. "PC7-42"
                        // gives "PC7", while the full item is kept for GetScanList and the task
                        // list deletion.
                        device = item.Split(new char[] { '-' })[0];
                        returnValue = mySecurity.GetScanList(item, 3);
                        if (returnValue)
                        {
                            rList.Add(item);
                            myDB.DeleteFromTaskList(item);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }

                        if (GlobalVariable.ServerSolution == "On-premises") { 
                            System.Threading.Thread.Sleep(10000);
                        }                        

                        //generte report base on typelist
                        string outputName = "";
                        for (int j = 0; j < GlobalVariable.ReportTypeList.Length; j++)
                        {
                            string reportIDReturned = "";
                            mySecurity.CreateReport("[\"" + device + "\"]", GlobalVariable.ReportTypeList[j], ref reportIDReturned);

                            //retry 8 times and then abort
                            string fileReturned = "";
                            // Polls up to 8 times, 500 ms apart, about 4 seconds. fileReturned is
                            // reset on each poll, so only the last poll's value counts, and an
                            // empty one skips this report type.
                            for (int i = 0; i < 8; i++)
                            {
                                bool isDone = false;
                                fileReturned = "";
                                mySecurity.GetReport(reportIDReturned, ref isDone, ref fileReturned);
                                if (isDone)
                                {
                                    //done with this scan
                                    break;
                                }
                                System.Threading.Thread.Sleep(500);
                            }
                            if (fileReturned.Length == 0)
                                continue;

                            DateTimeOffset now = DateTime.UtcNow;
                            string sNow = now.ToString("yyyyMMddHHmmssfff");
                            // Example: device "PC7" and type 3 give "Report-PC7-3-<UTC time to the
                            // millisecond>.zip".
                            string filename = "Report-" + device + "-" + GlobalVariable.ReportTypeList[j].ToString() + "-" + sNow + ".zip";
                            mySecurity.DownloadFiles(fileReturned, filename);
                            outputName = outputName + filename + ",";
                        }

                        // MalwareStatus is written first with a null status, then ScanStatus is
                        // set to "Finished"; both updates need an existing SecurityStatus row.
                        bool Infected = false;
                        mySecurity.GetManagedEndpointDetails(device, ref Infected);
                        myDB.UpdateEndpointStatus(device, null, Infected);
                        //update managed endpoints
                        myDB.UpdateEndpointStatus(device, "Finished", Infected);
                        ////unzip the file and update
                        outputName = outputName.Trim(new char[] { ',' });
                        // The names go as one comma-separated argument, and the unzip program is
                        // started even when none was downloaded. Dispose releases the process
                        // handle without waiting for it to exit.
                        System.Diagnostics.Process.Start("C:\\Program Files (x86)\\SeldaNor\\CACmanager\\App\\unzip\\unzipfile.exe", outputName).Dispose();
                        System.Threading.Thread.Sleep(1000);
                    }

                    foreach (var item in rList)
                    {
                        // Removal happens here because deleting from myList inside its own foreach
                        // would throw.
                        GlobalVariable.ScanTaskList.Remove(item);
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                catch
                {
                    // Catching everything keeps the thread alive. The remaining items of the pass,
                    // and any removals not yet done, wait for a later pass.
                    Console.WriteLine("Failed in report thread.");
                    System.Threading.Thread.Sleep(2000);
                }
                
            }
        }

        /// <summary>
        /// Repeats the per-device report sequence for the JSON array of endpoint IDs in
        /// EndpointList, naming files "General-Report-&lt;type&gt;-&lt;UTC time&gt;.zip", then
        /// pauses 10 seconds after starting the unzip program.
        /// </summary>
        public void GenerateSummaryReport(SecurityAPI myAPI, string EndpointList)
        {
            string outputName = "";
            for (int j = 0; j < GlobalVariable.ReportTypeList.Length; j++)
            {
                string reportIDReturned = "";
                myAPI.CreateReport(EndpointList, GlobalVariable.ReportTypeList[j], ref reportIDReturned);

                //retry 8 times and then abort
                string fileReturned = "";
                for (int i = 0; i < 8; i++)
                {
                    bool isDone = false;
                    fileReturned = "";
                    myAPI.GetReport(reportIDReturned, ref isDone, ref fileReturned);
                    if (isDone)
                    {
                        //done with this scan
                        break;
                    }
                    System.Threading.Thread.Sleep(500);
                }
                if (fileReturned.Length == 0)
                    continue;

                DateTimeOffset now = DateTime.UtcNow;
                string sNow = now.ToString("yyyyMMddHHmmssfff");
                string filename = "General-Report-" + GlobalVariable.ReportTypeList[j].ToString() + "-" + sNow + ".zip";
                myAPI.DownloadFiles(fileReturned, filename);
                outputName = outputName + filename + ",";
            }
            ////unzip the file and update
            outputName = outputName.Trim(new char[] { ',' });
            System.Diagnostics.Process.Start("C:\\Program Files (x86)\\SeldaNor\\CACmanager\\App\\unzip\\unzipfile.exe", outputName).Dispose();
            System.Threading.Thread.Sleep(10000);

        }
    }
}
