// Stand-in for the invoice platform's SDK client: POSTs the JSON content to the open API, with the other values
// as request headers, and returns the response body; any failure throws NNException.
using System;
using System.Net;
using System.Text;

namespace NuonuoSDK
{
    public class NNException : Exception
    {
        public NNException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class NNOpenSDK
    {
        public static string sendPostSyncRequest(string url, string senid, string appKey, string appSecret, string token, string taxnum, string method, string content)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json;charset=UTF-8";
                    client.Headers["senid"] = senid;
                    client.Headers["appKey"] = appKey;
                    client.Headers["appSecret"] = appSecret;
                    client.Headers["accessToken"] = token;
                    client.Headers["userTax"] = taxnum;
                    client.Headers["method"] = method;
                    return client.UploadString(url, content);
                }
            }
            catch (Exception ex)
            {
                throw new NNException(ex.Message, ex);
            }
        }
    }
}
