/*
 * Posts a JSON body to an API host chosen by environment name and prints the outcome as one JSON
 * object with response, error and status fields. Handshake returns nothing to its caller. HTTP
 * error statuses, network failures and other exceptions are all folded into that printed object.
 * The one exception is an unknown environment name, which throws before any request is made.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace syvatia
{
    /// <summary>
    /// Serialized as is by Json.NET; status stays 0 and error stays null unless a branch sets them.
    /// </summary>
    public class API_response
    {
        public string response { get; set; }
        public string error { get; set; }
        public int status { get; set; }
    }
    class API
    {
        /// <summary>
        /// Maps environment names to host names; staging and development share one host.
        /// </summary>
        static Dictionary<string, string> domains = new Dictionary<string, string>() {
            { "staging", "test.compliance-api.example" },
            { "development", "test.compliance-api.example" },
            { "production", "portal.compliance-api.example" }
        };
        public static void Handshake(string env, string endpoint, string requestBodyJSONString)
        {
            if (!domains.ContainsKey(env))
            {
                throw new Exception("Unable to process API handshake for " + env + " environment");
            }
           
            // The endpoint is appended directly, so it must carry its own leading slash.
            string url = "https://" + domains[env] + endpoint;

            var bytes = System.Text.Encoding.UTF8.GetBytes(requestBodyJSONString);

            var apiResponse = new API_response();

            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                // ContentLength is the UTF-8 byte count, which is larger than the character count
                // for non-ASCII text.
                httpWebRequest.ContentLength = bytes.Length;
                using (Stream s = httpWebRequest.GetRequestStream())
                {
                    s.Write(bytes, 0, bytes.Length);
                }

                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                var responseString = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();

                apiResponse.response = responseString;
                apiResponse.status = (int)httpResponse.StatusCode;

                Console.WriteLine(JsonConvert.SerializeObject(apiResponse));
            }
            catch (WebException e)
            {
                // A null Response means no HTTP reply arrived, as with a name lookup or connection
                // failure, so only the message is reported and status stays 0.
                if (e.Response == null)
                {
                    apiResponse.error = e.Message;

                    Console.WriteLine(JsonConvert.SerializeObject(apiResponse));
                    return;
                }

                // GetResponse throws WebException for statuses such as 404 or 500; the server's
                // body and status code are still reported here as a normal result.
                using (WebResponse response = e.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        apiResponse.response = reader.ReadToEnd();
                        apiResponse.status = (int)httpResponse.StatusCode;

                        Console.WriteLine(JsonConvert.SerializeObject(apiResponse));
                    }
                }
            }
            catch (Exception e)
            {
                apiResponse.error = e.Message;

                Console.WriteLine(JsonConvert.SerializeObject(apiResponse));
            }
        }
   
    }
}
