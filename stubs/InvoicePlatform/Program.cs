// Stand-in for the invoice platform's server: listens on 127.0.0.1 at the port of its config.
using System;
using System.Configuration;
using System.Threading;

namespace InvoicePlatform
{
    class Program
    {
        static void Main()
        {
            string prefix = "http://127.0.0.1:" + ConfigurationManager.AppSettings["port"] + "/";
            new PlatformServer(prefix).Start();
            Console.WriteLine("invoice platform stand-in on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
