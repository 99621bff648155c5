/*
 * Sends a UTF-8 form-encoded POST and returns the trimmed reply body through the ref parameter.
 * The request, the reply and any error are logged under the terminal tags A-A, B-B and C-C.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;

using MiriLin.Utils;

namespace PosProcLibrary.Utils
{
    class HttpUtils
    {
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        #region 向主机请求数据 [post]
        /// <summary>
        /// 向主机请求数据
        /// </summary>
        public static bool PostTrans(string url, string data, ref string response)
        {
            try
            {
                CommonUtils.WriteLog("接口请求数据" + data, "A-A");

                byte[] buffer = Encoding.UTF8.GetBytes(data);

                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    // The callback is set on ServicePointManager, so it applies to every HTTPS
                    // request in the process from then on; it accepts a certificate only when
                    // there are no policy errors.
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);  //实现验证服务器端证书  
                }

                WebRequest request = WebRequest.Create(new Uri(url));

                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";//统一声明为utf-8编码
                request.ContentLength = buffer.Length;

                //超时时间
                request.Timeout = 60000;

                using (Stream webStream = request.GetRequestStream())
                {
                    webStream.Write(buffer, 0, buffer.Length);
                }
                using (var webResponse = request.GetResponse())
                using (var streamReader = new StreamReader(webResponse.GetResponseStream()))
                {
                    response = streamReader.ReadToEnd().Trim();
                }

                CommonUtils.WriteLog(url + "接口返回数据：" + response, "B-B");

                return true;
            }
            catch (Exception ex)
            {
                // After a failure, response holds error text rather than a reply, so callers must
                // check the return value first; a non-success HTTP status also lands here as a
                // WebException.
                response = "访问失败：" + ex.Message;
                CommonUtils.WriteLog("接口异常:" + response, "C-C");

                return false;
            }
        }
        #endregion
    }
}
