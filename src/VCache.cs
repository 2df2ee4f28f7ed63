/*
 * One static dictionary per process maps an account string to its CookieContainer. Entries stay
 * until some caller removes them.
 */
using System.Collections.Generic;
using System.Net;

namespace DataService
{
    /// <summary>
    /// 已登录厂商系统的会话，按登录帐号存放
    /// </summary>
    public class VCache
    {
        public static Dictionary<string, CookieContainer> DicCC = new Dictionary<string, CookieContainer>();
    }
}
