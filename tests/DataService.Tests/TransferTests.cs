/*
 * Each test seeds one row in SGD_工单自动采集 through Hosts.CollectedRow and reads the customer, user
 * product, work order, log and row state the round leaves behind. The fixed customer name and
 * address come from Hosts.CollectedRow, while the phones and service type come from each test.
 */
using Xunit;

namespace DataService.Tests
{
    /// <summary>TranportData, run by the round for the rows of the account's company.</summary>
    public class TransferTests
    {
        static string Transfer(int corp, string mobile, string home, string serviceType)
        {
            string user = Hosts.NewName();
            Hosts.Account(corp, user, "pw");
            var web = Hosts.Vendor(user, "pw");
            Hosts.CollectedRow(corp, user + "-1", mobile, home, serviceType);
            // Waiting for any non-zero 状态 covers both outcomes: 1 when the row is transferred and
            // 2 when its service type has no match.
            Hosts.Round(() => Hosts.Scalar("SELECT 状态 FROM SGD_工单自动采集 WHERE 系统单号=@p0", user + "-1") is long s && s != 0);
            web.Stop();
            return user + "-1";
        }

        [Fact]
        public void TranportData_MakesTheUserProductWorkOrderAndLogOfACollectedRow()
        {
            int corp = Hosts.Company();
            string vno = Transfer(corp, "13600000001", "", "安装");

            // The number is built from AZ, the company id, 000, today as yyyyMMdd, and 001. For
            // company 12 it is AZ12000, then the date, then 001; 001 is expected as the first work
            // order of the day for a newly made company.
            string number = "AZ" + corp + "000" + DateTime.Now.ToString("yyyyMMdd") + "001";
            var wo = Hosts.Query("SELECT 工单号,工单类别,服务类别,服务方式,信息来源,工单状态 FROM SGD_工单信息 WHERE 系统单号=@p0", vno).Rows[0];
            Assert.Equal(new object[] { number, 1L, 1L, 1L, 1L, 0L }, wo.ItemArray);
            var user = Hosts.Query("SELECT u.姓名,u.电话1,u.区县,u.乡镇,u.村,u.住址,p.产品全称 FROM SGD_工单信息 w JOIN SBI_用户信息 u ON u.ID=w.用户"
                + " JOIN SBI_用户产品信息 p ON p.ID=w.用户产品 WHERE w.系统单号=@p0", vno).Rows[0];
            // 区县, 乡镇 and 村 hold the numbers matched from the collected address, and 住址 keeps only
            // the rest.
            Assert.Equal(new object[] { "王五", "13600000001", 370212L, 37021201L, 370212011L, "海尔路9号", "海尔冰箱" }, user.ItemArray);
            Assert.Equal("自动采集信息接入", Hosts.Scalar("SELECT 操作内容 FROM SGD_工单日志 WHERE 工单号=@p0", number));
            Assert.Equal(1L, Hosts.Scalar("SELECT 状态 FROM SGD_工单自动采集 WHERE 系统单号=@p0", vno));
        }

        [Fact]
        public void TranportData_UnknownServiceTypeIsAddedAndTheRowMarkedForTheAdministrators()
        {
            string type = "清洗" + Hosts.NewName();
            string vno = Transfer(Hosts.Company(), "13600000002", "", type);

            var row = Hosts.Query("SELECT 状态,ErrorType FROM SGD_工单自动采集 WHERE 系统单号=@p0", vno).Rows[0];
            Assert.Equal(new object[] { 2L, 1L }, row.ItemArray);
            Assert.Equal(1L, Hosts.Scalar("SELECT COUNT(*) FROM SBI_厂商服务类别 WHERE 厂商服务类别=@p0 AND 系统服务类别 IS NULL", type));
            Assert.Equal(0L, Hosts.Scalar("SELECT COUNT(*) FROM SGD_工单信息 WHERE 系统单号=@p0", vno));
            Assert.True((long)Hosts.Scalar("SELECT COUNT(*) FROM CO_管理员提醒 WHERE 内容='系统服务类型未匹配'") > 0);
        }

