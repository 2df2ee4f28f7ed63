/*
 * Builds a TdsServer once per test run from schema.sql and base.sql, and rewrites config.txt so
 * the service under test connects to it. Tests then use the SQL helpers, which go through
 * DBConnStr.DataConnStr, to seed a company, a collection account and collected rows. They start an
 * HcspServer with orders and route WebRequest traffic to it through the default proxy, then run
 * the service with Round until a condition holds. The database, config.txt and the default proxy
 * are shared, so parallel test runs are switched off.
 */
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using StandIn.Hcsp;
using StandIn.SqlServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataService.Tests
{
    /// <summary>
    /// The two hosts for the tests: one SQL Server stand-in for the whole run (config.txt beside the
    /// program points at it), and a vendor stand-in per test with the data that the test writes.
    /// </summary>
    static class Hosts
    {
        static readonly TdsServer sql;
        /// <summary>
        /// Company increments before returning, so the first company gets 101.
        /// </summary>
        static int lastCorp = 100;

        static Hosts()
        {
            string dir = Directory.CreateTempSubdirectory("dataservice-tests").FullName;
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "src", "schema.sql"))) root = Path.GetDirectoryName(root);
            sql = new TdsServer(Path.Combine(dir, "test.db"));
            sql.RunFile(Path.Combine(root, "src", "schema.sql"));
            // The schema runs before base.sql so that base.sql's rows have their tables.
            sql.RunFile(Path.Combine(AppContext.BaseDirectory, "base.sql"));
            sql.Start(0);
            string config = Path.Combine(AppContext.BaseDirectory, "config.txt");
            // Only the text after dbconnstr= up to the line break is replaced, and sql.Port is
            // read after Start; other lines of config.txt stay as they are.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), @"dbconnstr=[^\r\n]*"
                , "dbconnstr=data source=127.0.0.1," + sql.Port + ";initial catalog=shfw_data;uid=sa;pwd=standin;Connect Timeout=30"));
        }

        public static DataTable Query(string text, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(DBConnStr.DataConnStr))
            using (SqlCommand cmd = Command(conn, text, values))
            {
                DataTable dt = new DataTable();
                // Fill opens and closes the connection itself, so Query needs no Open call.
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
        }

        public static object Scalar(string text, params object[] values)
        {
            DataTable dt = Query(text, values);
            // Gives the first column of the first row, or null when there are no rows; a SQL NULL
            // comes back as DBNull.Value, not null.
            return dt.Rows.Count == 0 ? null : dt.Rows[0][0];
        }

        public static void Exec(string text, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(DBConnStr.DataConnStr))
            using (SqlCommand cmd = Command(conn, text, values))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The connections to the SQL Server stand-in that are in use (idle pooled ones are closed first).</summary>
        public static int ConnectionsInUse()
        {
            // Clearing the pools closes idle pooled connections first, so only established TCP
            // connections to the server's port that are still in use are counted.
            SqlConnection.ClearAllPools();
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(c => c.RemoteEndPoint.Port == sql.Port && c.State == TcpState.Established);
        }

        static SqlCommand Command(SqlConnection conn, string text, object[] values)
        {
            SqlCommand cmd = new SqlCommand(text, conn);
            // Values bind by position: Exec("... @p0, @p1", 5, "x") sets @p0=5 and @p1="x", and a
            // null becomes DBNull.Value.
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>A new company served in the districts of base.sql.</summary>
        public static int Company()
        {
            // Interlocked keeps numbers unique even across threads.
            int corp = Interlocked.Increment(ref lastCorp);
            Exec("INSERT INTO CO_Config(CorpID,Name,Value) VALUES(@p0,'SYS_ServiceDistrictID','370212,370213')", corp);
            return corp;
        }

        /// <summary>The one collection account of the round (all others removed); returns its AI.</summary>
        public static int Account(int corp, string user, string password)
        {
            // Every account of every company is removed, so the round sees only this one.
            Exec("DELETE FROM SBC_厂商系统信息");
            Exec("INSERT INTO SBC_厂商系统信息(类型,品牌,登录帐号,登录密码,自动采集,CorpID) VALUES(1,1,@p0,@p1,1,@p2)", user, password, corp);
            // After the delete only the new row exists, so the lookup by login name finds it.
            return Convert.ToInt32(Scalar("SELECT AI FROM SBC_厂商系统信息 WHERE 登录帐号=@p0", user));
        }

        /// <summary>A row put by hand into SGD_工单自动采集, as a collection round stores it.</summary>
        public static void CollectedRow(int corp, string vno, string mobile, string home, string serviceType)
        {
            // The time column holds the current local time as text; the other columns are fixed
            // values.
            Exec("INSERT INTO SGD_工单自动采集(品牌,系统单号,用户姓名,移动电话,家庭电话,区县,具体位置,详细地址,产品大类,服务类别,服务方式,反映情况,紧急工单,接单时间,联系次数,CorpID)"
                + " VALUES(1,@p0,'王五',@p1,@p2,'山东省青岛市崂山区','中韩街道张村社区海尔路9号','山东省青岛市崂山区中韩街道张村社区海尔路9号','冰箱',@p3,'上门','安装','否',@p4,0,@p5)"
                , vno, mobile, home, serviceType, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), corp);
        }

        /// <summary>Starts a vendor stand-in with the account and its orders, and points the proxy at it.</summary>
        public static HcspServer Vendor(string user, string password, params JObject[] orders)
        {
            // Binding to port 0 lets the OS choose a free port, which is released and then reused
            // for the vendor server.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Each order is tagged with the account name, which changes the caller's JObjects in
            // place.
            foreach (JObject order in orders) order["account"] = user;
            HcspServer web = new HcspServer(new JObject
            {
                ["accounts"] = new JArray(new JObject { ["userName"] = user, ["password"] = password }),
                ["orders"] = new JArray(orders),
                ["models"] = JObject.Parse("{'P-BX':[{'code':'BX0001','descc':'BCD-215WDPV'}]}")
            }.ToString());
            web.Start(port);
            // Every WebRequest without its own proxy now goes to this server; the last Vendor call
            // wins.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            return web;
        }

        public static string NewName()
        {
            // Gives "u" plus ten hex digits of a new GUID, eleven characters in all.
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>Starts the service, waits until done holds, then stops it.</summary>
        public static void Round(Func<bool> done)
        {
            AutoGetData.Start();
            try
            {
                // Wait gives up after 300 checks spaced 100 ms apart, which is about 30 seconds
                // plus the time done itself takes.
                Assert.True(Wait(done), "the round did not get there");
            }
            finally
            {
                // Stop runs even when the assertion fails, so the service does not keep running
                // into the next test.
                AutoGetData.Stop();
                Thread.Sleep(300);
            }
        }

        public static bool Wait(Func<bool> done)
        {
            for (int i = 0; i < 300; i++)
            {
                if (done()) return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
