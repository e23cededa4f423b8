using SolsaVik.Shared;
using Polly;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace evtazo.AutoUpdate
{
    /// <summary>
    /// A shared HTTP client with retries, used for update checks and downloads.
    /// </summary>
    class Request
    {
        /// <summary>
        /// This is the number of retries after the first try, so three attempts in total, 2 seconds
        /// apart.
        /// </summary>
        static int maxNetworkRetries = 2;
        static int retryDelay = 2000;
        /// <summary>
        /// The long timeout allows for large installer downloads. It applies to every request,
        /// because the client is shared.
        /// </summary>
        static TimeSpan HTTPTimeout = TimeSpan.FromMinutes(25);
        static HttpClient HTTP = new HttpClient() { Timeout = HTTPTimeout };
        /// <summary>
        /// Headers are static and apply to every later request made by this class.
        /// </summary>
        static Dictionary<string, string> Headers = new Dictionary<string, string>();

        public async static Task<HttpResponseMessage> SendRequest(string url, CancellationToken cancellationToken)
        {
            // Only HttpRequestException is retried. EnsureSuccessStatusCode throws that type, so
            // non-2xx responses are retried as well, while timeouts and cancellations are not.
            return await Policy
             .Handle<HttpRequestException>()
             .WaitAndRetryAsync(maxNetworkRetries, i => TimeSpan.FromMilliseconds(retryDelay))
             .ExecuteAsync(async () =>
             {
                 // A new request message is built on each attempt, because a message cannot be
                 // sent twice.
                 var res = await HTTP.SendAsync(CreateRequestAgent(url), cancellationToken);
                 res.EnsureSuccessStatusCode();
                 return res;
             });
        }

        public async static Task<AURequest> Get(string url, CancellationToken cancellationToken)
        {
            var req = new AURequest(url);


            try
            {
                // Errors are recorded on the returned object instead of being thrown.
                var response = await SendRequest(url, cancellationToken);
                req.statusCode = Convert.ToInt32(response.StatusCode);
                req.content = await response.Content.ReadAsStringAsync();

            }
            catch (HttpRequestException exception)
            {
                var webEx = exception.InnerException as WebException;
                if (webEx != null)
                {
                    req.webError = webEx;
                }
                req.processError = exception.GetBaseException();
            }
            catch (Exception exception)
            {
                req.processError = exception;
            }


            return req;
        }

        public async static Task<AURequest> Download(string url, string targetMSILocation, CancellationToken cancellationToken)
        {
            var req = new AURequest(url);

            req.targetMSILocation = targetMSILocation;

            if (string.IsNullOrEmpty(targetMSILocation))
            {
                req.processError = new Exception("targetMSILocation param is not defined");
                return req;
            }
            try
            {
                var response = await SendRequest(url, cancellationToken);
                req.statusCode = Convert.ToInt32(response.StatusCode);

                using (var inputStream = await response.Content.ReadAsStreamAsync())
                {
                    // CreateNew throws if the target file already exists, so a stale file has to
                    // be removed before a download.
                    using (var outputStream = new System.IO.FileStream(req.targetMSILocation, System.IO.FileMode.CreateNew))
                        await inputStream.CopyToAsync(outputStream);
                }

            }
            catch (HttpRequestException exception)
            {
                var webEx = exception.InnerException as WebException;
                if (webEx != null)
                {
                    req.webError = webEx;
                }
                req.processError = exception.GetBaseException();
            }
            catch (Exception exception)
            {
                req.processError = exception;
            }


            return req;
        }

        private static HttpRequestMessage CreateRequestAgent(string url)
        {
            var req = new HttpRequestMessage()
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri(url),
            };

            if (Headers.Count > 0)
            {
                foreach (var keyVal in Headers)
                {
                    req.Headers.Add(keyVal.Key, keyVal.Value);
                }
            }

            return req;
        }

        /// <summary>
        /// An existing header is replaced, not added a second time.
        /// </summary>
        public static void AddHeader(string headerName, string headerValue)
        {
            if (Headers.ContainsKey(headerName))
            {
                LogWriter.Capture($"Header '{headerName}' already exists", "info");
                Headers[headerName] = headerValue;
            }
            else
            {
                LogWriter.Capture($"Adding header '{headerName}'", "info");
                Headers.Add(headerName, headerValue);
            }


        }

    }
}
