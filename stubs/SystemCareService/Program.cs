// Stand-in for SystemCareService, the Windows service that SystemCareLauncher calls. It hosts
// IInitService on BasicHttpBinding at the address in its App.config; StartSC and StartSCMinimized
// start the command named there (adding /Minimized for the minimized start) and answer whether it started.
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;

namespace SystemCareService
{
    [ServiceContract(Namespace = "http://SystemCareService.Service")]
    public interface IInitService
    {
        [OperationContract]
        bool StartSC();

        [OperationContract]
        bool StartSCMinimized();
    }

    public class InitService : IInitService
    {
        public bool StartSC() => Start("");

        public bool StartSCMinimized() => Start(" /Minimized");

        private static bool Start(string extraArguments)
        {
            var settings = ConfigurationManager.AppSettings;
            var startInfo = new ProcessStartInfo(settings["Command"], settings["Arguments"] + extraArguments) { UseShellExecute = false };
            try
            {
                using (Process.Start(startInfo)) { }
                Console.WriteLine("Started: " + startInfo.FileName + " " + startInfo.Arguments);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not start " + startInfo.FileName + ": " + ex.Message);
                return false;
            }
        }
    }

    static class Program
    {
        static void Main()
        {
            using (var host = new ServiceHost(typeof(InitService)))
            {
                host.Open();
                Console.WriteLine("SystemCare service stand-in listening at " + host.Description.Endpoints[0].Address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
