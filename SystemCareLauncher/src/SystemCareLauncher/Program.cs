/*
 * Launches an application, first by asking a service client to start it and, if that call throws
 * or returns false, by running an executable under Program Files through cmd.exe and waiting for
 * it. The /Startup argument switches the service call to its minimized variant. The process exit
 * code reports the outcome: 0 on success, 1 after a nonzero direct run, 101 if the direct start
 * throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SystemCareLauncher
{
    class Program
    {
        static void Main(string[] args)
        {
            bool success = false;
            bool startMinimized = false;
            string extraParameters = "";

            
            //Check for special arguments:
            for (int i = 0; i != args.Length; ++i)
            {
                // The comparison is exact and case-sensitive, so /startup is ignored.
                if (args[i] == "/Startup")
                {
                    startMinimized = true;
                }
            }


            // Any exception from creating the client or from the call is caught and logged,
            // leaving success false so the direct start below runs.
            try
            {
                //Try to start SC through the service:
                SystemCareServiceReference.InitServiceClient client = new SystemCareServiceReference.InitServiceClient();

                if (startMinimized)
                {
                    logConsoleAndLog("Sending service message to start minimized;");
                    success = client.StartSCMinimized();
                    logConsoleAndLog("Message sent with result = " + success.ToString());
                }
                else
                {
                    logConsoleAndLog("Sending service message to regular start;");
                    success = client.StartSC();
                    logConsoleAndLog("Message sent with result = " + success.ToString());
                }
            }
            catch (Exception ex)
            {
                logConsoleAndLog("Erro: o evento agendado não pode ser iniciado. Tentando execução direta... - descrição: " + ex.ToString());
            }

            // Reached both when the service call threw and when it returned false.
            if (!success)
            {
                logConsoleAndLog("Não foi possível contatar o serviço. Tentando execução direta...");
                try
                {
                    //As it went wrong let's just point to SystemCare executable
                    ProcessStartInfo startInfo = new ProcessStartInfo();

                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.FileName = "cmd.exe";

                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sollelor", "SystemCare");
                    // The path is quoted so the space in Program Files stays one argument;
                    // extraParameters is only ever empty here.
                    startInfo.Arguments = "/C \"" + Path.Combine(path, "systemCare.exe") + "\" " + extraParameters;

                    int exitCode = 1;
                    // cmd /C returns the exit code of the program it ran, so 0 here means the
                    // executable itself returned 0.
                    using (Process process = Process.Start(startInfo))
                    {
                        process.WaitForExit();
                        exitCode = process.ExitCode;
                    }

                    if (exitCode == 0)
                    {
                        success = true;
                        // This exit ends the process at once, so the final exit below is skipped.
                        Environment.Exit(0);
                    }
                    else
                    {
                        logConsoleAndLog("Erro: Não foi possível executar diretamente a aplicação ...");
                        // The two pauses keep the message on screen for about four seconds before
                        // exiting with 1.
                        Thread.Sleep(2000);
                        Thread.Sleep(2000);
                    }
                }
                catch 
                {
                    logConsoleAndLog("Erro interno: Não foi possível executar a aplicação ...");
                    Thread.Sleep(2000);
                    // Any exception while starting or waiting on the process exits with the
                    // distinct code 101.
                    Environment.Exit(101);
                }
            }
            // A failed fallback exits with 1, so callers can tell it from success by exit code.
            Environment.Exit(success ? 0 : 1);
        }

        /// <summary>
        /// Writes only to the console, not to an event log.
        /// </summary>
        private static void logConsoleAndLog(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
