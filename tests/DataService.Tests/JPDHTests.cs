/*
 * Runs AutoGetData.getJPDHByJPDH and AutoGetData.getJPDH against the database and a vendor server
 * from Hosts.Vendor, which accepts one user and password and serves the given orders. Each test
 * seeds a company, an account and work orders, then runs the call and stops the server. It then
 * reads the distribution number, order number and collection amount back from SGD_工单信息. Connection
 * counts taken before and after check that the calls leave no extra connections in use.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataService.Tests
{
    public class JPDHTests
    {
        static JObject Order(string rowId, string jpdh)
        {
            // netOrderId is expected in 订单号, and the text 120 in oughtReceiveNum comes back from
            // 代收货款 as the integer 120L.
            return new JObject { ["rowId"] = rowId, ["enterTime"] = "2026-01-01 08:00:00", ["jiPeiOrderNo"] = jpdh, ["netOrderId"] = "NET-" + rowId, ["oughtReceiveNum"] = "120" };
        }

        static void WorkOrder(int corp, string vno, int hoursAgo)
        {
            // 工单号 and 系统单号 both take @p0. 接单时间 is hoursAgo before now, so the getJPDH test can
            // place one order at 7 hours and one at 1 hour on either side of its six-hour limit.
            Hosts.Exec("INSERT INTO SGD_工单信息(工单号,系统单号,产品品牌,工单状态,CorpID,接单时间) VALUES(@p0,@p0,1,1,@p1,@p2)"
                , vno, corp, DateTime.Now.AddHours(-hoursAgo).ToString("yyyy-MM-dd HH:mm:ss"));
        }

        static object[] Numbers(string vno)
        {
            // Rows[0] throws when no work order has that 系统单号.
            return Hosts.Query("SELECT 集配单号,订单号,代收货款 FROM SGD_工单信息 WHERE 系统单号=@p0", vno).Rows[0].ItemArray;
        }

        [Fact]
        public void getJPDHByJPDH_WritesTheNumbersToTheWorkOrdersOfThatDistributionNumber()
        {
            int corp = Hosts.Company();
            string user = Hosts.NewName();
            Hosts.Account(corp, user, "pw");
            var web = Hosts.Vendor(user, "pw", Order(user + "-1", "JP-" + user));
            WorkOrder(corp, user + "-1", 1);
            int inUse = Hosts.ConnectionsInUse();

            Assert.True(AutoGetData.getJPDHByJPDH(corp, "1", "JP-" + user));
            web.Stop();

            Assert.Equal(inUse, Hosts.ConnectionsInUse());

            Assert.Equal(new object[] { "JP-" + user, "NET-" + user + "-1", 120L }, Numbers(user + "-1"));
        }

        [Fact]
        public void getJPDHByJPDH_AnswersFalseAndSwitchesTheAccountOffWhenThePasswordIsWrong()
        {
            int corp = Hosts.Company();
            string user = Hosts.NewName();
            int ai = Hosts.Account(corp, user, "wrong");
            var web = Hosts.Vendor(user, "pw", Order(user + "-1", "JP-" + user));
            WorkOrder(corp, user + "-1", 1);

            // With a wrong password, the result is false and all three numbers stay DBNull.
            Assert.False(AutoGetData.getJPDHByJPDH(corp, null, "JP-" + user));
            web.Stop();

            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, DBNull.Value }, Numbers(user + "-1"));
            Assert.Equal("用户名或密码错误！", Hosts.Scalar("SELECT 错误提示 FROM SBC_厂商系统信息 WHERE AI=@p0 AND 自动采集=0", ai));
        }

        [Fact]
        public void getJPDH_FillsTheNumbersOfInitialWorkOrdersOlderThanSixHours()
        {
            int corp = Hosts.Company();
            string user = Hosts.NewName();
            Hosts.Account(corp, user, "pw");
            var web = Hosts.Vendor(user, "pw", Order(user + "-old", "JP-1"), Order(user + "-new", "JP-2"));
            WorkOrder(corp, user + "-old", 7);
            WorkOrder(corp, user + "-new", 1);
            int inUse = Hosts.ConnectionsInUse();

            AutoGetData.getJPDH(corp);
            web.Stop();

            Assert.Equal(inUse, Hosts.ConnectionsInUse());

            Assert.Equal(new object[] { "JP-1", "NET-" + user + "-old", 120L }, Numbers(user + "-old"));
            Assert.Equal(DBNull.Value, Numbers(user + "-new")[0]);
        }
    }
}