        [Fact]
        public void TranportData_FailedStatementRollsBackTheRowAndLogsTheDatabaseMessage()
        {
            int corp = Hosts.Company();
            string user = Hosts.NewName();
            Hosts.Account(corp, user, "pw");
            var web = Hosts.Vendor(user, "pw");
            Hosts.CollectedRow(corp, user + "-1", "13600000004", "", "安装");
            Hosts.CollectedRow(corp, user + "-2", "13600000014", "", "清洗" + user);
            // Renaming the table makes the write of the user product fail, so the first row's
            // transaction rolls back. The finally block renames it back even when the wait throws,
            // so later tests find the table.
            Hosts.Exec("ALTER TABLE SBI_用户产品信息 RENAME TO SBI_用户产品信息_moved");
            try
            {
                // The wait is on the second row, which has an unmatched service type and still
                // ends at 状态 2, because the rolled-back first row stays at 0.
                Hosts.Round(() => Hosts.Scalar("SELECT 状态 FROM SGD_工单自动采集 WHERE 系统单号=@p0", user + "-2") is long s && s != 0);
            }
            finally
            {
                Hosts.Exec("ALTER TABLE SBI_用户产品信息_moved RENAME TO SBI_用户产品信息");
                web.Stop();
            }

            Assert.Equal(0L, Hosts.Scalar("SELECT COUNT(*) FROM SBI_用户信息 WHERE 电话1='13600000004'"));
            Assert.Equal(0L, Hosts.Scalar("SELECT 状态 FROM SGD_工单自动采集 WHERE 系统单号=@p0", user + "-1"));
            // The Detail of the LogType 5 entry carries the database message, which names the
            // missing table.
            Assert.Equal(1L, Hosts.Scalar("SELECT COUNT(*) FROM SGD_工单采集日志 WHERE LogType=5 AND Detail LIKE '%SBI_用户产品信息%'"));
        }

        [Fact]
        public void TranportData_NewVendorServiceTypeNamedLikeASystemTypeIsMatchedAtOnce()
        {
            string vno = Transfer(Hosts.Company(), "13600000006", "", "移机");

            // 移机 is new as a vendor type but is named like a system type, so the work order gets
            // 服务类别 2 at once instead of the row going to 状态 2.
            Assert.Equal(2L, Hosts.Scalar("SELECT 服务类别 FROM SGD_工单信息 WHERE 系统单号=@p0", vno));
        }

        [Fact]
        public void TranportData_CompanyWithoutServiceDistrictsStillGetsItsWorkOrder()
        {
            int corp = Hosts.Company();
            Hosts.Exec("DELETE FROM CO_Config WHERE CorpID=@p0", corp);
            string vno = Transfer(corp, "13600000005", "", "安装");

            // Without CO_Config rows, the town and village text is not split off, so 住址 keeps the
            // whole street part.
            Assert.Equal("中韩街道张村社区海尔路9号", Hosts.Scalar("SELECT u.住址 FROM SGD_工单信息 w JOIN SBI_用户信息 u ON u.ID=w.用户 WHERE w.系统单号=@p0", vno));
        }

        [Fact]
        public void TranportData_CustomerFoundByPhoneIsReusedAndPhonesMerged()
        {
            int corp = Hosts.Company();
            // For company 12 the phone is 13900000012, and the existing customer's id is 900000
            // plus the company id.
            string phone = "139" + corp.ToString("00000000");
            Hosts.Exec("INSERT INTO SBI_用户信息(ID,姓名,电话1,CorpID) VALUES(@p0,'王五',@p1,@p2)", 900000 + corp, phone, corp);
            string vno = Transfer(corp, phone, "66660009", "安装");

            var user = Hosts.Query("SELECT u.电话1,u.电话2,u.电话3 FROM SGD_工单信息 w JOIN SBI_用户信息 u ON u.ID=w.用户 WHERE w.系统单号=@p0", vno).Rows[0];
            // The home phone fills the empty 电话2 and 电话3 stays DBNull. The work order points at
            // the existing customer, and no second customer with that phone is made.
            Assert.Equal(new object[] { phone, "66660009", DBNull.Value }, user.ItemArray);
            Assert.Equal(900000L + corp, Hosts.Scalar("SELECT 用户 FROM SGD_工单信息 WHERE 系统单号=@p0", vno));
            Assert.Equal(1L, Hosts.Scalar("SELECT COUNT(*) FROM SBI_用户信息 WHERE 电话1=@p0", phone));
        }
    }
}
