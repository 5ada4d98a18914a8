/*
 * Sends JSON-RPC 2.0 calls as HTTP POSTs and fetches files with GET, all for one URL and key held
 * by each instance. Call builds the request object, posts it, parses the whole reply and returns
 * its "result" unless an "error" object came back. Download streams a response body into a file.
 * Both go through NewRequest, which adds the authorization header, and Send, which turns a
 * non-success status into an exception. One HttpClient and one id counter are shared by every
 * instance.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace JsonRPC
{
    /// <summary>
    /// JSON-RPC 2.0 over HTTP POST. The API key is sent as the HTTP Basic user name with an empty
    /// password. A failed connection, an HTTP error status or a JSON-RPC error is thrown.
    /// </summary>
    class JsonRpcClient
    {
        /// <summary>
        /// One client is shared by all instances, so connections can be reused instead of each call
        /// opening its own.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Static so ids keep rising across instances, since SecurityAPI makes a new client for
        /// every call; Interlocked keeps two threads from getting the same id.
        /// </summary>
        private static int RequestID = 0;

        private string Url;
        private string Key;

        public JsonRpcClient(string url, string key)
        {
            Url = url;
            Key = key;
        }

        public JToken Call(string Method, JObject Params)
        {
            JObject request = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = Method,
                ["params"] = Params,
                ["id"] = Interlocked.Increment(ref RequestID)
            };
            HttpRequestMessage message = NewRequest(HttpMethod.Post, Url);
            message.Content = new StringContent(request.ToString(), Encoding.UTF8, "application/json");
            JObject reply;
            using (HttpResponseMessage response = Send(message))
            using (StreamReader reader = new StreamReader(response.Content.ReadAsStream()))
            {
                reply = JObject.Parse(reader.ReadToEnd());
            }
            JToken error = reply["error"];
            // A reply with "error": null counts as success; an error object such as
            // {"code":-32602,"message":"Unknown endpoint x"} throws "JSON-RPC error -32602:
            // Unknown endpoint x".
            if (error != null && error.Type != JTokenType.Null)
                throw new Exception("JSON-RPC error " + error["code"] + ": " + error["message"]);

            // A reply without "result" gives null; the reply's id is not compared with the
            // request's.
            return reply["result"];
        }

        /// <summary>
        /// Saves what FileUrl serves, fetched with the same key, to FileName.
        /// </summary>
        public void Download(string FileUrl, string FileName)
        {
            // Send runs before File.Create, so a failed request leaves no file; an existing file
            // of that name is overwritten.
            using (HttpResponseMessage response = Send(NewRequest(HttpMethod.Get, FileUrl)))
            using (FileStream file = File.Create(FileName))
            {
                response.Content.ReadAsStream().CopyTo(file);
            }
        }

        private HttpRequestMessage NewRequest(HttpMethod Method, string RequestUrl)
        {
            HttpRequestMessage message = new HttpRequestMessage(Method, RequestUrl);
            // For key "abc" the credentials are "abc:", sent as "Basic YWJjOg==".
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Key + ":")));
            return message;
        }

        private static HttpResponseMessage Send(HttpRequestMessage message)
        {
            HttpResponseMessage response = Http.Send(message);
            // Throws HttpRequestException for any status outside 200–299, such as 401 for a
            // refused key.
            response.EnsureSuccessStatusCode();
            return response;
        }
    }
}
