// Stand-in for the loyalty server and the e-receipt server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class Loyalty
    {
        static readonly HashSet<string> tokens = new HashSet<string>();
        static readonly object writeLock = new object();
        // The field a search type looks in: 1 tax number, 2 phone, 3 plate, 4 card.
        static readonly string[] searchFields = { null, "taxnumber", "phone", "licenseid", "cardnumber" };

        /// <summary>
        /// The body as sent, numbers kept as written (the checksum is made over that text).
        /// </summary>
        internal static JObject Exact(string body)
        {
            return JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None });
        }

        internal static string Token(JObject account)
        {
            JToken known = Program.data["account"];
            if ((string)account["username"] != (string)known["username"] || (string)account["password"] != (string)known["password"])
                throw new UnauthorizedAccessException("Sai tài khoản");
            string token = Guid.NewGuid().ToString("N");
            lock (tokens)
                tokens.Add(token);
            return JsonConvert.SerializeObject(new { data = new { accessToken = token } });
        }

        /// <summary>
        /// Write-log (entries in "data") and point (entries in "datas"): a token and the checksum are
        /// required; each entry is recorded unless its customer is unknown or its txnid already recorded.
        /// </summary>
        internal static string WriteLog(JObject request, string authorization, string kind)
        {
            bool known;
            lock (tokens)
                known = authorization != null && authorization.StartsWith("Bearer ") && tokens.Contains(authorization.Substring(7));
            if (!known)
                throw new UnauthorizedAccessException("Token không hợp lệ");
            string checksum = (string)request["checksum"];
            request.Remove("checksum");
            string clearText = string.Join("|", request.Properties().Select(p => p.Value is JValue ? p.Value.ToString() : p.Value.ToString(Formatting.None))) + "|" + (string)Program.data["checksumKey"];
            string expected;
            using (SHA256 sha = SHA256.Create())
                expected = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(clearText))).Replace("-", "").ToLower();
            if (checksum != expected)
                throw new ArgumentException("Checksum không hợp lệ");

            JArray answers = new JArray();
            lock (writeLock)
            {
                string file = Path.Combine(Program.recordsFolder, kind + ".jsonl");
                HashSet<string> recorded = new HashSet<string>(File.Exists(file)
                    ? File.ReadAllLines(file).Where(l => l != "").Select(l => (string)JObject.Parse(l)["txnid"]) : new string[0]);
                foreach (JObject entry in request[kind == "point" ? "datas" : "data"])
                {
                    string txnId = (string)entry["txnid"], status = "1", reason = "Ghi nhận thành công";
                    if (!Program.data["customers"].Any(c => (string)c["plxid"] == (string)entry["plxid"]))
                    {
                        status = "-2";
                        reason = "Không tìm thấy khách hàng " + entry["plxid"];
                    }
                    else if (!recorded.Add(txnId))
                    {
                        status = "-4";
                        reason = "Giao dịch " + txnId + " đã được ghi nhận";
                    }
                    else
                        Program.Record(kind, entry);
                    answers.Add(new JObject { ["txnId"] = txnId, ["status"] = status, ["reason"] = reason });
                }
            }
            return new JObject { ["data"] = answers }.ToString(Formatting.None);
        }

        /// <summary>
        /// getplx and gettax: the customer whose field for the search type holds the value, as the
        /// BRITETORIdResponse fields with statuscode "00", else statuscode "01".
        /// </summary>
        internal static string Search(JObject request, string api)
        {
            int type;
            string field = int.TryParse((string)request["type"], out type) && type > 0 && type < searchFields.Length ? searchFields[type] : null;
            JObject customer = field == null ? null
                : (JObject)Program.data["customers"].FirstOrDefault(c => (string)c[field] == (string)request["value"]);
            JObject answer = customer == null
                ? new JObject { ["statuscode"] = "01", ["note"] = string.Format("Không tìm thấy khách hàng (type {0}, value {1})", request["type"], request["value"]) }
                : (JObject)customer.DeepClone();
            if (customer != null)
                answer["statuscode"] = "00";
            answer["apiname"] = request["apiname"];
            answer["requestid"] = request["requestid"];
            answer["responsedate"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            return answer.ToString(Formatting.None);
        }

        internal static string EReceipt(JObject receipt)
        {
            Program.Record("ereceipt", receipt);
            return JsonConvert.SerializeObject(new { status = "1", txnId = (string)receipt["txnId"] });
        }
    }
}
