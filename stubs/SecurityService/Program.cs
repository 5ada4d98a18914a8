// Stand-in for the endpoint-security management service, a server that commands the endpoints of
// a network and can't be had here. It answers the JSON-RPC calls that SecurityAPI makes, on
// 127.0.0.1, with endpoints read from a file (one a line: name,id,infected) and with the scan tasks
// and reports that those calls create. A request without the key gets HTTP 401.
// Usage: SecurityService PORT ENDPOINTFILE KEY
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

class SecurityService
{
    const int Finished = 3;
    static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(3);

    static Dictionary<string, (string Name, bool Infected)> endpoints = new();
    static Dictionary<string, DateTime> scans = new();
    static Dictionary<string, (int Type, string[] Targets)> reports = new();
    static string baseUrl;

    static void Main(string[] args)
    {
        baseUrl = "http://127.0.0.1:" + args[0] + "/";
        foreach (string[] f in File.ReadAllLines(args[1]).Where(l => l.Trim() != "").Select(l => l.Split(',')))
            endpoints[f[1].Trim()] = (f[0].Trim(), f[2].Trim() == "true");
        string auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":"));

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Console.WriteLine("Security service stand-in on " + baseUrl + " with " + endpoints.Count + " endpoints");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerResponse response = context.Response;
            string path = context.Request.Url.AbsolutePath;
            if (context.Request.Headers["Authorization"] != auth)
                response.StatusCode = 401;
            else if (context.Request.HttpMethod == "POST")
                Write(response, Encoding.UTF8.GetBytes(Answer(context.Request).ToString()));
            else if (path.StartsWith("/files/") && reports.ContainsKey(Path.GetFileNameWithoutExtension(path)))
                Write(response, Zip(Path.GetFileNameWithoutExtension(path)));
            else
                response.StatusCode = 404;
            response.Close();
        }
    }

    static void Write(HttpListenerResponse response, byte[] body)
    {
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }

    static JObject Answer(HttpListenerRequest request)
    {
        JObject call = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
        JObject reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = call["id"] };
        try
        {
            reply["result"] = Run((string)call["method"], (JObject)call["params"] ?? new JObject());
        }
        catch (Exception e)
        {
            reply["error"] = new JObject { ["code"] = -32602, ["message"] = e.Message };
        }
        return reply;
    }

    static JToken Run(string method, JObject p)
    {
        switch (method)
        {
            case "GetEndPointList":
                return new JArray(endpoints.Select(e => new JObject { ["name"] = e.Value.Name, ["id"] = e.Key }));
            case "DeviceScan":
                Known(p["targetIds"]);
                scans[(string)p["name"]] = DateTime.UtcNow;
                return true;
            case "GetScanList":
                return new JArray(scans.Where(s => Status(s.Value) == (int)p["status"])
                    .Select(s => new JObject { ["name"] = s.Key, ["status"] = Status(s.Value) }));
            case "CreateReport":
                string id = (reports.Count + 1).ToString();
                reports[id] = ((int)p["type"], Known(p["targetIds"]));
                return id;
            case "GetReport":
                if (!reports.ContainsKey((string)p["reportId"] ?? ""))
                    throw new Exception("Unknown report " + p["reportId"]);
                return new JObject { ["ready"] = true, ["url"] = baseUrl + "files/" + p["reportId"] + ".zip" };
            case "GetManagedEndpointDetails":
                return new JObject { ["infected"] = endpoints[Known(new JArray(p["endpointId"]))[0]].Infected };
            default:
                throw new Exception("Unknown method " + method);
        }
    }

    // Scans are in progress (1) at first and finished a few seconds after they were started.
    static int Status(DateTime started) => DateTime.UtcNow - started >= ScanTime ? Finished : 1;

    static string[] Known(JToken ids)
    {
        string[] list = ids.Select(i => (string)i).ToArray();
        foreach (string id in list)
            if (!endpoints.ContainsKey(id))
                throw new Exception("Unknown endpoint " + id);
        return list;
    }

    // A zip holding one CSV of the report's endpoints.
    static byte[] Zip(string id)
    {
        var (type, targets) = reports[id];
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
        using (StreamWriter csv = new StreamWriter(archive.CreateEntry("report-" + id + "-type-" + type + ".csv").Open()))
        {
            csv.WriteLine("ReportType,Name,EndpointID,Infected");
            foreach (string target in targets)
                csv.WriteLine(type + "," + endpoints[target].Name + "," + target + "," + endpoints[target].Infected);
        }
        return zip.ToArray();
    }
}
