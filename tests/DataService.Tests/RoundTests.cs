/*
 * Runs whole collection rounds against a vendor server from Hosts.Vendor and checks what reaches
 * the database. Hosts.Round is given a database or login condition, and each test makes its
 * assertions once that condition holds. Collected orders go to SGD_工单自动采集 and then on to work
 * orders. A wrong password switches the account off with a message. Stopping or switching an
 * account off logs it out of the vendor server and drops it from VCache.DicCC.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataService.Tests
{
    public class RoundTests
    {
        static JObject Order(string rowId)
        {
            // Chinese keys such as 移动电话, 服务区域 and 路名 sit beside the English ones. The first test
            // reads them back from 移动电话, 区县 and 具体位置, and reads jiPeiOrderNo from 集配单号.
            return new JObject
            {
                ["rowId"] = rowId, ["customerName"] = "张三", ["address"] = "山东省青岛市崂山区中韩街道张村社区海尔路1号",
                ["productName"] = "冰箱", ["cprodVersion"] = "BCD-215WDPV", ["faultDesc"] = "新机安装", ["serviceTypeDesc"] = "安装",
                ["serviceModeDesc"] = "上门", ["urgentLevel"] = "否", ["modificationNum"] = 1, ["sourceOrderNo"] = "NO-" + rowId,
                ["jiPeiOrderNo"] = "JP-" + rowId, ["移动电话"] = "13800000001", ["服务区域"] = "山东省青岛市崂山区",
                ["路名"] = "中韩街道张村社区海尔路1号", ["productTypeDesc"] = "BCD-215WDPV", ["productId"] = "P-BX"
            };
        }

        [Fact]
        public void Start_CollectsTheAccountsNewOrdersAndTurnsThemIntoWorkOrders()
        {
            int corp = Hosts.Company();
            string user = Hosts.NewName();
            Hosts.Account(corp, user, "pw");
            var web = Hosts.Vendor(user, "pw", Order(user + "-1"));

            // Waiting for a row in SGD_工单日志 waits for the transfer step, which writes that log,
            // and not only for collection.
            Hosts.Round(() => Hosts.Scalar("SELECT COUNT(*) FROM SGD_工单日志 WHERE CorpID=@p0", corp) is long n && n > 0);
            web.Stop();

            var row = Hosts.Query("SELECT 移动电话,区县,具体位置,集配单号,状态 FROM SGD_工单自动采集 WHERE 系统单号=@p0", user + "-1").Rows[0];
            Assert.Equal(new object[] { "13800000001", "山东省青岛市崂山区", "中韩街道张村社区海尔路1号", "JP-" + user + "-1", 1L }, row.ItemArray);
            var wo = Hosts.Query("SELECT u.姓名,p.产品全称,m.型号编码,w.订单号 FROM SGD_工单信息 w JOIN SBI_用户信息 u ON u.ID=w.用户"
                + " JOIN SBI_用户产品信息 p ON p.ID=w.用户产品 JOIN SBI_产品型号 m ON m.ID=p.产品型号 WHERE w.系统单号=@p0", user + "-1").Rows[0];
            // 产品全称 is a brand prefix followed by cprodVersion, and the work order's 订单号 takes
            // sourceOrderNo.
            Assert.Equal(new object[] { "张三", "海尔冰箱BCD-215WDPV", "BX0001", "NO-" + user + "-1" }, wo.ItemArray);
            Assert.Equal(1L, Hosts.Scalar("SELECT COUNT(*) FROM SGD_工单采集日志 WHERE CorpID=@p0 AND LogType=2", corp));
        }

        [Fact]
        public void Stop_LogsTheAccountOutOfTheVendorSystem()
        {
            int corp = Hosts.Company();
            string user = Hosts.NewName();
            Hosts.Account(corp, user, "pw");
            var web = Hosts.Vendor(user, "pw");

            AutoGetData.Start();
            Assert.True(Hosts.Wait(() => VCache.DicCC.ContainsKey(user)));
            Assert.Contains(user, web.LoggedIn);
            AutoGetData.Stop();
            // The pause gives Stop time to log the account out before the vendor server is stopped
            // and LoggedIn is read.
            Thread.Sleep(300);
            web.Stop();

            Assert.DoesNotContain(user, web.LoggedIn);
            Assert.False(VCache.DicCC.ContainsKey(user));
        }

        [Fact]
        public void Start_WrongPasswordSwitchesTheAccountOff()
        {
            int corp = Hosts.Company();
            string user = Hosts.NewName();
            int ai = Hosts.Account(corp, user, "wrong");
            var web = Hosts.Vendor(user, "pw");

            // The round ends once 自动采集 reads 0. One LogType 1 entry and an empty LoggedIn then
            // show that the failed login was logged once and left no session.
            Hosts.Round(() => Hosts.Scalar("SELECT 自动采集 FROM SBC_厂商系统信息 WHERE AI=@p0", ai) is long n && n == 0);
            web.Stop();

            Assert.Equal("用户名或密码错误！", Hosts.Scalar("SELECT 错误提示 FROM SBC_厂商系统信息 WHERE AI=@p0", ai));
            Assert.Equal(1L, Hosts.Scalar("SELECT COUNT(*) FROM SGD_工单采集日志 WHERE CorpID=@p0 AND LogType=1", corp));
            Assert.Empty(web.LoggedIn);
        }

        [Fact]
        public void Start_AccountSwitchedOffIsLoggedOutAndSkipped()
        {
            int corp = Hosts.Company();
            string user = Hosts.NewName();
            int ai = Hosts.Account(corp, user, "pw");
            var web = Hosts.Vendor(user, "pw");
            Hosts.CollectedRow(corp, user + "-1", "13700000001", "", "安装");
            Hosts.Round(() => Hosts.Scalar("SELECT 状态 FROM SGD_工单自动采集 WHERE 系统单号=@p0", user + "-1") is long s && s == 1);

            // A distribution number that matches nothing still returns true, and the call leaves
            // the account logged in on the vendor server.
            Assert.True(AutoGetData.getJPDHByJPDH(corp, "1", "none"));
            Assert.Contains(user, web.LoggedIn);
            Hosts.Exec("UPDATE SBC_厂商系统信息 SET 自动采集=0 WHERE AI=@p0", ai);
            Hosts.CollectedRow(corp, user + "-2", "13700000002", "", "安装");
            // The second row gives the round something to do. Waiting for the logout shows the
            // switched-off account was handled, and its row's 状态 staying 0 shows that the
            // company's rows were skipped.
            Hosts.Round(() => !web.LoggedIn.Contains(user));
            web.Stop();

            Assert.False(VCache.DicCC.ContainsKey(user));
            Assert.Equal(0L, Hosts.Scalar("SELECT 状态 FROM SGD_工单自动采集 WHERE 系统单号=@p0", user + "-2"));
        }

        [Fact]
        public void Start_AnOrderAlreadyCollectedIsNotStoredTwice()
        {
            int corp = Hosts.Company();
            string user = Hosts.NewName();
            Hosts.Account(corp, user, "pw");
            var web = Hosts.Vendor(user, "pw", Order(user + "-1"));
            Hosts.Round(() => Hosts.Scalar("SELECT COUNT(*) FROM SGD_工单信息 WHERE 系统单号=@p0", user + "-1") is long n && n == 1);

            // A second collected row forces another round while the vendor server still serves the
            // same order. The counts then show that neither the collected row nor the work order
            // is doubled.
            Hosts.CollectedRow(corp, user + "-2", "13700000003", "", "安装");
            Hosts.Round(() => Hosts.Scalar("SELECT 状态 FROM SGD_工单自动采集 WHERE 系统单号=@p0", user + "-2") is long s && s == 1);
            web.Stop();

            Assert.Equal(1L, Hosts.Scalar("SELECT COUNT(*) FROM SGD_工单自动采集 WHERE 系统单号=@p0", user + "-1"));
            Assert.Equal(1L, Hosts.Scalar("SELECT COUNT(*) FROM SGD_工单信息 WHERE 系统单号=@p0", user + "-1"));
        }
    }
}
