// Stand-in for the maker's server, on 127.0.0.1 only:
//   server <port> <folder> <driver-database version> <driver-database file>
// POST /upload (new device ids) and POST /report (unknown-device reports) store the posted form
// fields, one "name=value" a line, as upload-N.txt and report-N.txt in the folder; a stored report
// is answered SUCCESS. GET /driverdb/version answers the version, GET /driverdb/file the file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace StandIns
{
    internal static class MakerServer
    {
        private static int stored;

        public static int Run(string[] args)
        {
            if (args.Length < 4)
                return 2;
            string folder = args[1];
            Directory.CreateDirectory(folder);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, folder, args[2], args[3]);
                }
                catch (Exception err)
                {
                    Console.Error.WriteLine(err.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Answer(HttpListenerContext context, string folder, string version, string dbFile)
        {
            string path = context.Request.Url.AbsolutePath;
            byte[] body;
            if (context.Request.HttpMethod == "POST" && (path == "/upload" || path == "/report"))
            {
                string form;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    form = reader.ReadToEnd();
                var fields = HttpUtility.ParseQueryString(form);
                string name = path.Substring(1) + "-" + Interlocked.Increment(ref stored) + ".txt";
                // Written aside and moved in, so that a reader never sees half a file.
                File.WriteAllLines(Path.Combine(folder, "." + name), fields.AllKeys.Where(k => k != null).Select(k => k + "=" + fields[k]));
                File.Move(Path.Combine(folder, "." + name), Path.Combine(folder, name));
                body = Encoding.UTF8.GetBytes(path == "/report" ? "SUCCESS" : "OK");
            }
            else if (path == "/driverdb/version")
                body = Encoding.UTF8.GetBytes(version);
            else if (path == "/driverdb/file" && File.Exists(dbFile))
                body = File.ReadAllBytes(dbFile);
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
