/*
 * Sends a GET, or a form POST when postData is given, through one private method and returns the
 * response body. Cookies live in the CookieContainer passed in, so the container that GetCooKie
 * returns after a login carries the session cookie into later GetHTML and GetHTMLByPost calls.
 * HttpWebRequest raises a non-2xx status as a WebException, so such responses also come back as
 * the 请求出错： text.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace lorralor.Tools
{
    /// <summary>
    /// 模拟登录：带会话Cookie的网页请求，失败时返回错误文本（非JSON）
    /// </summary>
    public class HttpHelper_AnalogLogin
    {
        public static string GetHTML(string url, CookieContainer cc)
        {
            return request(url, null, cc);
        }

        public static string GetHTMLByPost(string url, string postData)
        {
            return request(url, postData, null);
        }

        public static string GetHTMLByPost(string url, string postData, CookieContainer cc)
        {
            return request(url, postData, cc);
        }

        /// <summary>
        /// 提交登录，返回内容放入 info，返回保存会话Cookie的容器
        /// </summary>
        public static CookieContainer GetCooKie(string url, string postData, ref string info)
        {
            CookieContainer cc = new CookieContainer();
            info = request(url, postData, cc);
            return cc;
        }

        private static string request(string url, string postData, CookieContainer cc)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // With a null container no cookies are sent, and any the server sets are dropped.
                req.CookieContainer = cc;
                // 60000 ms (60 seconds), applied to GetResponse and to GetRequestStream.
                req.Timeout = 60000;
                if (postData != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(postData);
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                    // The length counts bytes, not characters. For example, "a=中" is 3 characters
                    // but 5 bytes in UTF-8.
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                return "请求出错：" + ex.Message;
            }
        }
    }
}
