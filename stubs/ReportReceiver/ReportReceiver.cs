// Stand-in for the crash-report server (the web end of Procyon's TracRequest): a small HTTP
// receiver on a loopback port that stores each report it receives in a file of its own.
//
//   mono ReportReceiver.exe [port] [folder]      (defaults: 8642, ./Reports)
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace ReportReceiver
{
    static class Program
    {
        const int DefaultPort = 8642;

        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "Reports");
            Directory.CreateDirectory(folder);

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:{0}/, storing reports in {1}", port, folder);

            int count = 0;
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                // The report is a form post: version=...&exception=...
                NameValueCollection fields = ParseForm(body);
                string file = Path.Combine(folder, string.Format("report-{0:yyyyMMdd-HHmmss}-{1}.txt", DateTime.Now, ++count));
                File.WriteAllText(file, string.Format("Version: {0}\n\n{1}\n", fields["version"], fields["exception"]));
                Console.WriteLine("Stored {0}", file);

                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }

        static NameValueCollection ParseForm(string body)
        {
            var fields = new NameValueCollection();
            foreach (string pair in body.Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                fields[WebUtility.UrlDecode(pair.Substring(0, equals))] = WebUtility.UrlDecode(pair.Substring(equals + 1));
            }
            return fields;
        }
    }
}
