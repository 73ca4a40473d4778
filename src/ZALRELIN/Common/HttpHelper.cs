/*
 * Fetches text over HTTP through one shared instance. Get folds every failure into null and writes
 * the message to the trace: a timeout, a network error, or a status that GetResponse throws on.
 * Callers therefore test the result for null rather than catch exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ZALRELIN.Common
{
    public class HttpHelper
    {
        private static readonly HttpHelper instance = new HttpHelper();

        public static HttpHelper Instance
        {
            get { return instance; }
        }

        /// <summary>The body of a GET, or null when the server does not answer in time or with OK.</summary>
        public string Get(string url, int timeout)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // The same millisecond limit bounds waiting for the response and each read of its
                // body.
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // Trim drops surrounding whitespace and line breaks from the body.
                    return response.StatusCode == HttpStatusCode.OK ? reader.ReadToEnd().Trim() : null;
                }
            }
            catch (Exception err)
            {
                System.Diagnostics.Trace.WriteLine("HttpHelper.Get error: " + err.Message);
                return null;
            }
        }
    }
}
