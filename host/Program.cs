/*
 * Serves the invoice handlers over HTTP one request at a time. Main binds an HttpListener to the
 * configured prefix and loops forever. Handle picks a handler by the last path segment, feeds it
 * the body parsed as JSON, and wraps its answer as result, data and msgInfo. Every handler shares
 * one out-parameter signature, so the host needs no knowledge of their payloads.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using CommonService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorvaVo.Proc;

namespace Host
{
    /// <summary>
    /// 开票服务宿主：POST …/invoice/{scan|KJFP|CancelFP|QueryFP}，JSON入参交给PosProc对应的处理方法
    /// </summary>
    class Program
    {
        delegate bool Handler(object reqObj, out object resObj, out MsgInfo msgInfo);

        /// <summary>
        /// Lookup is case-sensitive, so a path ending in kjfp gets 404.
        /// </summary>
        static readonly Dictionary<string, Handler> Handlers = new Dictionary<string, Handler>
        {
            { "scan", PosProc.General },
            { "KJFP", PosProc.KJFP },
            { "CancelFP", PosProc.CancelFP },
            { "QueryFP", PosProc.QueryFP },
        };

        static void Main()
        {
            // The fallback binds only the loopback address; HttpListener requires a prefix that
            // ends in a slash.
            string prefix = ConfigurationManager.AppSettings["prefix"] ?? "http://127.0.0.1:8016/invoice/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            while (true)
            {
                Handle(listener.GetContext());
            }
        }

        static void Handle(HttpListenerContext context)
        {
            int status = 200;
            string body;
            try
            {
                string[] segments = context.Request.Url.Segments;
                Handler handler;
                // Segments keep their trailing slash, hence the Trim: /invoice/KJFP/ still yields
                // KJFP. A request that is not a POST, or that names an unknown handler, gets 404
                // before the body is read.
                if (context.Request.HttpMethod != "POST" || !Handlers.TryGetValue(segments[segments.Length - 1].Trim('/'), out handler))
                {
                    status = 404;
                    body = JsonConvert.SerializeObject(new { error = "not found" });
                }
                else
                {
                    string json;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        json = reader.ReadToEnd();
                    }
                    object resObj;
                    MsgInfo msgInfo;
                    // A body that is not a JSON object throws here and becomes a 500. A handler
                    // that returns false still gets a 200, with result false in the body.
                    bool result = handler(JObject.Parse(json), out resObj, out msgInfo);
                    body = JsonConvert.SerializeObject(new { result, data = resObj, msgInfo });
                }
            }
            catch (Exception ex)
            {
                status = 500;
                body = JsonConvert.SerializeObject(new { error = ex.Message });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
