/*
 * Collects work orders from a vendor web portal and turns them into local customer, product and
 * work-order records. Start opens the shared DbOperator and queues DoWork, which loops with
 * three-minute pauses. Each pass logs every enabled collection account in (caching its
 * CookieContainer in VCache.DicCC), fetches orders for a time window, scrapes phones and addresses
 * from per-order HTML and stages rows in SGD_工单自动采集. TranportData then turns each unprocessed
 * staged row into user, product, work-order and log rows inside its own transaction. All state is
 * static and shared without locking; getJPDHByJPDH and getJPDH reuse the cookie cache but open
 * their own DbOperator.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net;

using lorralor.Database;
using lorralor.Tools;
using DataService.Entity;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using InformTool;

namespace DataService
{
    /// <summary>
    /// Every member except the two Dispose methods is static, so one set of caches, counters and
    /// one shared operator serve the whole process.
    /// </summary>
    public class AutoGetData
    {
        /// <summary>
        /// Last account table read by DoWork; Logout walks it to end cached portal sessions, and
        /// while it is still null Logout only sets stopped.
        /// </summary>
        private static DataTable dtSysInfo = null;

        /// <summary>
        /// Shared operator reached through the objDB property: init creates it, objDB replaces it
        /// when DBActive reports false, createNewDB replaces it after an exception in DoWork, and
        /// it is disposed when the worker stops.
        /// </summary>
        private static DbOperator objDB_Data = null;
        /// <summary>
        /// Starts true and is set false when DoWork begins; Stop and Logout set it true, and the
        /// loops only poll it between steps, so the current account, order row or three-minute
        /// sleep finishes before the worker exits.
        /// </summary>
        private static bool stopped = true;
        /// <summary>
        /// Counts consecutive DoWork restarts caused by exceptions; a completed pass resets it, and
        /// once it exceeds 10 the catch block waits 30 minutes before restarting.
        /// </summary>
        private static int errTimes = 0;

        /// <summary>
        /// Used when 读取时长 is NULL or 0, giving such an account a full window of 24 × 60 = 1440
        /// minutes.
        /// </summary>
        private static readonly int readHoursBefore_def = 24; //默认读取最近24小时的
        /// <summary>
        /// Also widens each incremental window: three times this value, 9 minutes, is added to the
        /// gap since the previous fetch.
        /// </summary>
        private static readonly int sleepMinutes = 3; //间隔3分钟重新采集
        /// <summary>
        /// logIndex counts passes up to this value: pass 1 of each cycle may write the timing log,
        /// pass 20 requests the full 读取时长 window for every account, and then logIndex returns to 0.
        /// </summary>
        private static readonly int writeLogTimes = 20; //操作20*3分钟的时候记录采集日志

        /// <summary>
        /// Reset at the start of every pass and incremented by TranportData for each staged row
        /// that becomes a committed work order; the timing log reports it.
        /// </summary>
        private static int totalGetNum = 0;//当前批次采集的数量

        /// <summary>
        /// Order rowIds already staged, with the time they were added; DoWork skips rows found
        /// here. Entries are dropped once older than twice the read span of whichever account is
        /// being processed, and keys are rowIds alone, not paired with brand or account.
        /// </summary>
        private static Dictionary<string, DateTime> dicVNO = new Dictionary<string, DateTime>();
        /// <summary>
        /// Read span in hours per account AI; it also sets the retention of staged rows and dicVNO
        /// entries at span × 2 hours.
        /// </summary>
        private static Dictionary<int, int> dicReadSpan = new Dictionary<int, int>();
        /// <summary>
        /// Start of the last incremental window per account; each pass it takes the previous end
        /// time, so end minus start is the real gap between two fetches.
        /// </summary>
        private static Dictionary<int, DateTime> dicSysStartTime = new Dictionary<int, DateTime>();
        /// <summary>
        /// End of the last window per account, set to the time of the latest fetch.
        /// </summary>
        private static Dictionary<int, DateTime> dicSysEndTime = new Dictionary<int, DateTime>();
        /// <summary>
        /// True when the next fetch for an account must cover its whole read span: set on first
        /// sight, when collection is switched back on and when the span changes; cleared after the
        /// account has been processed.
        /// </summary>
        private static Dictionary<int, bool> dicFirst = new Dictionary<int, bool>();
        /// <summary>
        /// Keeps the last seen 自动采集 value so DoWork can detect a switch and either log the account
        /// out or restart its window.
        /// </summary>
        private static Dictionary<int, int> dicGetState = new Dictionary<int, int>();//当前采集状态 1开启（采集中）0关闭（未采集）<默认开启>
        /// <summary>
        /// Counts login failures whose message contains 用户已经登录; the eleventh one disables
        /// collection for the account and resets the count to 0.
        /// </summary>
        private static Dictionary<int, int> dicExistTimes = new Dictionary<int, int>();

        /// <summary>
        /// Area lists per CorpID, filled once by bindAreaInfo and read by getAreaID to turn names
        /// into IDs.
        /// </summary>
        private static Dictionary<int, List<EnDistrict>> dicCorpDistrict = new Dictionary<int, List<EnDistrict>>();
        private static Dictionary<int, List<EnTown>> dicCorpTown = new Dictionary<int, List<EnTown>>();
        private static Dictionary<int, List<EnVillage>> dicCorpVillage = new Dictionary<int, List<EnVillage>>();
        /// <summary>
        /// The one area list that grows while running: getAreaID appends each position it inserts
        /// into COD_Position.
        /// </summary>
        private static Dictionary<int, List<EnPosition>> dicCorpPosition = new Dictionary<int, List<EnPosition>>();

        /// <summary>
        /// Vendor service-type mappings per brand; bindServiceInfo loads them when absent and
        /// bindServiceTypeInfo replaces the list when a cached entry still lacks a 系统服务类别.
        /// </summary>
        private static Dictionary<int, List<EnCSServiceType>> dicCSServiceType = new Dictionary<int, List<EnCSServiceType>>();
        /// <summary>
        /// Vendor service-way mappings per brand, loaded and refreshed the same way as
        /// dicCSServiceType.
        /// </summary>
        private static Dictionary<int, List<EnCSServiceWay>> dicCSServiceWay = new Dictionary<int, List<EnCSServiceWay>>();

        /// <summary>
        /// Gates the position lookup in getAreaID; nothing here changes it, so position matching
        /// and creation run on every call.
        /// </summary>
        private static bool isGetPositionInfo = true;
        /// <summary>
        /// A position name containing any of these substrings is never inserted as a new
        /// COD_Position row by getAreaID.
        /// </summary>
        private static List<string> listPosNameEx = new List<string> { "【", "】", "-", "附近", "社区", "单元", "号楼"};

        /// <summary>
        /// Disposes the shared static operator, so it affects every static member, not just this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases anything; called with false it does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (objDB_Data != null) objDB_Data.Dispose();
            }
        }

        /// <summary>
        /// 初始化配置信息
        /// </summary>
        private static void init()
        {
            // Must run before DoWork, because the objDB property calls DBActive on this field and
            // needs it to be non-null.
            objDB_Data = DbBridge.GetDbOperator(DBConnStr.DataConnStr);
        }

        /// <summary>
        /// 开始
        /// </summary>
        public static void Start()
        {
            // Clearing the counter keeps a restart from going straight into the 30-minute pause;
            // each call queues another DoWork, and all queued workers share the static fields.
            errTimes = 0;
            init();

            // DoWork runs on a thread-pool thread, so Start returns at once.
            ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                DoWork();
            });
        }

        /// <summary>
        /// 停止
        /// </summary>
        public static void Stop()
        {
            // Only raises the flag; the worker reacts at its next check, while Logout here ends
            // the cached portal sessions of the accounts read in the last pass.
            stopped = true;
            Logout();
        }

        public static DbOperator objDB
        {
            get
            {
                // Rebuilds the operator from DBConnStr.DataConnStr when DBActive reports false,
                // disposing the old one first; every use of objDB goes through this check.
                if (!objDB_Data.DBActive())
                {
                    objDB_Data.Dispose();
                    objDB_Data = DbBridge.GetDbOperator(DBConnStr.DataConnStr);
                }
                return objDB_Data;
            }
        }

        public static void createNewDB()
        {
            // Replaces the operator unconditionally, unlike the objDB property; DoWork's catch
            // block calls it so the error log is written on a fresh connection.
            objDB_Data.Dispose();
            objDB_Data = null;
            objDB_Data = DbBridge.GetDbOperator(DBConnStr.DataConnStr);
        }

        /// <summary>
        /// Ends the cached portal session of every account of the portal brand in dtSysInfo,
        /// removes its cookies from VCache.DicCC and finally sets stopped.
        /// </summary>
        private static void Logout()
        {
            if (dtSysInfo != null)
            {
                foreach (DataRow dr in dtSysInfo.Rows)
                {
                    if (dr["品牌"].ToString() == ((int)EnBrand.Haier).ToString())
                    {
                        if (VCache.DicCC.ContainsKey(dr["登录帐号"].ToString()))
                        {
                            // The logout request is sent twice, 100 ms apart, with the same
                            // cookies; the log shows the first response unless it is null, in
                            // which case it shows the second.
                            string str = HttpHelper_AnalogLogin.GetHTML("http://hcsp.haier.net:10001/index/logout", VCache.DicCC[dr["登录帐号"].ToString()]);
                            System.Threading.Thread.Sleep(100);
                            string str2 = HttpHelper_AnalogLogin.GetHTML("http://hcsp.haier.net:10001/index/logout", VCache.DicCC[dr["登录帐号"].ToString()]);
                            VCache.DicCC.Remove(dr["登录帐号"].ToString());
                            DataOperator.WriteLog(string.Format("账号：{0} 已登出。登出返回信息：{1}", dr["登录帐号"].ToString(), str ?? str2));
                        }
                    }
                }
            }

            stopped = true;
        }

        /// <summary>
        /// Worker loop: each pass reads the collection accounts and, for each enabled one, updates
        /// its window state, logs in if needed, fetches and stages new orders, calls tranportData
        /// and prunes old staged data, then sleeps three minutes. An exception ends the pass; the
        /// catch block logs it and queues a fresh DoWork, which starts with new local counters but
        /// the same static caches and account state.
        /// </summary>
        private static void DoWork()
        {
            try
            {
                stopped = false;

                List<string> listSql = new List<string>();
                string loginInfo = "";
                string url;
                string userName = "";
                string str2 = "";
                string userInfoHtml;
                JObject jo = null;
                Match m = null;
                CookieContainer cc;

                string jsonRoot;
                string mC = "";//移动电话
                string hC = "";//家庭电话
                string oC = "";//办公电话
                string address = "";
                string positionName = "";
                string productModel = "";
                string productSN = "";
                string buyDate = "";

                DateTime dtBeginDebugTime;
                DateTime dtEndDebugTime;
                int logIndex = 0;
                int recNum = 0;

                // Holds the rowIds of the current batch; they move into dicVNO only after the
                // batch insert succeeds, so rows of a failed batch are staged again on the next
                // pass.
                Dictionary<string, DateTime> dicTempVNO = new Dictionary<string, DateTime>();//rowid 加入缓存 防止多次插入
                TimeSpan ts = new TimeSpan();

                // True only until the first sleep, so the first timing log of a DoWork run is
                // written even when no order was converted; later timing logs need totalGetNum >
                // 0.
                bool allRunComplete = true;
                while (true)
                {
                    if (stopped) break;
                    logIndex++;
                    totalGetNum = 0;

                    dtBeginDebugTime = DateTime.Now;
                    // Re-read every pass, so edits to 自动采集 or 读取时长 take effect on the next pass;
                    // accounts lacking brand, login or password are never returned.
                    dtSysInfo = objDB.ExecSqlForTable(string.Format("SELECT AI,品牌,登录帐号,登录密码,采集密码,自动采集,结算公司,CorpID,读取时长 FROM SBC_厂商系统信息 WHERE 类型={0} AND 品牌 IS NOT NULL AND 登录帐号 IS NOT NULL AND 登录密码 IS NOT NULL"
                        , (int)EnMerchantSystemType.工单采集));

                    foreach (DataRow dr in dtSysInfo.Rows)
                    {
                        if (stopped) break;

                        // AI identifies the account in every per-account dictionary.
                        int id = Convert.ToInt32(dr["AI"]);

                        #region 第一次读取、变更自动采集存储结构、变更时间设置
                        // State machine on 自动采集 and dicGetState: on first sight the value is
                        // stored and 0 skips the account; a switch from 1 to 0 logs the account
                        // out, stores 0 and skips it; a switch from 0 to 1 stores 1 and forces a
                        // full window; an unchanged 0 skips it.
                        if (!dicGetState.ContainsKey(id))//第一次读取
                        {
                            dicGetState.Add(id, Convert.ToInt32(dr["自动采集"]));
                            if (dicGetState[id] == 0)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (dicGetState[id] != Convert.ToInt32(dr["自动采集"]))
                            {
                                if (dicGetState[id] == 1)
                                {
                                    if (VCache.DicCC.ContainsKey(dr["登录帐号"].ToString()))
                                    {
                                        HttpHelper_AnalogLogin.GetHTML("http://hcsp.haier.net:10001/index/logout", VCache.DicCC[dr["登录帐号"].ToString()]);
                                        VCache.DicCC.Remove(dr["登录帐号"].ToString());
                                        DataOperator.WriteLog(string.Format("账号：{0} 已登出", dr["登录帐号"].ToString()));
                                    }

                                    dicGetState[id] = 0;//当前账户关闭采集
                                    continue;
                                }
                                else
                                {
                                    // Only an account seen before has a dicFirst entry; an account
                                    // without one gets it below when its read span is first
                                    // recorded.
                                    if (dicFirst.ContainsKey(id)) dicFirst[id] = true;
                                    dicGetState[id] = 1;//当前账户开启采集
                                }
                            }
                            else if (dicGetState[id] == 0) continue;
                        }

                        // Example: 读取时长 48 gives 48 hours; NULL or 0 gives the 24-hour default.
                        int hour_set = dr["读取时长"] == DBNull.Value ? 0 : Convert.ToInt32(dr["读取时长"]);
                        if (hour_set == 0) hour_set = readHoursBefore_def;

                        // First time the account is enabled: its window starts and ends now, and
                        // the first fetch covers the full span.
                        if (!dicReadSpan.ContainsKey(id))
                        {
                            dicFirst[id] = true;
                            dicReadSpan.Add(id, hour_set);
                            dicSysStartTime.Add(id, DateTime.Now);
                            dicSysEndTime.Add(id, DateTime.Now);
                        }

                        // A changed span is adopted only when the new value differs from the
                        // 24-hour default. Example: changing 读取时长 from 48 to 0 gives hour_set 24,
                        // so dicReadSpan keeps 48 for retention while full-window fetches use 24.
                        if (dicReadSpan[id] != hour_set)
                        {
                            if (hour_set != readHoursBefore_def)
                            {
                                dicFirst[id] = true;
                                dicReadSpan[id] = hour_set;
                                dicSysStartTime[id] = DateTime.Now;
                                dicSysEndTime[id] = DateTime.Now;
                            }
                        }
                        #endregion

                        // Only accounts of this brand are logged in and fetched; accounts of other
                        // brands go straight to tranportData and cleanup.
                        if (dr["品牌"].ToString() == ((int)EnBrand.Haier).ToString())
                        {
                            userName = dr["登录帐号"].ToString();
                            // Login happens only when no cookie is cached; the cookie is removed
                            // on logout, on a non-JSON fetch reply, or when collection is switched
                            // off.
                            if (!VCache.DicCC.ContainsKey(userName))//处理登录
                            {
                                url = "http://hcsp.haier.net:10001/login/login";
                                str2 = dr["登录密码"].ToString();
                                // The portal encrypts the stored password itself; a reply not
                                // starting with '{' skips the account for this pass without any
                                // log entry.
                                jsonRoot = HttpHelper_AnalogLogin.GetHTMLByPost("http://hcsp.haier.net:10001/login/encrypt", string.Format("source={0}", str2));
                                if (!jsonRoot.StartsWith("{"))
                                {
                                    continue;
                                }

                                // The 'result' field of that JSON is sent as the password in the
                                // login form, together with a fresh GUID in 'random'.
                                str2 = ((JObject)JsonConvert.DeserializeObject(jsonRoot))["result"].ToString();
                                jo = new JObject();
                                jo.Add("userName", userName);
                                jo.Add("password", str2);
                                jo.Add("remember", "true");
                                jo.Add("kick", "false");
                                jo.Add("captcha", "");
                                jo.Add("random", Guid.NewGuid().ToString());

                                cc = HttpHelper_AnalogLogin.GetCooKie(url, Util.ParamJSON(jo), ref loginInfo);
                                DataOperator.WriteLog(string.Format("账号：{0} 登录结果：{1}", userName, loginInfo));
                                // Login counts as successful only when loginInfo is exactly two
                                // double-quote characters; any other text is a failure message
                                // that is logged and matched against known phrases.
                                if (loginInfo != "\"\"")
                                {
                                    objDB.ExecSqlCommand(string.Format("INSERT INTO SGD_工单采集日志(CorpID,LogType,Detail)VALUES({0},{1},'账号{2}登录失败：{3}')", dr["CorpID"], (int)EnGetInfoLogTypeOld.登录失败, sqlStr(userName), sqlStr(loginInfo)));
                                    // A wrong password or unknown user switches 自动采集 off and
                                    // stores an error message, so on the next pass the state
                                    // machine stores 0 and skips the account until someone
                                    // re-enables it.
                                    if (loginInfo.IndexOf("密码错误") != -1) objDB.ExecSqlCommand(string.Format("UPDATE SBC_厂商系统信息 SET 自动采集={0},错误提示='用户名或密码错误！' WHERE AI={1}", (int)EnBool.False, dr["AI"]));
                                    else if (loginInfo.IndexOf("不存在") != -1) objDB.ExecSqlCommand(string.Format("UPDATE SBC_厂商系统信息 SET 自动采集={0},错误提示='用户名不存在！' WHERE AI={1}", (int)EnBool.False, dr["AI"]));
                                    else if (loginInfo.IndexOf("用户已经登录") != -1)
                                    {
                                        // Failures with 用户已经登录 are tolerated ten times; on the
                                        // eleventh the account is disabled the same way and the
                                        // counter returns to 0. Other failure messages leave the
                                        // account enabled, so login is retried every pass.
                                        if (!dicExistTimes.ContainsKey(id)) dicExistTimes.Add(id, 1);
                                        else dicExistTimes[id] += 1;

                                        if (dicExistTimes[id] > 10)
                                        {
                                            objDB.ExecSqlCommand(string.Format("UPDATE SBC_厂商系统信息 SET 自动采集={0},错误提示='该用户已经登录！请改用其它账号采集。' WHERE AI={1}", (int)EnBool.False, id));
                                            dicExistTimes[id] = 0;
                                        }
                                    }

                                    continue;
                                }
                                else
                                {
                                    objDB.ExecSqlCommand(string.Format("INSERT INTO SGD_工单采集日志(CorpID,LogType,Detail)VALUES({0},{1},'账号{2}登录成功')", dr["CorpID"], (int)EnGetInfoLogTypeOld.登录成功, sqlStr(userName)));
                                    // A successful login clears any stored error message, and only
                                    // then is the cookie cached.
                                    objDB.ExecSqlCommand(string.Format("UPDATE SBC_厂商系统信息 SET 错误提示=NULL WHERE AI={0} AND 错误提示 IS NOT NULL", dr["AI"]));
                                }
                                VCache.DicCC.Add(userName, cc);
                            }

                            // Slides the window: the previous end becomes the start and now
                            // becomes the end, so the gap measures the real time between two
                            // fetches, processing time included.
                            if (!dicFirst[id])
                            {
                                dicSysStartTime[id] = dicSysEndTime[id];
                                dicSysEndTime[id] = DateTime.Now;
                            }

                            jo = new JObject();
                            // On pass 20 of each cycle every account gets its full span again,
                            // picking up orders that fell outside the short windows.
                            if (logIndex >= writeLogTimes)
                            {
                                jo.Add("enterTimeBegin", DateTime.Now.AddMinutes(-hour_set * 60).ToString("yyyy-MM-dd HH:mm:ss"));
                                jo.Add("enterTimeEnd", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            }
                            else
                            {
                                // First fetch: the whole span, e.g. 24 × 60 = 1440 minutes back.
                                // Later fetches: the gap plus 9 minutes of overlap, so a
                                // 3.5-minute gap gives a window starting 12.5 minutes ago. Rows in
                                // the overlap are filtered by dicVNO and by the IF NOT EXISTS
                                // guard.
                                jo.Add("enterTimeBegin", DateTime.Now.AddMinutes(-(dicFirst[id] ? hour_set * 60 : (dicSysEndTime[id] - dicSysStartTime[id]).TotalMinutes + sleepMinutes * 3)).ToString("yyyy-MM-dd HH:mm:ss"));
                                jo.Add("enterTimeEnd", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            }
                            jo.Add("ifWd", "");
                            jo.Add("dateQuery", 1);
                            jo.Add("ifAcceptList[]", 50);
                            // Only page 1 is requested, with up to 1000 rows per fetch.
                            jo.Add("page", 1);
                            jo.Add("rows", 1000);


                            jsonRoot = HttpHelper_AnalogLogin.GetHTMLByPost("http://hcsp.haier.net:10001/order/feedbackService/api", Util.ParamJSON(jo), VCache.DicCC[userName]);
                            // A non-JSON reply is treated as a lost session: the cookie is dropped
                            // so the next pass logs in again, and this account skips transport and
                            // cleanup for the pass.
                            if (!jsonRoot.StartsWith("{"))
                            {
                                VCache.DicCC.Remove(userName);
                                continue;
                            }

                            JObject joRoot = (JObject)JsonConvert.DeserializeObject(jsonRoot);
                            // When success is false nothing is staged, but transport and cleanup
                            // still run.
                            if ((bool)joRoot["success"])
                            {
                                // The buffers are cleared per fetch, so each account's new orders
                                // form one batch.
                                listSql.Clear();
                                dicTempVNO.Clear();

                                JArray ja = (JArray)joRoot["result"]["rows"];
                                foreach (JObject jotemp in ja)
                                {
                                    if (stopped) break;
                                    // Rows staged in an earlier batch are skipped before any
                                    // further HTTP request.
                                    if (dicVNO.ContainsKey(jotemp["rowId"].ToString())) continue;

                                    #region 获取大型号（验证型号）

                                    // The model comes from cprodVersion, else from faultDesc text
                                    // after 型号： up to whitespace or the end; e.g. '… 型号：ABC-123
                                    // 请联系' yields ABC-123.
                                    productModel = Util.GetJSOValue(jotemp["cprodVersion"]);
                                    if (string.IsNullOrEmpty(productModel))
                                    {
                                        str2 = jotemp["faultDesc"].ToString();
                                        m = new Regex(@"型号：(.+?)(?=$|(\s+))").Match(str2);
                                        if (m.Success) productModel = m.Groups[1].Value;
                                    }

                                    #endregion

                                    #region 用户电话
                                    // One extra request per new order loads its customer page;
                                    // phone, area and street fields are cut from that HTML by the
                                    // patterns below.
                                    url = string.Format("http://hcsp.haier.net:10001/order/feedbackService/common/userBaseInfo?woId={0}", jotemp["rowId"]);
                                    userInfoHtml = HttpHelper_AnalogLogin.GetHTML(url, VCache.DicCC[userName]);

                                    // Each phone pattern needs at least seven digits or hyphens
                                    // inside the read-only textbox right after the label cell; a
                                    // missed match clears the value so nothing carries over from
                                    // the previous order.
                                    m = new Regex(@"移动电话</td>[\s]+<td><input class=""easyui-textbox"" data-options=""readonly:true"" value=""([0-9-]{7,})""></td>").Match(userInfoHtml);
                                    if (m.Success) mC = m.Groups[1].Value;
                                    else mC = "";

                                    m = new Regex(@"家庭电话</td>[\s]+<td><input class=""easyui-textbox"" data-options=""readonly:true"" value=""([0-9-]{7,})""></td>").Match(userInfoHtml);
                                    if (m.Success) hC = m.Groups[1].Value;
                                    else hC = "";

                                    m = new Regex(@"办公电话</td>[\s]+<td><input class=""easyui-textbox"" data-options=""readonly:true"" value=""([0-9-]{7,})""></td>").Match(userInfoHtml);
                                    if (m.Success) oC = m.Groups[1].Value;
                                    else oC = "";

                                    // Falls back to otherTelephone2 only when the page gave no
                                    // phone at all, reading numbers tagged (M), (H) or (O); e.g.
                                    // '12345678901(M) 8765432(H)' yields mobile 12345678901 and
                                    // home 8765432. Mobile and office need 11 digits, home 7 to
                                    // 11.
                                    if ((mC == "") && (hC == "") && (oC == "") && (jotemp["otherTelephone2"] != null))
                                    {
                                        str2 = jotemp["otherTelephone2"].ToString();

                                        m = new Regex(@"([\d]{11})\(M\)").Match(str2);
                                        if (m.Success) mC = m.Groups[1].Value;

                                        m = new Regex(@"([\d]{7,11})\(H\)").Match(str2);
                                        if (m.Success) hC = m.Groups[1].Value;

                                        m = new Regex(@"([\d]{11})\(O\)").Match(str2);
                                        if (m.Success) oC = m.Groups[1].Value;
                                    }

                                    #endregion

                                    #region 地址
                                    // 服务区域 is staged as 区县, 路名 (or 具体位置 when 路名 is empty) as 具体位置,
                                    // and the JSON address as 详细地址; 乡镇街道 and 村社区 are staged as
                                    // NULL.
                                    m = new Regex(@"服务区域</td>[\s]+<td><input class=""easyui-textbox"" data-options=""readonly:true"" value=""([^""]+)""></td>").Match(userInfoHtml);
                                    if (m.Success) address = m.Groups[1].Value;
                                    else address = "";

                                    m = new Regex(@"路名</td>[\s]+<td><input class=""easyui-textbox"" data-options=""readonly:true"" value=""([^""]*)""></td>").Match(userInfoHtml);
                                    if (m.Success) positionName = m.Groups[1].Value;
                                    else positionName = "";

                                    if (string.IsNullOrEmpty(positionName))
                                    {
                                        m = new Regex(@"具体位置</td>[\s]+<td><input class=""easyui-textbox"" data-options=""readonly:true"" value=""([^""]*)""></td>").Match(userInfoHtml);
                                        if (m.Success) positionName = m.Groups[1].Value;
                                        else positionName = "";
                                    }

                                    #endregion

                                    // One IF NOT EXISTS … INSERT per order keyed by 系统单号 and 品牌,
                                    // so an order is not staged twice even after dicVNO has pruned
                                    // it. The office phone goes to 其它电话; quoted text goes through
                                    // sqlStr, while Util.GetStringSQLValue and GetIntSQLValue
                                    // supply preformatted values.
                                    listSql.Add(string.Format(@"IF NOT EXISTS(SELECT 1 FROM SGD_工单自动采集 WHERE 系统单号='{2}' AND 品牌={0})INSERT INTO SGD_工单自动采集(
品牌,子公司,系统单号,用户姓名,移动电话,家庭电话,其它电话,区县,乡镇街道,村社区,具体位置,详细地址
,产品大类,产品型号,产品序列号,购买日期,保修类型,服务类别,服务方式,反映情况,要求服务时间
,紧急工单,接单时间,联系次数,工程师,派单时间,服务过程记录,订单来源,来源单号,集配单号,代收货款,CorpID)VALUES({0},{1},'{2}','{3}',{4},{5},{6},{24},NULL,NULL,{27},'{7}'
,'{8}',{9},{25},{26},NULL,{10},{11},'{12}',{13}
,'{14}','{15}',{16},{17},{18},{19},{20},{21},{28},{22},{23})"
                                        , dr["品牌"]
                                        , Util.GetStringSQLValue(dr["结算公司"].ToString())
                                        , sqlStr(jotemp["rowId"])
                                        , sqlStr(jotemp["customerName"])
                                        , Util.GetStringSQLValue(mC)
                                        , Util.GetStringSQLValue(hC)
                                        , Util.GetStringSQLValue(oC)
                                        , sqlStr(jotemp["address"])
                                        , sqlStr(jotemp["productName"])
                                        , Util.GetStringSQLValue(productModel)
                                        , Util.GetStringSQLValue( Util.GetJSOValue(jotemp["serviceTypeDesc"]))
                                        , Util.GetStringSQLValue( Util.GetJSOValue(jotemp["serviceModeDesc"]))
                                        , sqlStr(jotemp["faultDesc"])
                                        , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["requireServiceDate"]))
                                        , sqlStr(jotemp["urgentLevel"])
                                        , sqlStr(jotemp["enterTime"])
                                        , Util.GetIntSQLValue(Util.GetJSOValue(jotemp["modificationNum"]))
                                        , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["name"]))
                                        , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["assignDate"]))
                                        , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["bequeathReason"]))
                                        , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["orderSourceTran"]))
                                        , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["sourceOrderNo"]))
                                        , Util.GetIntSQLValue(Util.GetJSOValue(jotemp["oughtReceiveNum"]))
                                        , dr["CorpID"]
                                        , Util.GetStringSQLValue(address)
                                        , Util.GetStringSQLValue(productSN)
                                        , Util.GetStringSQLValue(buyDate)
                                        , Util.GetStringSQLValue(positionName)
                                        , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["jiPeiOrderNo"]))));
                                    dicTempVNO.Add(jotemp["rowId"].ToString(), DateTime.Now);
                                }

                                if (listSql.Count > 0)
                                {
                                    // The whole batch is sent as one command joined with ';', and
                                    // any non-negative result counts as success.
                                    recNum = objDB.ExecSqlCommandForAffectRow(string.Join(";", listSql.ToArray()));
                                    if (recNum >= 0)
                                    {
                                        foreach (string s in dicTempVNO.Keys) //批量插入才 更新缓存
                                        {
                                            dicVNO.Add(s, dicTempVNO[s]);
                                        }
                                        dicTempVNO.Clear();//清空
                                    }
                                }
                            }
                        }

                        // Transport runs for every account reaching this point, whether or not its
                        // fetch succeeded, so staged rows left over from earlier passes are
                        // retried.
                        tranportData(dr, userName);

                        // Deletes this account's staged rows with 状态=1 once 采集时间 is older than
                        // twice the read span; e.g. span 24 removes them after 48 hours. An empty
                        // 结算公司 matches 子公司 IS NULL.
                        objDB.ExecSqlCommand(string.Format("DELETE SGD_工单自动采集 WHERE 状态=1 AND CorpID={0} AND 品牌={1} AND 子公司{2} AND DateAdd(hour,{3},采集时间)<GETDATE()"
                            , dr["CorpID"], dr["品牌"], (string.IsNullOrEmpty(dr["结算公司"].ToString()) ? " IS NULL" : "=" + dr["结算公司"]), dicReadSpan[id] * 2));
                        // Iterates over a copy of the keys because removing from a Dictionary
                        // while enumerating it throws.
                        foreach (string vno in new List<string>(dicVNO.Keys))
                        {
                            if (dicVNO[vno].AddHours(dicReadSpan[id] * 2) < DateTime.Now) dicVNO.Remove(vno);
                        }

                        // From here on this account fetches incremental windows.
                        dicFirst[id] = false;
                    }

                    dtEndDebugTime = DateTime.Now;
                    ts = dtEndDebugTime - dtBeginDebugTime;
                    // Timing log on pass 1 of each 20-pass cycle, i.e. after 60 minutes of sleep
                    // plus processing time, only between 07:00 and 22:59, and only on the run's
                    // first pass or when orders were converted.
                    if (logIndex == 1)
                    {
                        if ((allRunComplete || totalGetNum > 0) && DateTime.Now.Hour < 23 && DateTime.Now.Hour > 6)
                            objDB.ExecSqlCommand(string.Format("INSERT INTO SGD_工单采集日志(CorpID,LogType,Detail)VALUES(0,{1},'{0}')"
                                , string.Format("采集一次所有公司工单数{3} 所花时间是：{0}小时{1}分{2}秒", ts.Hours, ts.Minutes, ts.Seconds, totalGetNum)
                                , (int)EnGetInfoLogTypeOld.采集时间
                                ));
                    }
                    // After pass 20 the cycle restarts, so the next pass is pass 1 again.
                    if (logIndex >= writeLogTimes) logIndex = 0;

                    if (stopped) break;

                    Thread.Sleep(sleepMinutes * 60 * 1000);
                    allRunComplete = false;

                    // A pass that reaches here without an exception clears the consecutive-error
                    // count.
                    errTimes = 0;
                }

                // The loop only ends through a stopped check, so the shared operator is released
                // when the worker exits.
                if (stopped) objDB_Data.Dispose();
            }
            catch (Exception ex)
            {
                // An exception after Stop only releases the operator and ends the worker without
                // restarting it.
                if (stopped)
                {
                    objDB_Data.Dispose();
                    return;
                }

                errTimes++;
                // The eleventh consecutive failure triggers a 30-minute pause on this thread-pool
                // thread, then a restart with the counter cleared and nothing logged.
                if (errTimes > 10)
                {
                    Thread.Sleep(1000 * 60 * 30);
                    errTimes = 0;
                    ThreadPool.QueueUserWorkItem(delegate(object obj) { DoWork(); });
                    return;
                }

                // Otherwise the worker waits three minutes, rebuilds the operator, logs message,
                // stack trace and target method as 未知异常, and queues a new DoWork; account state
                // and caches survive in the static fields.
                System.Threading.Thread.Sleep(1000 * 60 * sleepMinutes);
                createNewDB();
                objDB.ExecSqlCommand(string.Format("INSERT INTO SGD_工单采集日志(CorpID,LogType,Detail)VALUES(0,{0},'{1}\r\n{2}\r\n{3}')", (int)EnGetInfoLogTypeOld.未知异常, sqlStr(ex.Message), sqlStr(ex.StackTrace), sqlStr(ex.TargetSite)));
                ThreadPool.QueueUserWorkItem(delegate(object obj) { DoWork(); });
            }
        }

        /// <summary>
        /// Unpacks CorpID, 品牌 and 结算公司 from an account row; Convert.ToInt32 throws if 品牌 is not
        /// numeric.
        /// </summary>
        private static void tranportData(DataRow drSysInfo, string userName)
        {
            int corpID = Convert.ToInt32(drSysInfo["CorpID"]);
            TranportData(corpID, Convert.ToInt32(drSysInfo["品牌"]), drSysInfo["结算公司"].ToString(), userName);
        }

        /// <summary>
        /// 解析数据并转换存储
        /// </summary>
        public static void TranportData(int corpID, int brandID, string subID, string userName)
        {
            // Converts the staged rows with 状态=0 for one company, brand and subsidiary, each in
            // its own transaction. The while(true) block runs once and every exit is a break: with
            // succeed still true the transaction commits, which is how 状态=2 error marks and 状态=1
            // done marks persist; with succeed false it rolls back and logs
            // objDB.GetLastErrorMsg() as 传输出错. Any exception rolls back, is logged and is rethrown
            // to DoWork.
            string errorMsg = string.Empty;
            bool succeed = true;
            // Never changed here, so every rollback writes a 传输出错 log entry.
            bool rollBack = true;
            string sql = string.Empty;
            List<string> listStr = new List<string>();

            string memberID = "";
            string modelID = "";
            string productID = "";
            string workOrderVNO = "";

            string memberName = "";
            string tel1 = "";
            string tel2 = "";
            string districtName = "";
            string townName = "";
            string villageName = "";

            EnCSServiceType modelCSS = null;
            EnCSServiceWay modelCSSW = null;

            DataRow drTemp = null;

            try
            {
                // An empty subID selects rows whose 子公司 IS NULL; otherwise subID is compared
                // directly.
                DataTable dt = objDB.ExecSqlForTable(string.Format("SELECT * FROM SGD_工单自动采集 WHERE 状态={2} AND CorpID={0} AND 品牌={1} AND 子公司{3}", corpID, brandID, (int)EnBool.False, (string.IsNullOrEmpty(subID) ? " IS NULL" : "=" + subID)));
                foreach (DataRow dr in dt.Rows)//每当有工单数据要操作
                {
                    if (stopped) break;
                    rollBack = true;
                    succeed = true;
                    // Everything written through objDB for this row, error marks and newly
                    // inserted mapping rows included, belongs to this transaction.
                    objDB.BeginTrans();
                    while (true)
                    {
                        if (stopped) break;
                        //如果已采集 修改状态
                        if (objDB.CheckExistRecord("SGD_工单信息", string.Format("系统单号='{0}' AND 产品品牌={1}", sqlStr(dr["系统单号"]), brandID)))
                        {
                            // An order already converted, with the same 系统单号 and brand in
                            // SGD_工单信息, is only marked 状态=1.
                            objDB.ExecSqlCommand(string.Format("UPDATE SGD_工单自动采集 SET 状态={0} WHERE AI={1}"
                                , (int)EnBool.True, dr["AI"]));
                            break;
                        }

                        memberName = dr["用户姓名"].ToString();
                        tel1 = dr["移动电话"].ToString();
                        tel2 = dr["家庭电话"].ToString();
                        districtName = dr["区县"].ToString();
                        townName = dr["乡镇街道"].ToString();
                        villageName = dr["村社区"].ToString();
                        string positionName = dr["具体位置"].ToString();
                        string detailAddress = dr["详细地址"].ToString();
                        int provinceID = 0, cityID = 0, districtID = 0;
                        string townID = "", villageID = "", positionID = "", addr = "";
                        string distance = "";
                        //服务类别
                        modelCSS = findCSServiceType(brandID, dr["服务类别"].ToString());

                        // A missing mapping, or one not yet linked to a 系统服务类别, marks the row 状态=2
                        // and notifies administrators; the commit keeps any mapping row just
                        // inserted so it can be linked later.
                        if (modelCSS == null || modelCSS.系统服务类别 == 0)
                        {
                            objDB.ExecSqlCommand(string.Format("UPDATE SGD_工单自动采集 SET 状态=2,ErrorType={0} WHERE AI={1}"
                                , (int)EnIfImportErrorType.服务类型未匹配, dr["AI"]));
                            InformTool.Common.InformAdmin("/hdgrid/hdgrid.aspx?fc=BI_ServiceType_F", "系统数据维护提醒", "系统服务类型未匹配");
                            break;
                        }

                        //服务方式
                        modelCSSW = findCSServiceWay(brandID, dr["服务方式"].ToString());
                        // Same handling for the service way; an empty 服务方式 has already been
                        // replaced by 上门 inside findCSServiceWay.
                        if (modelCSSW == null || modelCSSW.系统服务方式 == 0)
                        {
                            objDB.ExecSqlCommand(string.Format("UPDATE SGD_工单自动采集 SET 状态=2,ErrorType={0} WHERE AI={1}"
                                , (int)EnIfImportErrorType.服务方式未匹配, dr["AI"]));
                            InformTool.Common.InformAdmin("/hdgrid/hdgrid.aspx?fc=BI_ServiceWay_F", "系统数据维护提醒", "系统服务方式未匹配");
                            break;
                        }

                        #region 用户数据
                        // Looks for an existing customer of this company whose 电话1, 电话2 or 电话3
                        // equals any of the row's phones; with no phones at all no lookup is made
                        // and a new customer is created.
                        listStr.Clear();
                        if (!string.IsNullOrEmpty(tel1)) listStr.Add(string.Format("(电话1='{0}' OR 电话2='{0}' OR 电话3='{0}')", sqlStr(tel1)));
                        if (!string.IsNullOrEmpty(tel2)) listStr.Add(string.Format("(电话1='{0}' OR 电话2='{0}' OR 电话3='{0}')", sqlStr(tel2)));
                        if (!string.IsNullOrEmpty(dr["其它电话"].ToString())) listStr.Add(string.Format("(电话1='{0}' OR 电话2='{0}' OR 电话3='{0}')", sqlStr(dr["其它电话"])));
                        DataRow drMI = listStr.Count == 0 ? null : objDB.ExecSqlForDataRow(string.Format("SELECT ID,电话1,电话2,电话3 FROM SBI_用户信息 WHERE CorpID={0} AND ({1})", corpID, string.Join(" OR ", listStr.ToArray())));

                        if (drMI == null)
                        {
                            // New customer: the staged names are resolved into area IDs, a fresh
                            // ID comes from DBCache.GetNewLongIDFromAuto, and an insert that
                            // touches no row rolls the order back.
                            getAreaID(corpID, districtName
                                , townName
                                , villageName, positionName
                                , detailAddress
                                , ref provinceID
                                , ref cityID, ref districtID, ref townID, ref villageID, ref positionID, ref addr, ref distance);

                            memberName = dr["用户姓名"].ToString();
                            tel1 = dr["移动电话"].ToString();
                            tel2 = dr["家庭电话"].ToString();
                            memberID = lorralor.Database.DBCache.GetNewLongIDFromAuto("SBI_用户信息", "ID", corpID, objDB).ToString();

                            sql = "INSERT INTO SBI_用户信息(ID,姓名,用户类别,电话1,电话2,电话3,省,市,区县,乡镇,村,位置,住址,详细地址,交通距离,登记时间,CorpID)\r\nVALUES(@ID,@姓名,1,@电话1,@电话2,@电话3,@省,@市,@区县,@乡镇,@村,@位置,@住址,@详细地址,@交通距离,@登记时间,@CorpID)";

                            SqlParameter[] parmsMI = new SqlParameter[]{
                            new SqlParameter("@ID", memberID),
                            new SqlParameter("@姓名",memberName),
                            new SqlParameter("@电话1", tel1),
                            new SqlParameter("@电话2", tel2),
                            new SqlParameter("@电话3", dr["其它电话"]),
                            new SqlParameter("@省",provinceID),
                            new SqlParameter("@市", cityID),
                            new SqlParameter("@区县", districtID),
                            new SqlParameter("@乡镇", townID),
                            new SqlParameter("@村", villageID),
                            new SqlParameter("@位置", positionID),
                            new SqlParameter("@住址", addr),
                            new SqlParameter("@详细地址",detailAddress),
                            new SqlParameter("@交通距离", distance),
                            new SqlParameter("@登记时间", DateTime.Now),
                            new SqlParameter("@CorpID",corpID)
                            };

                            succeed = objDB.ExecSqlCommandForAffectRow(sql, parmsMI) > 0;
                            if (!succeed) break;
                        }
                        else
                        {
                            memberID = drMI["ID"].ToString();

                            #region 电话
                            // Merges phones, dropping empties and duplicates, in the order old
                            // 电话1, new mobile, old 电话2, new home, old 电话3, new other, and keeps
                            // the first three. Example: old A, B, empty and new C, empty, A give
                            // 电话1=A, 电话2=C, 电话3=B.
                            listStr.Clear();
                            if (!string.IsNullOrEmpty(drMI["电话1"].ToString())) listStr.Add(drMI["电话1"].ToString());
                            if (!string.IsNullOrEmpty(tel1) && !listStr.Contains(tel1)) listStr.Add(tel1);
                            if (!string.IsNullOrEmpty(drMI["电话2"].ToString()) && !listStr.Contains(drMI["电话2"].ToString())) listStr.Add(drMI["电话2"].ToString());
                            if (!string.IsNullOrEmpty(tel2) && !listStr.Contains(tel2)) listStr.Add(tel2);
                            if (!string.IsNullOrEmpty(drMI["电话3"].ToString()) && !listStr.Contains(drMI["电话3"].ToString())) listStr.Add(drMI["电话3"].ToString());
                            if (!string.IsNullOrEmpty(dr["其它电话"].ToString()) && !listStr.Contains(dr["其它电话"].ToString())) listStr.Add(dr["其它电话"].ToString());

                            sql = string.Format("UPDATE SBI_用户信息 SET 电话1=@电话1,电话2=@电话2,电话3=@电话3 WHERE ID={0}", drMI["ID"]);

                            SqlParameter[] parmsMI = new SqlParameter[]{
                                new SqlParameter("@电话1", (listStr.Count > 0 ? listStr[0] : null)),
                                new SqlParameter("@电话2", (listStr.Count > 1 ? listStr[1] : null)),
                                new SqlParameter("@电话3", (listStr.Count > 2 ? listStr[2] : null))
                             };

                            // Zero affected rows still counts as success; only a negative result
                            // rolls back.
                            succeed = objDB.ExecSqlCommandForAffectRow(sql, parmsMI) >= 0;
                            if (!succeed) break;

                            // An existing customer with an unfinished work order of this brand
                            // that has no 系统单号 blocks the import: the row is marked 状态=2 instead
                            // of a second order being created.
                            if (objDB.CheckExistRecord("SGD_工单信息", string.Format("用户={0} AND 产品品牌={1} AND 系统单号 IS NULL AND 工单状态<{2}", memberID, brandID, (int)EnWOToolStatus.完工)))
                            {
                                objDB.ExecSqlCommand(string.Format("UPDATE SGD_工单自动采集 SET 状态=2,ErrorType={0} WHERE AI={1}"
                                    , (int)EnIfImportErrorType.用户存在同型号未处理工单, dr["AI"]));
                                break;
                            }
                            #endregion
                        }
                        #endregion

                        #region 产品大类信息匹配
                        // Matches the staged 产品大类 text against the brand's cached kinds; a miss or
                        // a kind without 产品名称 asks DBCache.UpdateBrandKind for a fresh entry.
                        EnBrandKind modelBK = DBCache.ListBrandKind.Find(m => m.产品品牌 == brandID && m.产品大类 == dr["产品大类"].ToString());
                        if (modelBK == null || modelBK.产品名称 == 0)
                            modelBK = DBCache.UpdateBrandKind(brandID, dr["产品大类"].ToString());//名称或者大类为null/0
                        // Still unknown: the kind is inserted into SBI_产品品牌大类 for later mapping
                        // and the row is marked 状态=2; a null identity result makes the row roll
                        // back instead.
                        if (modelBK == null)
                        {
                            object objID = objDB.ExecuteScalar(string.Format("INSERT INTO {2}SBI_产品品牌大类(产品品牌,产品大类)VALUES({0},'{1}');SELECT @@IDENTITY", brandID, sqlStr(dr["产品大类"]), lorralor.Database.DBConfig.LS_ComDB));

                            if (objID == null)
                            {
                                succeed = false;
                                break;
                            }

                            objDB.ExecSqlCommand(string.Format("UPDATE SGD_工单自动采集 SET 状态=2,ErrorType={0} WHERE AI={1}"
                                , (int)EnIfImportErrorType.设备大类信息未匹配, dr["AI"]));
                            InformTool.Common.InformAdmin("/hdgrid/hdgrid.aspx?fc=BI_DianQiKind", "系统数据维护提醒", "产品大类信息未匹配");
                            break;
                        }
                        // A kind that exists but has 产品名称 0 is not usable either and gets the same
                        // 状态=2 mark.
                        if (modelBK.产品名称 == 0)
                        {
                            objDB.ExecSqlCommand(string.Format("UPDATE SGD_工单自动采集 SET 状态=2,ErrorType={0} WHERE AI={1}"
                                , (int)EnIfImportErrorType.设备大类信息未匹配, dr["AI"]));
                            InformTool.Common.InformAdmin("/hdgrid/hdgrid.aspx?fc=BI_DianQiKind", "系统数据维护提醒", "产品大类信息未匹配");
                            break;
                        }
                        #endregion

                        #region 产品型号信息匹配
                        // The model ID comes from SBI_产品型号 rows with 状态=1 or entered by this
                        // company. getModelInfo is asked to fill it when no row is found, when the
                        // row lacks 型号编码, or when the staged model is empty; modelID may still be
                        // empty afterwards and is passed to the insert as is.
                        modelID = "";
                        if (!string.IsNullOrEmpty(dr["产品型号"].ToString()))
                        {
                            drTemp = objDB.ExecSqlForDataRow(string.Format("SELECT ID,型号编码 FROM {3}SBI_产品型号 WHERE 产品型号='{0}' AND 产品品牌={1} AND (状态=1 OR 录入单位={2})"
                                , sqlStr(dr["产品型号"]), brandID, corpID, lorralor.Database.DBConfig.LS_ComDB));
                            if (drTemp == null)
                            {
                                getModelInfo(brandID, dr["产品型号"].ToString(), dr["系统单号"].ToString(), userName, objDB, ref modelID);
                            }
                            else
                            {
                                modelID = drTemp["ID"].ToString();
                                if (string.IsNullOrEmpty(drTemp["型号编码"].ToString()))
                                {
                                    getModelInfo(brandID, dr["产品型号"].ToString(), dr["系统单号"].ToString(), userName, objDB, ref modelID);
                                }
                            }
                        }
                        else
                        {
                            getModelInfo(brandID, "", dr["系统单号"].ToString(), userName, objDB, ref modelID);
                        }
                        #endregion

                        #region 用户产品信息
                        // Registers the product under the customer: 产品型号 holds the ID found above
                        // and 产品型号n the raw model text; an empty 购买日期 falls back to 接单时间.
                        productID = lorralor.Database.DBCache.GetNewLongIDFromAuto("SBI_用户产品信息", "ID", corpID, objDB).ToString();
                        sql = "INSERT INTO SBI_用户产品信息(ID,用户,产品品牌,产品名称,产品大类,产品型号,产品型号n,产品全称,购买日期,购买商场,台数,登记时间,CorpID)\r\n                        VALUES(@ID,@用户,@产品品牌,@产品名称,@产品大类,@产品型号,@产品型号n,@产品全称,@购买日期,@购买商场,1,@登记时间,@CorpID)";
                        SqlParameter[] parmsUP = new SqlParameter[]{
                            new SqlParameter("@ID", productID),
                            new SqlParameter("@用户", memberID),
                            new SqlParameter("@产品品牌", brandID),
                            new SqlParameter("@产品名称", modelBK.产品名称),
                            new SqlParameter("@产品大类", modelBK.ID),
                            new SqlParameter("@产品型号", modelID),
                            new SqlParameter("@产品型号n", dr["产品型号"]),
                            new SqlParameter("@产品全称", getProductFullName(brandID, modelBK.产品名称, modelBK.ID, dr["产品型号"].ToString())),
                            new SqlParameter("@购买日期", string.IsNullOrEmpty(dr["购买日期"].ToString()) ? dr["接单时间"] : dr["购买日期"]),
                            new SqlParameter("@购买商场", null),
                            new SqlParameter("@登记时间", DateTime.Now),
                            new SqlParameter("@CorpID", corpID)
                        };

                        succeed = objDB.ExecSqlCommandForAffectRow(sql, parmsUP) > 0;
                        if (!succeed) break;
                        #endregion

                        #region 工单信息
                        // The order number depends on the 工单类别 of the mapped service type; an
                        // empty result means SBI_工单类别 has no code for it, and the row rolls back.
                        workOrderVNO = getvno(corpID, modelCSS.工单类别);
                        if (workOrderVNO == "")
                        {
                            succeed = false;
                            break;
                        }
                        sql = "INSERT INTO SGD_工单信息(工单号,工单性质,用户,产品品牌,用户产品,工单类别,保修类型,服务类别,服务方式,保修类型0,服务类别0,服务方式0,厂商服务类别,厂商服务方式,信息来源,系统单号,来源单号,是否网单,订单来源,订单号,集配单号,紧急工单,代收货款,反映情况,要求服务时间,联系次数,接单时间,工单状态,SubID,CorpID,zdcj)\r\n                        VALUES(@工单号,@工单性质, @用户,@产品品牌,@用户产品,@工单类别,@保修类型,@服务类别,@服务方式,@保修类型,@服务类别,@服务方式,@厂商服务类别,@厂商服务方式,@信息来源,@系统单号,@来源单号,@是否网单,@订单来源,@订单号,@集配单号,@紧急工单,@代收货款,@反映情况,@要求服务时间,@联系次数, @接单时间,@工单状态,@SubID,@CorpID,1)";
                        // 工单性质 is 机组 only when 产品名称 is 28 and the model text contains 室外机; 保修类型 is
                        // "0" except for 工单类别 1, where it is NULL; the …0 columns reuse the same
                        // parameters; an empty 来源单号 gives 是否网单 false and status 调网单, otherwise
                        // true and 初始; an empty 接单时间 becomes now.
                        SqlParameter[] parms = new SqlParameter[]{
                            new SqlParameter("@工单号", workOrderVNO),
                            new SqlParameter("@工单性质",(modelBK.产品名称 == 28 && dr["产品型号"].ToString().IndexOf("室外机") != -1)?(int)EnWOType.机组:(int)EnWOType.单机),
                            new SqlParameter("@用户",memberID),
                            new SqlParameter("@产品品牌",brandID),
                            new SqlParameter("@用户产品", productID),
                            new SqlParameter("@工单类别",modelCSS.工单类别),
                            new SqlParameter("@保修类型",modelCSS.工单类别 != 1 ? "0" : null),
                            new SqlParameter("@服务类别",modelCSS.系统服务类别),
                            new SqlParameter("@服务方式",modelCSSW.系统服务方式),
                            new SqlParameter("@厂商服务类别",modelCSS.ID),
                            new SqlParameter("@厂商服务方式",modelCSSW.ID),
                            new SqlParameter("@信息来源",(int)EnWOInfoSource.自动采集),
                            new SqlParameter("@系统单号", dr["系统单号"]),
                            new SqlParameter("@来源单号",dr["系统单号"]),
                            new SqlParameter("@是否网单",string.IsNullOrEmpty(dr["来源单号"].ToString()) ? (int)EnBool.False : (int)EnBool.True),
                            new SqlParameter("@订单来源",dr["订单来源"]),
                            new SqlParameter("@订单号",dr["来源单号"]),
                            new SqlParameter("@集配单号",dr["集配单号"]),
                            new SqlParameter("@紧急工单",dr["紧急工单"].ToString()=="是"? (int)EnBool.True:(int)EnBool.False),
                            new SqlParameter("@代收货款",dr["代收货款"]),
                            new SqlParameter("@反映情况",dr["反映情况"]),
                            new SqlParameter("@要求服务时间",dr["要求服务时间"]),
                            new SqlParameter("@联系次数",dr["联系次数"]),
                            new SqlParameter("@接单时间", string.IsNullOrEmpty(dr["接单时间"].ToString()) ? (object)DateTime.Now : dr["接单时间"]),
                            new SqlParameter("@工单状态",string.IsNullOrEmpty(dr["来源单号"].ToString()) ? (int)EnWOToolStatus.调网单 : (int)EnWOToolStatus.初始),
                            new SqlParameter("@SubID", dr["子公司"]),
                            new SqlParameter("@CorpID", corpID)
                        };

                        succeed = objDB.ExecSqlCommandForAffectRow(sql, parms) > 0;
                        if (!succeed)
                        {
                            break;
                        }
                        #endregion

                        #region 工单日志
                        // The action log goes through the same operator, so it commits or rolls
                        // back together with the order.
                        succeed = AddActionLog(workOrderVNO, "信息接入", "自动采集信息接入", corpID, objDB);
                        if (!succeed) break;

                        //查询 修改状态
                        succeed = objDB.ExecSqlCommandForAffectRow(string.Format("UPDATE SGD_工单自动采集 SET 状态={0} WHERE AI={1}"
                            , (int)EnBool.True, dr["AI"])) > 0;
                        // The staged row must actually change to 状态=1; if it does not, the new
                        // customer, product and order are rolled back.
                        if (!succeed) break;

                        // Counted before the commit below, which follows because succeed is still
                        // true.
                        totalGetNum++;
                        #endregion

                        break;
                    }

                    if (succeed)
                    {
                        objDB.CommitTrans();
                    }
                    else
                    {
                        objDB.RollTrans();
                        if (rollBack)
                        {
                            errorMsg = objDB.GetLastErrorMsg();
                            objDB.ExecSqlCommand(string.Format("INSERT INTO SGD_工单采集日志(CorpID,LogType,Detail)VALUES(0,{1},'{0}')", sqlStr(errorMsg), (int)EnGetInfoLogTypeOld.传输出错));
                        }
                    }

                    if (stopped) break;

                    System.Threading.Thread.Sleep(100);//睡眠对方可以继续执行别的操作
                }

                // When stopped, the shared operator is released here as well as in DoWork.
                if (stopped) objDB_Data.Dispose();
            }
            catch (Exception ex)
            {
                // Rolls back the open transaction, logs the exception as 未知异常 and rethrows it
                // wrapped, so DoWork's catch block restarts the worker; exceptions from
                // getModelInfo arrive here too.
                objDB.RollTrans();
                succeed = false;
                objDB.ExecSqlCommand(string.Format("INSERT INTO SGD_工单采集日志(CorpID,LogType,Detail)VALUES(0,{0},'{1}\r\n{2}\r\n{3}')", (int)EnGetInfoLogTypeOld.未知异常, sqlStr(ex.Message), sqlStr(ex.StackTrace), sqlStr(ex.TargetSite)));
                throw new Exception("出错啦！", ex);
            }
        }

        /// <summary>
        /// Resolves staged address text into area IDs from the company's cached lists, narrowing
        /// district → town → village → position. Each level takes the first match in cached order,
        /// replaces the given name with the matched one and, where found, overwrites distance with
        /// its 交通距离, so deeper levels win. addr receives the text after the deepest matched name in
        /// detailAddress; unmatched levels leave their outputs at 0 or empty.
        /// </summary>
        private static void getAreaID(int corpID, string districtName, string townName, string villageName, string positionName, string detailAddress, ref int provinceID, ref int cityID, ref int districtID, ref string townID, ref string villageID, ref string positionID, ref string addr, ref string distance)
        {
            bindAreaInfo(corpID);

            // flagTown holds when neither town nor village name was given, which is the case for
            // rows staged by DoWork because it leaves 乡镇街道 and 村社区 NULL; it lets the position text
            // stand in for them below.
            bool flagTown = string.IsNullOrEmpty(townName) && string.IsNullOrEmpty(villageName);
            bool flagPos = string.IsNullOrEmpty(positionName);
            //START：检查县区
            var districtList = dicCorpDistrict[corpID];
            foreach (var districtInfo in districtList)
            {
                // A district matches by exact name or by appearing anywhere in detailAddress; with
                // no match districtID stays 0, and the town search below filters on DistrictID 0.
                if (districtInfo.DistrictName == districtName || detailAddress.IndexOf(districtInfo.DistrictName) != -1)
                {
                    provinceID = districtInfo.ProvinceID;
                    cityID = districtInfo.CityID;
                    districtID = districtInfo.DistrictID;
                    districtName = districtInfo.DistrictName;
                    break;
                }
            }

            //START：检查乡镇
            int iDistrictID = districtID;
            List<EnTown> listTown = dicCorpTown[corpID].Where(m => m.DistrictID == iDistrictID).ToList();
            foreach (var townInfo in listTown)
            {
                // A town matches when the position text contains its name (only with flagTown set
                // and a position given), when it equals townName, or when detailAddress contains
                // it.
                if ((flagTown && !flagPos && positionName.IndexOf(townInfo.TownName) != -1)
                    || townInfo.TownName.Equals(townName)
                    || detailAddress.IndexOf(townInfo.TownName) != -1)
                {
                    townID = townInfo.TownID.ToString();
                    townName = townInfo.TownName;
                    distance = townInfo.交通距离.ToString();
                    break;
                }
            }
            //END：检查乡镇


            //START：检查村社
            if (!string.IsNullOrEmpty(townID)) //检查乡镇时如果乡镇非0时，根据乡镇查找村社
            {
                // Here position text may match a village even when a town or village name was
                // given, unlike the town step.
                var iTownID = Convert.ToInt32(townID);
                List<EnVillage> listVillage = dicCorpVillage[corpID].Where(m => m.TownID == iTownID).ToList();
                foreach (var villageInfo in listVillage)
                {
                    if ((!flagPos && positionName.IndexOf(villageInfo.VillageName) != -1)
                        || villageInfo.VillageName.Equals(villageName)
                        || detailAddress.IndexOf(villageInfo.VillageName) != -1)
                    {
                        villageID = villageInfo.VillageID.ToString();
                        villageName = villageInfo.VillageName;
                        distance = villageInfo.交通距离.ToString();
                        break;
                    }
                }
            }
            else //如果乡镇没有匹配成功使用区县ID查找村社
            {
                // A village found this way also supplies its TownID.
                List<EnVillage> listVillage = dicCorpVillage[corpID].Where(m => m.DistrictID == iDistrictID).ToList();
                foreach (var villageInfo in listVillage)
                {
                    if ((flagTown && !flagPos && positionName.IndexOf(villageInfo.VillageName) != -1)
                        || villageInfo.VillageName.Equals(villageName)
                        || detailAddress.IndexOf(villageInfo.VillageName) != -1)
                    {
                        townID = villageInfo.TownID.ToString();
                        villageID = villageInfo.VillageID.ToString();
                        villageName = villageInfo.VillageName;
                        distance = villageInfo.交通距离.ToString();
                        break;
                    }
                }
            }
            //END：检查村社


            //给出新地址
            if (!string.IsNullOrEmpty(villageName) && detailAddress.IndexOf(villageName) != -1)
            {
                // Example: detailAddress 'A区B镇C村12号' with village C村 matched gives addr '12号';
                // LastIndexOf keeps the text after the last occurrence of the name.
                addr = detailAddress.Substring(detailAddress.LastIndexOf(villageName) + villageName.Length);
            }
            else if (!string.IsNullOrEmpty(townName) && detailAddress.IndexOf(townName) != -1)
            {
                addr = detailAddress.Substring(detailAddress.LastIndexOf(townName) + townName.Length);
            }
            else if (!string.IsNullOrEmpty(districtName) && detailAddress.IndexOf(districtName) != -1)
            {
                addr = detailAddress.Substring(detailAddress.LastIndexOf(districtName) + districtName.Length);
            }

            #region 查找位置
            //主要目的在于找到位置单元的交通费 以及细小地址 登记对数据插入是没有影响的 所有位置是可以不获取的
            if (isGetPositionInfo)
            {
                // With a town known, positions are searched only when both a position text and a
                // town or village name were given; without a town, the district's positions are
                // searched instead.
                if (!string.IsNullOrEmpty(townID))
                {
                    if (!flagPos && !flagTown)
                    {
                        // A known village is searched first, then the whole town, which can also
                        // supply villageID; a position's 交通距离 replaces distance when it is not
                        // empty.
                        if (!string.IsNullOrEmpty(villageID))
                        {
                            var iVillageID = Convert.ToInt32(villageID);
                            List<EnPosition> listPosition = dicCorpPosition[corpID].Where(m => m.VillageID == iVillageID).ToList();
                            foreach (var positionInfo in listPosition)
                            {
                                if (positionName.IndexOf(positionInfo.PositionName) != -1)
                                {
                                    positionID = positionInfo.PositionID.ToString();
                                    if (!string.IsNullOrEmpty(positionInfo.交通距离.ToString())) distance = positionInfo.交通距离.ToString();
                                    break;
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(positionID))
                        {
                            var iTownID = Convert.ToInt32(townID);
                            List<EnPosition> listPosition = dicCorpPosition[corpID].Where(m => m.TownID == iTownID).ToList();
                            foreach (var item in listPosition)
                            {
                                if (positionName.IndexOf(item.PositionName) != -1)
                                {
                                    positionID = item.PositionID.ToString();
                                    villageID = item.VillageID.ToString();
                                    if (!string.IsNullOrEmpty(item.交通距离.ToString())) distance = item.交通距离.ToString();
                                    break;
                                }
                            }
                        }
                        //START：如果没有找到位置 新建
                        if (string.IsNullOrEmpty(positionID)
                            && positionName.IndexOf(districtName) == -1 //去除县区
                            && positionName.IndexOf(townName) == -1//去除乡镇
                            && positionName.IndexOf(villageName) == -1 //去除村社
                            && !listPosNameEx.Exists(m => positionName.IndexOf(m) != -1))//去除杂质
                        {
                            // Still no position: the text is inserted into COD_Position unless it
                            // contains the district, town or village name or any listPosNameEx
                            // token, and the new ID is appended to the company's cache so later
                            // orders find it.
                            object obj = objDB.ExecuteScalar(string.Format("INSERT INTO {6}COD_Position(PositionName,ProvinceID,CityID,DistrictID,TownID,VillageID)VALUES('{0}',{1},{2},{3},{4},{5});SELECT @@IDENTITY"
                                , sqlStr(positionName), provinceID, cityID, districtID, townID, Util.GetIntSQLValue(villageID), lorralor.Database.DBConfig.LS_ComDB));
                            if (obj != null) positionID = obj.ToString();
                            if (!string.IsNullOrEmpty(positionID))
                            {
                                dicCorpPosition[corpID].Add(new EnPosition { PositionID = Convert.ToInt32(positionID), PositionName = positionName, ProvinceID = provinceID, CityID = cityID, DistrictID = districtID, TownID = Convert.ToInt32(townID) });
                            }
                        }
                        //END：如果没有找到位置 新增
                    }
                }
                else
                {
                    // Without a town, any district position named in the position text or in
                    // detailAddress also supplies townID and, if still empty, villageID.
                    List<EnPosition> listPosition = dicCorpPosition[corpID].Where(m => m.DistrictID == iDistrictID).ToList();
                    foreach (var positionInfo in listPosition)
                    {
                        if ((!flagPos && positionName.IndexOf(positionInfo.PositionName) != -1)
                            || detailAddress.IndexOf(positionInfo.PositionName) != -1)
                        {
                            positionID = positionInfo.PositionID.ToString();
                            townID = positionInfo.TownID.ToString();
                            if (string.IsNullOrEmpty(villageID)) villageID = positionInfo.VillageID.ToString();
                            if (!string.IsNullOrEmpty(positionInfo.交通距离.ToString())) distance = positionInfo.交通距离.ToString();
                            break;
                        }
                    }
                }
            }
            #endregion

            // A zero distance is passed on as an empty string.
            if (distance == "0") distance = "";
        }

        /// <summary>
        /// Runs at most once per company; the district IDs found are spliced as text into IN(...)
        /// for all four area queries, so all four lists cover the same districts.
        /// </summary>
        private static void bindAreaInfo(int corpID)
        {
            if (dicCorpDistrict.ContainsKey(corpID)) return;

            //从配置表里拿县区code
            string districtIDs = objDB.ExecuteScalarForNotNull(string.Format("SELECT Value FROM CO_Config WHERE CorpID={0} AND Name='SYS_ServiceDistrictID'", corpID));
            //如果配置表没有-从服务单位拿districtID
            if (string.IsNullOrEmpty(districtIDs)) districtIDs = objDB.ExecuteScalarForNotNull(string.Format("SELECT County FROM {1}ZZ_Unit WHERE ID={0}", corpID, lorralor.Database.DBConfig.LS_ComDB));

            //没有服务区县时 IN(NULL) 不取任何行，该公司得到空列表
            if (string.IsNullOrEmpty(districtIDs)) districtIDs = "NULL";

            // Every list is ordered by Sort within its parent, which decides the entry getAreaID
            // matches first when names overlap.
            List<EnDistrict> listModel = DataHelper.GetEntityList<EnDistrict>(objDB.ExecSqlForTable(string.Format("SELECT ProvinceID,CityID,DistrictID,DistrictName FROM {1}COD_District WHERE DistrictID IN({0}) ORDER BY Sort", districtIDs, lorralor.Database.DBConfig.LS_ComDB)));
            // Adding this key marks the company as loaded; the lists are not reloaded while the
            // process runs.
            dicCorpDistrict.Add(corpID, listModel);

            List<EnTown> listModel2 = DataHelper.GetEntityList<EnTown>(objDB.ExecSqlForTable(string.Format("SELECT ProvinceID,CityID,DistrictID,TownID,TownName,交通距离 FROM {1}COD_Town WHERE DistrictID IN({0}) ORDER BY DistrictID,Sort", districtIDs, lorralor.Database.DBConfig.LS_ComDB)));
            dicCorpTown.Add(corpID, listModel2);

            List<EnVillage> listModel3 = DataHelper.GetEntityList<EnVillage>(objDB.ExecSqlForTable(string.Format("SELECT ProvinceID,CityID,DistrictID,TownID,VillageID,VillageName,交通距离 FROM {1}COD_Village WHERE DistrictID IN({0}) ORDER BY DistrictID,TownID,Sort", districtIDs, lorralor.Database.DBConfig.LS_ComDB)));
            dicCorpVillage.Add(corpID, listModel3);

            List<EnPosition> listModel4 = DataHelper.GetEntityList<EnPosition>(objDB.ExecSqlForTable(string.Format("SELECT ProvinceID,CityID,DistrictID,TownID,VillageID,PositionID,PositionName,交通距离 FROM {1}COD_Position WHERE DistrictID IN({0}) ORDER BY DistrictID,TownID,VillageID,Sort", districtIDs, lorralor.Database.DBConfig.LS_ComDB)));
            dicCorpPosition.Add(corpID, listModel4);
        }

        /// <summary>
        /// Loads both mapping lists for a brand only when they are absent.
        /// </summary>
        private static void bindServiceInfo(int brandID)
        {
            //如果服务类别数据不存在添加服务类别数据
            if (!dicCSServiceType.ContainsKey(brandID))
            {
                List<EnCSServiceType> list = DataHelper.GetEntityList<EnCSServiceType>(
                    objDB.ExecSqlForTable(string.Format("SELECT * FROM {1}SBI_厂商服务类别 WHERE 产品品牌={0}", brandID, lorralor.Database.DBConfig.LS_ComDB)));
                dicCSServiceType.Add(brandID, list);
            }


            if (!dicCSServiceWay.ContainsKey(brandID))
            {
                List<EnCSServiceWay> list = DataHelper.GetEntityList<EnCSServiceWay>(
                    objDB.ExecSqlForTable(string.Format("SELECT * FROM {1}SBI_厂商服务方式 WHERE 产品品牌={0}", brandID, lorralor.Database.DBConfig.LS_ComDB)));
                dicCSServiceWay.Add(brandID, list);
            }
        }

        /// <summary>
        /// Reloads the brand's service types unconditionally and replaces the cached list, so
        /// mappings edited in the database become visible.
        /// </summary>
        private static void bindServiceTypeInfo(int brandID)
        {
            List<EnCSServiceType> list = DataHelper.GetEntityList<EnCSServiceType>(
                objDB.ExecSqlForTable(string.Format("SELECT * FROM {1}SBI_厂商服务类别 WHERE 产品品牌={0}", brandID, lorralor.Database.DBConfig.LS_ComDB)));
            dicCSServiceType[brandID] = list;
        }

        /// <summary>
        /// Same unconditional reload for the brand's service ways.
        /// </summary>
        private static void bindServiceWayInfo(int brandID)
        {
            List<EnCSServiceWay> list = DataHelper.GetEntityList<EnCSServiceWay>(
                objDB.ExecSqlForTable(string.Format("SELECT * FROM {1}SBI_厂商服务方式 WHERE 产品品牌={0}", brandID, lorralor.Database.DBConfig.LS_ComDB)));
            dicCSServiceWay[brandID] = list;
        }

        /// <summary>
        /// Maps a vendor service-type name to a mapping row. An unknown non-empty name is inserted
        /// into SBI_厂商服务类别: linked to the system type of the same name when DBCache.ListServiceType
        /// has one, and then returned; otherwise inserted bare, and the method returns null. A
        /// cached match with 系统服务类别 0 triggers a reload and a second search. An empty name without
        /// a mapping returns null.
        /// </summary>
        private static EnCSServiceType findCSServiceType(int brandID, string csServiceTypeName)
        {
            bindServiceInfo(brandID);
            EnCSServiceType modelCSS = dicCSServiceType[brandID].Find(m => m.产品品牌 == brandID && m.厂商服务类别 == csServiceTypeName);

            //如果服务类别厂商和系统都不存在
            if (modelCSS == null && !string.IsNullOrEmpty(csServiceTypeName))
            {
                EnServiceType modelST = DBCache.ListServiceType.Find(m => m.服务类别 == csServiceTypeName);
                object obj = null;
                if (modelST == null)
                    obj = objDB.ExecuteScalar(string.Format("INSERT INTO {2}SBI_厂商服务类别(产品品牌,厂商服务类别)VALUES({0},'{1}');SELECT @@IDENTITY", brandID, sqlStr(csServiceTypeName), lorralor.Database.DBConfig.LS_ComDB));
                else
                    obj = objDB.ExecuteScalar(string.Format("INSERT INTO {4}SBI_厂商服务类别(产品品牌,厂商服务类别,工单类别,系统服务类别)VALUES({0},'{1}',{2},{3});SELECT @@IDENTITY", brandID, sqlStr(csServiceTypeName), modelST.工单类别, modelST.ID, lorralor.Database.DBConfig.LS_ComDB));

                if (obj != null)
                {
                    // The bare entry is cached but not assigned to modelCSS, so the caller marks
                    // the row 状态=2 until an administrator links the mapping.
                    if (modelST == null) dicCSServiceType[brandID].Add(new EnCSServiceType { ID = Convert.ToInt32(obj), 产品品牌 = brandID, 厂商服务类别 = csServiceTypeName });
                    else dicCSServiceType[brandID].Add(modelCSS = new EnCSServiceType { ID = Convert.ToInt32(obj), 产品品牌 = brandID, 厂商服务类别 = csServiceTypeName, 工单类别 = modelST.工单类别, 系统服务类别 = modelST.ID });
                }
            }
            else if (modelCSS != null && modelCSS.系统服务类别 == 0)//解决新增后立马使用匹配不上问题
            {
                // The reload picks up links made in the database since the list was cached; the
                // second search omits the 产品品牌 test because the list was loaded for this brand
                // only.
                bindServiceTypeInfo(brandID);
                modelCSS = dicCSServiceType[brandID].Find(m => m.厂商服务类别 == csServiceTypeName);
            }

            return modelCSS;
        }

        /// <summary>
        /// Same pattern for service ways, with 上门 used when the vendor gave no name, so every call
        /// goes through the lookup; only 系统服务方式 is copied from the system list.
        /// </summary>
        private static EnCSServiceWay findCSServiceWay(int brandID, string csServiceWayName)
        {
            bindServiceInfo(brandID);
            if (string.IsNullOrEmpty(csServiceWayName)) csServiceWayName = "上门";
            EnCSServiceWay modelCSS = dicCSServiceWay[brandID].Find(m => m.产品品牌 == brandID && m.厂商服务方式 == csServiceWayName);

            //如果服务方式厂商和系统都不存在
            if (modelCSS == null && !string.IsNullOrEmpty(csServiceWayName))
            {
                EnServiceWay modelST = DBCache.ListServiceWay.Find(m => m.服务方式 == csServiceWayName);
                object obj = null;
                if (modelST == null)
                    obj = objDB.ExecuteScalar(string.Format("INSERT INTO {2}SBI_厂商服务方式(产品品牌,厂商服务方式)VALUES({0},'{1}');SELECT @@IDENTITY", brandID, sqlStr(csServiceWayName), lorralor.Database.DBConfig.LS_ComDB));
                else
                    obj = objDB.ExecuteScalar(string.Format("INSERT INTO {3}SBI_厂商服务方式(产品品牌,厂商服务方式,系统服务方式)VALUES({0},'{1}',{2});SELECT @@IDENTITY", brandID, sqlStr(csServiceWayName), modelST.ID, lorralor.Database.DBConfig.LS_ComDB));

                if (obj != null)
                {
                    if (modelST == null) dicCSServiceWay[brandID].Add(new EnCSServiceWay { ID = Convert.ToInt32(obj), 产品品牌 = brandID, 厂商服务方式 = csServiceWayName });
                    else dicCSServiceWay[brandID].Add(modelCSS = new EnCSServiceWay { ID = Convert.ToInt32(obj), 产品品牌 = brandID, 厂商服务方式 = csServiceWayName, 系统服务方式 = modelST.ID });
                }
            }
            else if (modelCSS != null && modelCSS.系统服务方式 == 0)
            {
                bindServiceWayInfo(brandID);
                modelCSS = dicCSServiceWay[brandID].Find(m => m.厂商服务方式 == csServiceWayName);
            }

            return modelCSS;
        }

        /// <summary>
        /// 获取新工单类型单号
        /// </summary>
        /// <param name="corpID"></param>
        /// <param name="woType"></param>
        /// <returns></returns>
        private static string getvno(int corpID, int woType)
        {
            // Looks up the code of category woType and asks GetNewVoucher for the next 工单号 in
            // SGD_工单信息, passing the company ID followed by 000; e.g. corpID 12 passes "12000".
            // Returns "" when the category has no code, which TranportData treats as a failure.
            string code = objDB.ExecuteScalarForNotNull(string.Format("SELECT 代码 FROM {0}SBI_工单类别 WHERE ID={1}", lorralor.Database.DBConfig.LS_ComDB, woType));
            if (string.IsNullOrEmpty(code)) return "";
            return objDB.GetNewVoucher(code, "SGD_工单信息", "工单号", 3, string.Concat(corpID, "000"), null);
        }

        /// <summary>
        /// 获取产品全称
        /// </summary>
        /// <param name="brandID"></param>
        /// <param name="brandNameID"></param>
        /// <param name="brandKindID"></param>
        /// <param name="modelName"></param>
        /// <returns></returns>
        private static string getProductFullName(int brandID, int brandNameID, int brandKindID, string modelName)
        {
            // Joins brand name, then the kind text when brandKindID is non-zero or else the
            // product name text, then the model text; with both IDs zero the result is empty.
            if (brandNameID == 0 && brandKindID == 0) return "";
            else if (brandKindID == 0) return string.Format("{0}{1}{2}", DBCache.ListBrand.Find(m => m.ID == brandID).产品品牌, DBCache.ListBrandName.Find(m => m.ID == brandNameID).产品名称, modelName);
            else return string.Format("{0}{1}{2}", DBCache.ListBrand.Find(m => m.ID == brandID).产品品牌, DBCache.ListBrandKind.Find(m => m.ID == brandKindID).产品大类, modelName);
        }

        /// <summary>
        /// 添加工单日志
        /// </summary>
        private static bool AddActionLog(string workOrderVNO, string actionType, string content, int corpID, DbOperator objDB)
        {
            // Writes through the operator passed in, with the server's GETDATE() as time and 自动采集
            // as operator; returns true only when a row was inserted.
            SqlParameter[] parms = new SqlParameter[]{
                new SqlParameter("@工单号", workOrderVNO),
                new SqlParameter("@操作类型", actionType),
                new SqlParameter("@操作内容", content),
                new SqlParameter("@操作人", "自动采集"),
                new SqlParameter("@CorpID", corpID)
            };
            string sql = "INSERT INTO SGD_工单日志(工单号,操作类型,操作内容,操作人,操作时间,CorpID)VALUES(@工单号,@操作类型,@操作内容,@操作人,GETDATE(),@CorpID)";
            return objDB.ExecSqlCommandForAffectRow(sql, parms) > 0;
        }

        /// <summary>
        /// 从厂商系统获取产品型号信息并存入型号库
        /// </summary>
        private static void getModelInfo(int brandID, string model, string rowId, string userName, DbOperator objDB, ref string modelID)
        {
            // Fills or completes a model record from the portal's product page for the order
            // rowId. Without a model name the name is read from the page and looked up first. It
            // then needs the page's kind name, product code and a matching SBI_产品品牌大类 row. New
            // models are bulk-loaded with their whole kind or inserted singly; an existing model
            // gets its 型号编码 updated. Writes use operators other than objDB, so they survive a
            // rollback in TranportData.
            try
            {
                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(rowId)) return;

                Match m = null;
                string html = "";
                string json = "";
                string sql = "";

                if (brandID == (int)EnBrand.Haier)
                {
                    html = HttpHelper_AnalogLogin.GetHTML(string.Format("http://hcsp.haier.net:10001/order/feedbackService/common/productInfo?woId={0}", rowId), VCache.DicCC[userName]);

                    if (string.IsNullOrEmpty(model))
                    {
                        m = new Regex("name=\"productTypeDesc\" value=\"([^\"]*)\"").Match(html);
                        if (m.Success) model = m.Groups[1].Value;
                        // A model name that cannot be read ends the attempt, and a found model
                        // that already has 型号编码 needs nothing more.
                        if (string.IsNullOrEmpty(model)) return;

                        DataRow drModel = objDB.ExecSqlForDataRow(string.Format("SELECT ID,型号编码 FROM {2}SBI_产品型号 WHERE 产品品牌={0} AND 产品型号='{1}'", brandID, sqlStr(model), lorralor.Database.DBConfig.LS_ComDB));
                        if (drModel != null) modelID = drModel["ID"].ToString();
                        if (drModel != null && !string.IsNullOrEmpty(drModel["型号编码"].ToString())) return;
                    }

                    string kindName = "";
                    string productCode = "";
                    m = new Regex("id=\"productName\" class=\"easyui-textbox\" data-options=\"readonly:true\" value=\"([^\"]*)\"").Match(html);
                    if (m.Success) kindName = m.Groups[1].Value;
                    if (string.IsNullOrEmpty(kindName)) return;

                    m = new Regex("id=\"productId\" type=\"hidden\" value=\"([^\"]*)\"").Match(html);
                    if (m.Success) productCode = m.Groups[1].Value;
                    if (string.IsNullOrEmpty(productCode)) return;

                    DataRow drKind = objDB.ExecSqlForDataRow(string.Format("SELECT ID,产品名称,型号采集 FROM {2}SBI_产品品牌大类 WHERE 产品品牌={0} AND 产品大类='{1}'", brandID, sqlStr(kindName), lorralor.Database.DBConfig.LS_ComDB));
                    if (drKind == null) return;
                    JObject jo = new JObject();
                    if (string.IsNullOrEmpty(modelID))
                    {
                        // 型号采集 other than "1" means this kind's models have not been loaded yet.
                        if (drKind["型号采集"].ToString() != "1")
                        {
                            //该大类型号未采集时 采集该大类下全部型号
                            jo.Add("code", "");
                            jo.Add("descc", "");
                            jo.Add("page", 1);
                            // Requests up to 100000 rows in a single page for the product code.
                            jo.Add("rows", 100000);
                            json = HttpHelper_AnalogLogin.GetHTMLByPost(string.Format("http://hcsp.haier.net:10001/order/feedbackService/fdDealService/api/getProdType?productCode={0}", productCode), Util.ParamJSON(jo), VCache.DicCC[userName]);
                            JObject joRoot = (JObject)JsonConvert.DeserializeObject(json);
                            if ((bool)joRoot["success"])
                            {
                                List<string> listSql = new List<string>();
                                JArray ja = (JArray)joRoot["result"]["rows"];
                                bool succeed = true;
                                using DbOperator objDBComm = DbBridge.GetDbOperator(DBConnStr.CommonConnStr);
                                foreach (JObject jotemp in ja)
                                {
                                    // Each returned model becomes an upsert keyed by brand and
                                    // model name, with a size taken from getModelSizeFromModel.
                                    listSql.Add(string.Format("IF NOT EXISTS(SELECT 1 FROM SBI_产品型号 WHERE 产品品牌={0} AND 产品型号='{3}')\r\nINSERT INTO SBI_产品型号(产品品牌,产品名称,产品大类,产品型号,型号编码,产品尺寸,状态)VALUES({0},{1},{2},'{3}','{4}',{5},1) \r\nELSE UPDATE SBI_产品型号 SET 产品名称={1},产品大类={2},型号编码='{4}' WHERE 产品品牌={0} AND 产品型号='{3}'"
                                        , brandID, Util.GetIntSQLValue(drKind["产品名称"].ToString()), drKind["ID"], sqlStr(jotemp["descc"]), sqlStr(jotemp["code"])
                                        , Util.GetIntSQLValue(getModelSizeFromModel(Util.GetJSOValue(jotemp["descc"])))));
                                    // Flushes once the list exceeds 20 statements, so batches hold
                                    // 21; a failed batch is logged and loading continues.
                                    if (listSql.Count > 20)
                                    {
                                        succeed = objDBComm.ExecSqlCommand(string.Join(";", listSql.ToArray()));
                                        if (!succeed) DataOperator.WriteLog(string.Format("采集大类型号数据出错：{0}", objDBComm.GetLastErrorMsg()));
                                        listSql.Clear();
                                    }
                                }
                                if (listSql.Count > 0)
                                {
                                    succeed = objDBComm.ExecSqlCommand(string.Join(";", listSql.ToArray()));
                                    if (!succeed) DataOperator.WriteLog(string.Format("采集大类型号数据出错：{0}", objDBComm.GetLastErrorMsg()));
                                }
                                // modelID is read back by name after loading; 型号采集 is set to 1
                                // even when a batch failed, so the kind is not bulk-loaded again.
                                modelID = objDBComm.ExecuteScalarForNotNull(string.Format("SELECT ID FROM SBI_产品型号 WHERE 产品品牌={0} AND 产品型号='{1}'", brandID, sqlStr(model)));
                                objDBComm.ExecSqlCommand(string.Format("UPDATE SBI_产品品牌大类 SET 型号采集=1 WHERE ID={0}", drKind["ID"]));
                            }
                            // Returns here even when the portal reports failure, leaving modelID
                            // unchanged.
                            return;
                        }

                        // Kind already loaded: the portal is searched for this model name and only
                        // an exact match is inserted, its identity becoming modelID.
                        jo.Add("code", "");
                        jo.Add("descc", model);
                        jo.Add("page", 1);
                        jo.Add("rows", 1000);
                        json = HttpHelper_AnalogLogin.GetHTMLByPost(string.Format("http://hcsp.haier.net:10001/order/feedbackService/fdDealService/api/getProdType?productCode={0}", productCode), Util.ParamJSON(jo), VCache.DicCC[userName]);
                        JObject joResult = (JObject)JsonConvert.DeserializeObject(json);
                        if ((bool)joResult["success"])
                        {
                            JArray ja = (JArray)joResult["result"]["rows"];
                            foreach (JObject jotemp in ja)
                            {
                                if (jotemp["descc"].ToString() == model)
                                {
                                    sql = string.Format("INSERT INTO SBI_产品型号(产品品牌,产品名称,产品大类,产品型号,型号编码,产品尺寸,状态)VALUES({0},{1},{2},'{3}','{4}',{5},1);Select @@IDENTITY;"
                                        , brandID, Util.GetIntSQLValue(drKind["产品名称"].ToString()), drKind["ID"], sqlStr(jotemp["descc"]), sqlStr(jotemp["code"])
                                        , Util.GetIntSQLValue(getModelSizeFromModel(Util.GetJSOValue(jotemp["descc"]))));
                                    object obj = StaticDbOperator.ExecuteScalar(DBConnStr.CommonConnStr, sql);
                                    // A null insert result leaves modelID unchanged.
                                    if (obj == null) return;
                                    modelID = obj.ToString();
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The model row exists but lacks 型号编码: the exact match's code, kind and
                        // product name are written onto it.
                        jo.Add("code", "");
                        jo.Add("descc", model);
                        jo.Add("page", 1);
                        jo.Add("rows", 1000);
                        json = HttpHelper_AnalogLogin.GetHTMLByPost(string.Format("http://hcsp.haier.net:10001/order/feedbackService/fdDealService/api/getProdType?productCode={0}", productCode), Util.ParamJSON(jo), VCache.DicCC[userName]);
                        JObject joResult = (JObject)JsonConvert.DeserializeObject(json);
                        if ((bool)joResult["success"])
                        {
                            JArray ja = (JArray)joResult["result"]["rows"];
                            foreach (JObject jotemp in ja)
                            {
                                if (jotemp["descc"].ToString() == model)
                                {
                                    sql = string.Format("UPDATE SBI_产品型号 SET 产品名称={1},产品大类={2},型号编码='{4}' WHERE 产品品牌={0} AND 产品型号='{3}'"
                                        , brandID, Util.GetIntSQLValue(drKind["产品名称"].ToString()), drKind["ID"], sqlStr(jotemp["descc"]), sqlStr(jotemp["code"]));
                                    StaticDbOperator.ExecSqlCommand(DBConnStr.CommonConnStr, sql);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wrapped and rethrown, so TranportData rolls back the current order and passes
                // the failure on to DoWork.
                throw new Exception("出错啦！", ex);
            }
        }

        /// <summary>
        /// Extracts a size from a model code: the first run of 2 to 6 digits, not starting with 0,
        /// at the start or right after a letter or hyphen. Runs longer than 3 digits are cut to 3
        /// when they start with 1, otherwise to 2. Examples: LE55A7 → 55, BCD-1500 → 150, KFR-7200
        /// → 72, X5 → no match, so the empty result.
        /// </summary>
        public static string getModelSizeFromModel(string model)
        { //提取型号中的尺寸数字
            Regex r = new Regex(@"(?:^|[a-zA-Z\-])([1-9][0-9]{1,5})");
            Match m = r.Match(model);
            if (m.Success)
            {
                if (m.Groups[1].Value.Length > 3)
                {
                    if (m.Groups[1].Value.StartsWith("1")) return m.Groups[1].Value.Substring(0, 3);
                    else return m.Groups[1].Value.Substring(0, 2);
                }
                else return m.Groups[1].Value;
            }

            return "";
        }

        /// <summary>
        /// 查询该派单结果的品牌和结算公司符合该条件的工单进行修改。
        /// 因为厂商系统当前没有ID字段供查询
        /// </summary>
        /// <param name="corpID"></param>
        /// <param name="brandID"></param>
        /// <param name="jpdh"></param>
        /// <returns></returns>
        public static bool getJPDHByJPDH(int corpID, string brandID, string jpdh)
        {
            // Refreshes 集配单号, 订单号 and 代收货款 by querying the portal with the given 集配单号 for each of
            // the company's portal-brand accounts, of every brand when brandID is empty. Login
            // works as in DoWork. Returns false when any account failed to log in or got a
            // non-JSON reply; an account whose password encryption failed is skipped without
            // changing the result. Convert.ToInt32 throws on a non-numeric brandID.
            bool r = true;

            string url = "";
            string loginInfo = "";
            string password = "";
            string userName;
            string jsonRoot;
            JObject jo = null;

            using DbOperator objDB = DbBridge.GetDbOperator(DBConnStr.DataConnStr);//线程开启可能会导致连接过多问题

            var dt = objDB.ExecSqlForTable(string.Format("SELECT AI,品牌,登录帐号,登录密码,采集密码,结算公司,CorpID FROM SBC_厂商系统信息 WHERE 类型={0} AND CorpID={1} AND {2} AND 登录帐号 IS NOT NULL AND 登录密码 IS NOT NULL"
                                                            , (int)EnMerchantSystemType.工单采集, corpID
                                                            , string.IsNullOrEmpty(brandID) ? "品牌 IS NOT NULL" : "品牌=" + Convert.ToInt32(brandID)));

            foreach (DataRow dr in dt.Rows)
            {
                if (dr["品牌"].ToString() == ((int)EnBrand.Haier).ToString())
                {
                    userName = dr["登录帐号"].ToString();

                    if (!VCache.DicCC.ContainsKey(userName))
                    {
                        url = "http://hcsp.haier.net:10001/login/login";
                        password = dr["登录密码"].ToString();
                        jsonRoot = HttpHelper_AnalogLogin.GetHTMLByPost("http://hcsp.haier.net:10001/login/encrypt", string.Format("source={0}", password));
                        if (!jsonRoot.StartsWith("{"))
                        {
                            continue;
                        }
                        password = ((JObject)JsonConvert.DeserializeObject(jsonRoot))["result"].ToString();
                        jo = new JObject();
                        jo.Add("userName", userName);
                        jo.Add("password", password);
                        jo.Add("remember", "true");
                        jo.Add("kick", "false");
                        jo.Add("captcha", "");
                        jo.Add("random", Guid.NewGuid().ToString());

                        CookieContainer cc = HttpHelper_AnalogLogin.GetCooKie(url, Util.ParamJSON(jo), ref loginInfo);
                        DataOperator.WriteLog(string.Format("账号：{0} 登录结果：{1}", userName, loginInfo));
                        // Only a wrong password disables the account here; other failures are
                        // logged and the account is skipped.
                        if (loginInfo != "\"\"")
                        {
                            objDB.ExecSqlCommand(string.Format("INSERT INTO SGD_工单采集日志(CorpID,LogType,Detail)VALUES({0},{1},'账号{2}登录失败：{3}')", dr["CorpID"], (int)EnGetInfoLogTypeOld.登录失败, sqlStr(userName), sqlStr(loginInfo)));
                            if (loginInfo.IndexOf("密码错误") != -1) objDB.ExecSqlCommand(string.Format("UPDATE SBC_厂商系统信息 SET 自动采集={0},错误提示='用户名或密码错误！' WHERE AI={1}", (int)EnBool.False, dr["AI"]));

                            r = false;
                            continue;
                        }
                        else
                        {
                            objDB.ExecSqlCommand(string.Format("INSERT INTO SGD_工单采集日志(CorpID,LogType,Detail)VALUES({0},{1},'账号{2}登录成功')", dr["CorpID"], (int)EnGetInfoLogTypeOld.登录成功, sqlStr(userName)));
                            objDB.ExecSqlCommand(string.Format("UPDATE SBC_厂商系统信息 SET 错误提示=NULL WHERE AI={0} AND 错误提示 IS NOT NULL", dr["AI"]));
                        }
                        VCache.DicCC.Add(userName, cc);
                    }

                    jo = new JObject();
                    jo.Add("ifWd", 10);
                    jo.Add("dateQuery", 0);
                    jo.Add("jiPeiOrderNo", jpdh);
                    jo.Add("ifAcceptList[]", 50);
                    jo.Add("page", 1);
                    jo.Add("rows", 1000);


                    jsonRoot = HttpHelper_AnalogLogin.GetHTMLByPost("http://hcsp.haier.net:10001/order/feedbackService/api", Util.ParamJSON(jo), VCache.DicCC[userName]);
                    if (!jsonRoot.StartsWith("{"))
                    {
                        r = false;
                        continue;
                    }

                    JObject joRoot = (JObject)JsonConvert.DeserializeObject(jsonRoot);
                    if ((bool)joRoot["success"])
                    {
                        JArray ja = (JArray)joRoot["result"]["rows"];
                        foreach (JObject jotemp in ja)
                        {
                            // Work orders are matched by 系统单号 equal to the portal rowId, and
                            // oughtReceiveNum becomes 代收货款.
                            objDB.ExecSqlCommand(string.Format("UPDATE SGD_工单信息 SET 集配单号={1},订单号={2},代收货款={3} WHERE 系统单号='{0}'"
                                            , sqlStr(jotemp["rowId"].ToString())
                                            , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["jiPeiOrderNo"]))
                                            , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["netOrderId"]))
                                            , Util.GetIntSQLValue(Util.GetJSOValue(jotemp["oughtReceiveNum"]))));
                        }
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// For each of the company's portal-brand accounts, finds work orders still at status 初始
        /// whose 接单时间 is more than 6 hours old and asks the portal for each by woId, copying 集配单号,
        /// 订单号 and 代收货款 from the reply. Login follows the same steps as DoWork, and accounts that
        /// fail are skipped.
        /// </summary>
        public static void getJPDH(int corpID)
        {
            string errorInfo = "";
            string url = "";
            string userName = "";
            string str = "";
            JObject jo = null;

            using DbOperator objDB = DbBridge.GetDbOperator(DBConnStr.DataConnStr);//线程开启可能会导致连接过多问题

            var dt = objDB.ExecSqlForTable(string.Format("SELECT AI,品牌,登录帐号,登录密码,采集密码,结算公司,CorpID FROM SBC_厂商系统信息 WHERE 类型={0} AND CorpID={1} AND 品牌 IS NOT NULL AND 登录帐号 IS NOT NULL AND 登录密码 IS NOT NULL", (int)EnMerchantSystemType.工单采集, corpID));

            foreach (DataRow dr in dt.Rows)
            {
                if (dr["品牌"].ToString() == ((int)EnBrand.Haier).ToString())
                {
                    userName = dr["登录帐号"].ToString();

                    if (!VCache.DicCC.ContainsKey(userName))
                    {
                        url = "http://hcsp.haier.net:10001/login/login";
                        str = dr["登录密码"].ToString();
                        string str2 = HttpHelper_AnalogLogin.GetHTMLByPost("http://hcsp.haier.net:10001/login/encrypt", string.Format("source={0}", str));
                        if (!str2.StartsWith("{"))
                        {
                            continue;
                        }
                        str = ((JObject)JsonConvert.DeserializeObject(str2))["result"].ToString();
                        jo = new JObject();
                        jo.Add("userName", userName);
                        jo.Add("password", str);
                        jo.Add("remember", "true");
                        jo.Add("kick", "false");
                        jo.Add("captcha", "");
                        jo.Add("random", Guid.NewGuid().ToString());

                        CookieContainer cc = HttpHelper_AnalogLogin.GetCooKie(url, Util.ParamJSON(jo), ref errorInfo);
                        DataOperator.WriteLog(string.Format("账号：{0} 登录结果：{1}", userName, errorInfo));
                        if (errorInfo != "\"\"")
                        {
                            objDB.ExecSqlCommand(string.Format("INSERT INTO SGD_工单采集日志(CorpID,LogType,Detail)VALUES({0},{1},'账号{2}登录失败：{3}')", dr["CorpID"], (int)EnGetInfoLogTypeOld.登录失败, sqlStr(userName), sqlStr(errorInfo)));
                            if (errorInfo.IndexOf("密码错误") != -1) objDB.ExecSqlCommand(string.Format("UPDATE SBC_厂商系统信息 SET 自动采集={0},错误提示='用户名或密码错误！' WHERE AI={1}", (int)EnBool.False, dr["AI"]));

                            continue;
                        }
                        else
                        {
                            objDB.ExecSqlCommand(string.Format("INSERT INTO SGD_工单采集日志(CorpID,LogType,Detail)VALUES({0},{1},'账号{2}登录成功')", dr["CorpID"], (int)EnGetInfoLogTypeOld.登录成功, sqlStr(userName)));
                            objDB.ExecSqlCommand(string.Format("UPDATE SBC_厂商系统信息 SET 错误提示=NULL WHERE AI={0} AND 错误提示 IS NOT NULL", dr["AI"]));
                        }
                        VCache.DicCC.Add(userName, cc);
                    }

                    //查询该结算公司品牌的工单很久未返回集配单号和订单号
                    DataTable dtSub = objDB.ExecSqlForTable(string.Format("SELECT id,系统单号 FROM SGD_工单信息 WHERE 工单状态={1} AND CorpID={2} AND 产品品牌={3} AND SubID{4} AND DateAdd(HOUR,{5},接单时间)<GETDATE()"
                        , userName, (int)EnWOToolStatus.初始, corpID, dr["品牌"], Util.GetIntWhereValue(dr["结算公司"].ToString()), 6));

                    // One portal request per waiting order, asking for up to 10 rows.
                    foreach (DataRow drSub in dtSub.Rows)
                    {
                        jo = new JObject();
                        jo.Add("woId", drSub["系统单号"].ToString());
                        jo.Add("ifWd", 10);
                        jo.Add("dateQuery", 0);
                        jo.Add("ifAcceptList[]", 50);
                        jo.Add("page", 1);
                        jo.Add("rows", 10);

                        str = HttpHelper_AnalogLogin.GetHTMLByPost("http://hcsp.haier.net:10001/order/feedbackService/api", Util.ParamJSON(jo), VCache.DicCC[userName]);
                        if (!str.StartsWith("{"))
                        {
                            //返回非JSON内容时跳过
                        }
                        else
                        {
                            JObject joRoot = (JObject)JsonConvert.DeserializeObject(str);
                            if ((bool)joRoot["success"])
                            {
                                JArray ja = (JArray)joRoot["result"]["rows"];

                                foreach (JObject jotemp in ja)
                                {
                                    objDB.ExecSqlCommand(string.Format("UPDATE SGD_工单信息 SET 集配单号={1},订单号={2},代收货款={3} WHERE id={0}"
                                        , drSub["id"]
                                        , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["jiPeiOrderNo"]))
                                        , Util.GetStringSQLValue(Util.GetJSOValue(jotemp["netOrderId"]))
                                        , Util.GetIntSQLValue(Util.GetJSOValue(jotemp["oughtReceiveNum"]))));
                                    // Only the first returned row is applied to the order.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SQL字符串转义
        /// </summary>
        private static string sqlStr(object value)
        {
            // Doubles single quotes so text can sit inside a quoted SQL literal, and null gives an
            // empty result. Example: O'Brien becomes O''Brien.
            return value == null ? "" : value.ToString().Replace("'", "''");
        }
    }
}
