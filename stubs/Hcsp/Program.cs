// Stand-in for the vendor's web service system: not the vendor's system, but a small HTTP server
// that DataService reaches through the proxy setting (http_proxy=http://127.0.0.1:PORT). It
// serves the paths that DataService calls, each answer computed from the request and a JSON data
// file (accounts, orders, models), with a session cookie per login.
// Usage: dotnet run --project stubs/Hcsp -- PORT DATAFILE.json
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn.Hcsp
{
    public class HcspServer
    {
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        readonly JObject data;
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>(); // cookie -> account
        readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The data file: accounts (userName, password), orders (the rows' fields, their account, and
        /// the customer's and product's page fields) and models by product code. An order without
        /// enterTime is placed minutesAgo (default 1) before the stand-in's start.
        /// </summary>
        public HcspServer(string json)
        {
            data = JObject.Parse(json);
            foreach (JObject order in Orders())
            {
                if (order["enterTime"] == null)
                    order["enterTime"] = DateTime.Now.AddMinutes(-(double?)order["minutesAgo"] ?? -1).ToString(TimeFormat);
            }
        }

        static void Main(string[] args)
        {
            HcspServer server = new HcspServer(File.ReadAllText(args[1]));
            server.Start(int.Parse(args[0]));
            Console.WriteLine("Vendor web system stand-in listening on port {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>The accounts that hold a live session.</summary>
        public ICollection<string> LoggedIn
        {
            get { lock (sessions) return sessions.Values.ToList(); }
        }

        public void Start(int port)
        {
            listener.Prefixes.Add(string.Format("http://*:{0}/", port));
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { break; }
                    catch (ObjectDisposedException) { break; }
                    try { Serve(context); }
                    catch (Exception ex) { Reply(context, 500, "text/plain", ex.Message); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        IEnumerable<JObject> Orders()
        {
            return (data["orders"] ?? new JArray()).Cast<JObject>();
        }

        public static string Encrypt(string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")));
        }

        void Serve(HttpListenerContext context)
        {
            HttpListenerRequest req = context.Request;
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            var form = HttpUtility.ParseQueryString(body, Encoding.UTF8);
            var query = HttpUtility.ParseQueryString(req.Url.Query, Encoding.UTF8);
            string path = req.Url.AbsolutePath;
            Cookie cookie = req.Cookies["JSESSIONID"];
            string account = null;
            lock (sessions) { if (cookie != null) sessions.TryGetValue(cookie.Value, out account); }

            if (path == "/login/encrypt")
            {
                Reply(context, 200, "application/json", new JObject { ["result"] = Encrypt(form["source"]) }.ToString(Formatting.None));
                return;
            }
            if (path == "/login/login")
            {
                string userName = form["userName"];
                JObject user = (data["accounts"] ?? new JArray()).Cast<JObject>().FirstOrDefault(a => (string)a["userName"] == userName);
                string fault = null;
                lock (sessions)
                {
                    if (user == null) fault = "用户" + userName + "不存在";
                    else if (Encrypt((string)user["password"]) != form["password"]) fault = "密码错误";
                    else if (sessions.ContainsValue(userName))
                    {
                        if (form["kick"] != "true") fault = "用户已经登录";
                        else foreach (string key in sessions.Where(s => s.Value == userName).Select(s => s.Key).ToList()) sessions.Remove(key);
                    }
                    if (fault == null)
                    {
                        string id = Guid.NewGuid().ToString("N");
                        sessions[id] = userName;
                        context.Response.AppendHeader("Set-Cookie", "JSESSIONID=" + id + "; Path=/");
                    }
                }
                Reply(context, 200, "application/json", JsonConvert.SerializeObject(fault ?? ""));
                return;
            }
            if (path == "/index/logout")
            {
                lock (sessions) { if (account != null) sessions.Remove(cookie.Value); }
                Reply(context, 200, "text/html", "<html><body>已退出</body></html>");
                return;
            }
            if (account == null)
            {
                Reply(context, 200, "text/html", "<html><body><form action=\"/login/login\">请登录</form></body></html>");
                return;
            }

            List<JObject> mine = Orders().Where(o => (string)o["account"] == account).ToList();
            if (path == "/order/feedbackService/api")
            {
                IEnumerable<JObject> rows;
                if (!string.IsNullOrEmpty(form["woId"])) rows = mine.Where(o => (string)o["rowId"] == form["woId"]);
                else if (!string.IsNullOrEmpty(form["jiPeiOrderNo"])) rows = mine.Where(o => (string)o["jiPeiOrderNo"] == form["jiPeiOrderNo"]);
                else
                {
                    string begin = form["enterTimeBegin"] ?? "", end = form["enterTimeEnd"] ?? "";
                    rows = mine.Where(o => string.CompareOrdinal((string)o["enterTime"], begin) >= 0 && string.CompareOrdinal((string)o["enterTime"], end) <= 0);
                }
                Reply(context, 200, "application/json", Page(rows, form).ToString(Formatting.None));
                return;
            }
            if (path == "/order/feedbackService/fdDealService/api/getProdType")
            {
                string descc = form["descc"] ?? "";
                var models = (data["models"]?[query["productCode"] ?? ""] ?? new JArray()).Cast<JObject>().Where(m => ((string)m["descc"]).Contains(descc));
                Reply(context, 200, "application/json", Page(models, form).ToString(Formatting.None));
                return;
            }
            JObject order = mine.FirstOrDefault(o => (string)o["rowId"] == query["woId"]);
            if (order != null && path == "/order/feedbackService/common/userBaseInfo")
            {
                StringBuilder html = new StringBuilder("<html><body><table>\n");
                foreach (var field in new[] { "移动电话", "家庭电话", "办公电话", "服务区域", "路名", "具体位置" })
                {
                    html.AppendFormat("<tr><td>{0}</td>\n    <td><input class=\"easyui-textbox\" data-options=\"readonly:true\" value=\"{1}\"></td></tr>\n"
                        , field, WebUtility.HtmlEncode((string)order[field] ?? ""));
                }
                Reply(context, 200, "text/html", html.Append("</table></body></html>").ToString());
                return;
            }
            if (order != null && path == "/order/feedbackService/common/productInfo")
            {
                Reply(context, 200, "text/html", string.Format("<html><body><input name=\"productTypeDesc\" value=\"{0}\">\n"
                    + "<input id=\"productName\" class=\"easyui-textbox\" data-options=\"readonly:true\" value=\"{1}\">\n"
                    + "<input id=\"productId\" type=\"hidden\" value=\"{2}\"></body></html>"
                    , WebUtility.HtmlEncode((string)order["productTypeDesc"] ?? ""), WebUtility.HtmlEncode((string)order["productName"] ?? "")
                    , WebUtility.HtmlEncode((string)order["productId"] ?? "")));
                return;
            }
            Reply(context, 404, "text/html", "<html><body>404</body></html>");
        }

        static JObject Page(IEnumerable<JObject> rows, System.Collections.Specialized.NameValueCollection form)
        {
            int page = Math.Max(1, int.TryParse(form["page"], out int p) ? p : 1);
            int size = Math.Max(1, int.TryParse(form["rows"], out int n) ? n : 10);
            List<JObject> all = rows.ToList();
            return new JObject
            {
                ["success"] = true,
                ["result"] = new JObject { ["total"] = all.Count, ["rows"] = new JArray(all.Skip((page - 1) * size).Take(size)) }
            };
        }

        static void Reply(HttpListenerContext context, int status, string type, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=UTF-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
