using System;
using System.IO;
using System.Net;
using System.Text;
using TorreRel.Net.Web;

namespace TestProgram
{
    /// <summary>
    /// Usage: TestProgram.exe restart port1 port2
    /// Starts a web host on each port, stops and starts both again three times, writes "started" and
    /// serves "restarted" at / until a line is read; exit code 0 means the process lived through it.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            WebHostAsync[] hosts = { new WebHostAsync(IPAddress.Loopback, int.Parse(args[1])), new WebHostAsync(IPAddress.Loopback, int.Parse(args[2])) };
            foreach(WebHostAsync host in hosts) {
                host.DefaultPage = new WebContentDynamic("/index", r => new DynamicContent { ContentStream = new MemoryStream(Encoding.UTF8.GetBytes("restarted")), ContentMimeType = "text/plain" });
                host.Start();
            }
            for(int i = 0; i < 3; i++)
                foreach(WebHostAsync host in hosts) {
                    host.Stop();
                    host.Start();
                }
            Console.WriteLine("started");
            Console.ReadLine();
            foreach(WebHostAsync host in hosts)
                host.Stop();
            System.Threading.Thread.Sleep(500);
            return 0;
        }
    }
}
