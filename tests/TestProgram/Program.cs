using System;
using System.IO;
using System.Net;
using System.Text;
using TorreRel.Net.CrashReporting;
using TorreRel.Net.Web;
using TorreRel.Updates.Advanced;
using TorreRel.Updates.Automatic;

namespace TestProgram
{
    /// <summary>
    /// A program at another version than the libraries.
    /// Usage: TestProgram.exe restart port1 port2
    ///   starts a web host on each port, stops and starts both again three times, writes "started"
    ///   and serves "restarted" at / until a line is read.
    /// TestProgram.exe update updateList updatesFolder
    ///   starts the update to the newest version in the list.
    /// TestProgram.exe crash serverUrl user password
    ///   crashes, reporting to the server through CrashManager.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if(args[0] == "update") {
                AutomaticUpdates.StartUpdate(Updates.ProcessXML(File.ReadAllText(args[1])).LatestVersion, new DirectoryInfo(args[2]));
                return 0;
            }
            if(args[0] == "crash") {
                CrashManager.Server = args[1];
                CrashManager.Username = args[2];
                CrashManager.Password = args[3];
                AppDomain.CurrentDomain.UnhandledException += CrashManager.OnUnhandledException;
                throw new InvalidOperationException("The test program crashed on purpose");
            }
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
