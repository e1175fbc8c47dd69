// Stand-in for the outside HTTP servers the program calls (loyalty, e-receipt, the back office's
// create-transaction service): one HttpListener on 127.0.0.1:18080 taking JSON POSTs. Its data is in
// servers.json beside it; what it accepts is appended, as JSON lines, to files in the records folder
// given as its first argument.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class Program
    {
        internal static JObject data;
        internal static string recordsFolder;
        static readonly object recordLock = new object();

        static void Main(string[] args)
        {
            recordsFolder = args.Length > 0 ? args[0] : "records";
            Directory.CreateDirectory(recordsFolder);
            data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.json")));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18080/");
            listener.Start();
            Console.WriteLine("Stand-in servers on http://127.0.0.1:18080/, records in " + recordsFolder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        static void Serve(HttpListenerContext context)
        {
            int status = 200;
            string answer;
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                answer = Route(context.Request.Url.AbsolutePath.TrimEnd('/'), body, context.Request.Headers["Authorization"]);
                if (answer == null)
                {
                    status = 404;
                    answer = "{\"error\":\"not found\"}";
                }
            }
            catch (UnauthorizedAccessException e)
            {
                status = 401;
                answer = JsonConvert.SerializeObject(new { error = e.Message });
            }
            catch (Exception e)
            {
                status = 500;
                answer = JsonConvert.SerializeObject(new { error = e.Message });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string Route(string path, string body, string authorization)
        {
            switch (path)
            {
                case "/britetor/token":
                    return Loyalty.Token(JObject.Parse(body));
                case "/britetor/writelog":
                    return Loyalty.WriteLog(Loyalty.Exact(body), authorization, "writelog");
                case "/britetor/point":
                    return Loyalty.WriteLog(Loyalty.Exact(body), authorization, "point");
                case "/britetor/getplx":
                case "/britetor/gettax":
                    return Loyalty.Search(JObject.Parse(body), path.Substring("/britetor/".Length));
                case "/ereceipt":
                    return Loyalty.EReceipt(JObject.Parse(body));
                case "/egas/createtransaction":
                    return Egas.CreateTransaction(JObject.Parse(body));
            }
            return null;
        }

        /// <summary>
        /// Appends what was accepted to records/&lt;name&gt;.jsonl.
        /// </summary>
        internal static void Record(string name, JToken entry)
        {
            lock (recordLock)
                File.AppendAllText(Path.Combine(recordsFolder, name + ".jsonl"), entry.ToString(Formatting.None) + "\n");
        }
    }
}
