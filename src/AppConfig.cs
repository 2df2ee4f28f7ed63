/*
 * Keeps the program's settings as key=value lines in config.txt beside the running assembly. Each
 * property caches the raw string in its backing field on first get, falling back to a default or
 * an empty string. Setters update that cache and then persist through Write, which rewrites the
 * whole file. Read re-reads the whole file on every call, so nothing is held open between calls.
 * VKey falls back to the machine's MAC address, or to a fresh GUID if that lookup throws, and
 * saves it so later runs reuse it.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DataService
{
    public class AppConfig
    {
        /// <summary>
        /// Filled in by the static constructor before any member can touch the file, so every Read
        /// and Write sees the full path.
        /// </summary>
        static string configFilePath = "";
        static AppConfig()
        {
            configFilePath = Assembly.GetExecutingAssembly().Location;
            // The config file sits in the assembly's own folder, e.g. C:\app\tool.exe gives
            // C:\app\config.txt (/app/tool.dll gives /app/config.txt).
            configFilePath = Path.Combine(Path.GetDirectoryName(configFilePath), "config.txt");
        }
        #region 成员字段
        /// <summary>
        /// Raw text as read from or written to the file; null or empty means not yet loaded, so
        /// most getters keep re-reading the file until a non-empty value appears.
        /// </summary>
        static string _version { get; set; }
        static string _autoupdate { get; set; }
        static string _isDebug { get; set; }
        static string _isWriteLog { get; set; }
        static string _mainExe { get; set; }
        static string _updatePath { get; set; }
        static string _vkey { get; set; }
        static string _area { get; set; }
        static string _companyid { get; set; }
        static string _companyname { get; set; }
        static string _address { get; set; }
        static string _localdbconnstr { get; set; }
        #endregion
        #region 属性
        public static string Version
        {
            get
            {
                // The default "1.0.0" is only cached in memory, never written back to the file.
                if (string.IsNullOrEmpty(_version))
                {
                    _version = Read("version", "1.0.0");
                }
                return _version;
            }
            set
            {
                _version = value;
                // Writes even when the value is unchanged, so the file is rewritten on every set.
                Write("version", value);
            }
        }
        /// <summary>
        /// 是否自动升级
        /// </summary>
        public static bool AutoUpdate
        {
            get
            {
                if (string.IsNullOrEmpty(_autoupdate)) _autoupdate = Read("autoupdate", "true");
                // Any letter case of "true" counts, as in ReadBoolean.
                return _autoupdate.ToLower() == "true";
            }
            set
            {
                // bool.ToString gives "True"/"False", lowercased here to match the stored form.
                // The file write is skipped only when the cache already holds that text; a cache
                // that was never loaded is null, so it always writes.
                if (_autoupdate == value.ToString().ToLower()) return;
                _autoupdate = value.ToString().ToLower();
                WriteBoolean("autoupdate", value);
            }
        }
        public static bool IsDebug
        {
            get
            {
                // Read-only: no setter exists, so this can only change by editing the file;
                // missing means true.
                if (string.IsNullOrEmpty(_isDebug)) _isDebug = Read("debug", "true");
                return _isDebug.ToLower() == "true";
            }
        }
        public static bool WriteLog
        {
            get
            {
                if (string.IsNullOrEmpty(_isWriteLog)) _isWriteLog = Read("log", "true");
                return _isWriteLog.ToLower() == "true";
            }
        }
        public static string MainExe
        {
            get
            {
                if (string.IsNullOrEmpty(_mainExe)) _mainExe = Read("mainexe", "dataservice.exe");
                return _mainExe;
            }
        }
        public static string UpdatePath
        {
            get
            {
                if (string.IsNullOrEmpty(_updatePath))
                {
                    _updatePath = Read("updatepath", "http://update.vendor.example/shfw/");
                }
                return _updatePath;
            }
        }
        /// <summary>
        /// 唯一验证码
        /// </summary>
        public static String VKey
        {
            get
            {
                if (string.IsNullOrEmpty(_vkey))
                {
                    // Uses the no-default Read, so a missing or empty vkey line gives "" and falls
                    // through to generating one.
                    _vkey = Read("vkey");
                    if (string.IsNullOrEmpty(_vkey))
                    {
                        _vkey = GetMACAddress();
                        // Persisting the generated value keeps the key stable across runs instead
                        // of regenerating each time.
                        Write("vkey", _vkey);
                    }
                }
                return _vkey;
            }
            set
            {
                _vkey = value;
                Write("vkey", value);
            }
        }
        /// <summary>
        /// 行政区划
        /// </summary>
        public static string Area
        {
            get
            {
                // Unlike the other getters this checks only for null. Read returns "" rather than
                // null when the key is absent, so an empty result is cached and the file is not
                // read again.
                if (_area == null) _area = Read("area");
                return _area;
            }
            set
            {
                _area = value;
                Write("area", value);
            }
        }
        public static string CompanyID
        {
            get
            {
                if (string.IsNullOrEmpty(_companyid)) _companyid = Read("companyid");
                return _companyid;
            }
            set
            {
                _companyid = value;
                Write("companyid", value);
            }
        }
        public static string CompanyName
        {
            get
            {
                if (string.IsNullOrEmpty(_companyname)) _companyname = Read("companyname");
                return _companyname;
            }
            set
            {
                _companyname = value;
                Write("companyname", value);
            }
        }
        public static string Address
        {
            get
            {
                if (string.IsNullOrEmpty(_address)) _address = Read("address");
                return _address;
            }
            set
            {
                _address = value;
                Write("address", value);
            }
        }
        public static string LocalDBConnStr
        {
            get
            {
                // Read-only; the built-in connection string is used only while no dbconnstr line
                // with a value exists.
                if (string.IsNullOrEmpty(_localdbconnstr))
                    _localdbconnstr = Read("dbconnstr", "data source=(local);initial catalog=shfw_data;uid=sa;pwd=<DB_PASSWORD>;Pooling=true;Max Pool Size=100;Min Pool Size=1;Connect Timeout=900");
                return _localdbconnstr;
            }
        }
        #endregion
        #region 方法
        /// <summary>
        /// 获取本机MAC地址
        /// </summary>
        /// <returns>本机MAC地址</returns>
        public static string GetMACAddress()
        {

            // Queries WMI for network adapter configurations and takes the first one with
            // IPEnabled true. Returns null if none qualifies.
            try
            {
                using System.Management.ManagementClass mc = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");
                using System.Management.ManagementObjectCollection moc = mc.GetInstances();
                string MoAddress = null;
                foreach (System.Management.ManagementObject mo in moc)
                using (mo)
                {
                    if ((bool)mo["IPEnabled"] == true)
                    {

                        // Colons are stripped, so "00:1A:2B:3C:4D:5E" becomes "001A2B3C4D5E".
                        MoAddress = mo["MacAddress"].ToString().Replace(":", "");
                        break;
                    }
                }
                return MoAddress;
            }
            catch
            {
                // Any failure in the WMI lookup yields a new random GUID in its hyphenated
                // 36-character form, so each failing call returns a different value.
                return Guid.NewGuid().ToString();
            }
        }

        //修改参数
        static void Write(string key, string value)
        {
            // The whole file is loaded and rewritten in full. Two writers racing would each keep
            // only their own change.
            string text = File.Exists(configFilePath) ? File.ReadAllText(configFilePath, Encoding.UTF8) : "";
            // An empty or missing file gets the key as its first line.
            if (!string.IsNullOrEmpty(text))
            {
                // A case-insensitive presence check chooses between replacing existing lines and
                // appending a new one.
                if (text.IndexOf(key + "=", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // The key is inserted into the pattern unescaped and matched
                    // case-insensitively, so a key like "log" also matches inside a longer key
                    // ending in "log"; the captured line break (CRLF or LF) is written back so the
                    // following line stays separate.
                    Regex regex = new Regex(string.Format("{0}=[^\\r\\n]*((\\r?\\n)|$)", key), RegexOptions.IgnoreCase);
                    text = regex.Replace(text, delegate(Match mc)
                    {
                        // The key is written back as the caller spelled it, so "AREA=x" in the
                        // file becomes "area=y" after setting Area.
                        return string.Format("{0}={1}{2}", key, value, mc.Groups[1].Value);
                    });
                }
                else
                {
                    // Appended keys start with CRLF, which keeps the previous last line from
                    // running into the new one; Read stops at CRLF and at LF alike.
                    text += string.Format("\r\n{0}={1}", key, value);
                }
                File.WriteAllText(configFilePath, text, Encoding.UTF8);
            }
            else File.WriteAllText(configFilePath, string.Format("{0}={1}", key, value), Encoding.UTF8);
        }
        /// <summary>
        /// 修改整数参数
        /// </summary>
        /// <param name="key">参数名</param>
        /// <param name="n">参数值</param>
        static void WriteInt(string key, int n)
        {
            // Stores the decimal text, e.g. 42 as "42", through the same replace-or-append path.
            Write(key, n.ToString());
        }
        /// <summary>
        /// 修改布尔类型参数
        /// </summary>
        /// <param name="key">参数名</param>
        /// <param name="b">参数值</param>
        static void WriteBoolean(string key, bool b)
        {
            // Lowercase literals keep the stored form identical to what the boolean properties and
            // ReadBoolean compare against.
            string s = b ? "true" : "false";
            Write(key, s);
        }
        //读取参数
        static string Read(string key)
        {
            string conent = File.Exists(configFilePath) ? File.ReadAllText(configFilePath, Encoding.UTF8) : "";
            // The value needs at least one character, so a bare "key=" line never matches. The key
            // is not anchored to a line start, so the first match anywhere in the file wins.
            // Everything after '=' up to the line break is returned, including spaces, e.g. "area=
            // 310000" yields " 310000".
            Match m = new Regex(key + "=([^\\r\\n]+)((\\r?\\n)|$)", RegexOptions.IgnoreCase).Match(conent);
            if (m.Success)
                return m.Groups[1].Value;
            else
                return string.Empty;
        }
        //读取参数带默认值
        static string Read(string key, string def)
        {
            string conent = File.Exists(configFilePath) ? File.ReadAllText(configFilePath, Encoding.UTF8) : "";
            // Same match as Read(key); a missing or empty value, or no config file, returns def
            // instead, e.g. no "version=" line yields "1.0.0".
            Match m = new Regex(key + "=([^\\r\\n]+)((\\r?\\n)|$)", RegexOptions.IgnoreCase).Match(conent);
            if (m.Success)
                return m.Groups[1].Value;
            else
                return def;
        }
        static int ReadInt(string key)
        {
            // int.TryParse leaves n at 0 when parsing fails, so a missing key or text such as
            // "12abc" both read as 0.
            int n = 0;
            string v = Read(key);
            int.TryParse(v, out n);
            return n;
        }
        /// <summary>
        /// 读取布尔参数
        /// </summary>
        /// <param name="key">参数名</param>
        /// <returns>参数值</returns>
        static bool ReadBoolean(string key)
        {
            // Compares case-insensitively, as the properties do, so "True" reads as true here.
            return Read(key).ToLower() == "true";
        }

        #endregion  
    }
}
