using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using JsonRPC;

namespace BrataVex
{
    /// <summary>
    /// Client of the endpoint-security management service. Each call reads the URL, key and scan
    /// type from GlobalVariable when it runs, because the report thread creates its SecurityAPI
    /// before Main has read the config. A failed call is written to the console and not passed
    /// on: outputs keep their values and bools are false.
    /// </summary>
    class SecurityAPI
    {
        private JsonRpcClient Client()
        {
            return new JsonRpcClient(GlobalVariable.APIUrl, GlobalVariable.APIKey);
        }

        private void Failed(string Method, Exception e)
        {
            Console.WriteLine(Method + " failed.");
            Console.WriteLine(e.Message);
        }

        /// <summary>
        /// Adds every endpoint of the service to EndpointList, machine name to endpoint ID.
        /// </summary>
        public int GetEndPointList(ref IDictionary<string, string> EndpointList)
        {
            try
            {
                JToken result = Client().Call("GetEndPointList", new JObject());
                foreach (JToken endpoint in result)
                {
                    EndpointList[(string)endpoint["name"]] = (string)endpoint["id"];
                }
            }
            catch (Exception e)
            {
                Failed("GetEndPointList", e);
            }

            return 0;
        }

        /// <summary>
        /// Starts a scan of the endpoints in TargetIDs, a JSON array string, as task TaskName.
        /// </summary>
        public bool DeviceScan(string TargetIDs, string TaskName)
        {
            try
            {
                JObject scan = new JObject
                {
                    ["targetIds"] = JArray.Parse(TargetIDs),
                    ["type"] = GlobalVariable.ScanType,
                    ["name"] = TaskName
                };
                return (bool)Client().Call("DeviceScan", scan);
            }
            catch (Exception e)
            {
                Failed("DeviceScan", e);
                return false;
            }
        }

        /// <summary>
        /// True when the service lists the task TaskName among its scan tasks of this status.
        /// </summary>
        public bool GetScanList(string TaskName, int Status)
        {
            try
            {
                JToken result = Client().Call("GetScanList", new JObject { ["status"] = Status });
                foreach (JToken task in result)
                {
                    if ((string)task["name"] == TaskName)
                        return true;
                }
            }
            catch (Exception e)
            {
                Failed("GetScanList", e);
            }

            return false;
        }

        public int CreateReport(string TargetIDs, int ReportType, ref string ReportID)
        {
            try
            {
                JObject report = new JObject { ["targetIds"] = JArray.Parse(TargetIDs), ["type"] = ReportType };
                ReportID = (string)Client().Call("CreateReport", report);
            }
            catch (Exception e)
            {
                Failed("CreateReport", e);
            }

            return 0;
        }

        /// <summary>
        /// Sets IsDone when the report is ready, and then FileUrl to the URL it is downloaded from.
        /// </summary>
        public int GetReport(string ReportID, ref bool IsDone, ref string FileUrl)
        {
            try
            {
                JToken result = Client().Call("GetReport", new JObject { ["reportId"] = ReportID });
                IsDone = (bool)result["ready"];
                if (IsDone)
                    FileUrl = (string)result["url"];
            }
            catch (Exception e)
            {
                Failed("GetReport", e);
            }

            return 0;
        }

        public int DownloadFiles(string FileUrl, string FileName)
        {
            try
            {
                Client().Download(FileUrl, FileName);
            }
            catch (Exception e)
            {
                Failed("DownloadFiles", e);
            }

            return 0;
        }

        public int GetManagedEndpointDetails(string EndpointID, ref bool Infected)
        {
            try
            {
                JToken result = Client().Call("GetManagedEndpointDetails", new JObject { ["endpointId"] = EndpointID });
                Infected = (bool)result["infected"];
            }
            catch (Exception e)
            {
                Failed("GetManagedEndpointDetails", e);
            }

            return 0;
        }
    }
}
