using System;
using System.Configuration;
using System.Net;
using System.Text;

namespace Procyon
{
    /// <summary>
    /// Posts a crash report (the game's version and the exception text) to the error report
    /// address in the appSettings key "ErrorReportUrl" of Procyon.exe.config.
    /// </summary>
    class TracRequest
    {
        IWebProxy proxy;

        public string Version;
        public string ExceptionData;

        /// <summary>
        /// A null proxy connects to the address directly.
        /// </summary>
        public TracRequest(IWebProxy proxy)
        {
            this.proxy = proxy;
        }

        /// <summary>
        /// Sends the report as a form post and waits for the answer; a failure throws.
        /// </summary>
        public void Run()
        {
            string url = ConfigurationManager.AppSettings["ErrorReportUrl"];
            byte[] body = Encoding.UTF8.GetBytes("version=" + WebUtility.UrlEncode(Version) + "&exception=" + WebUtility.UrlEncode(ExceptionData));

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = proxy;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = body.Length;

            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            using (request.GetResponse())
            {
            }
        }
    }
}
