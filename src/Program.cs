/*
 * Registers a Windows service through a batch script, unless the first command-line argument
 * contains "service", then runs the agent's start script and waits for it to finish. Each script
 * runs through cmd.exe, and its output, errors and exit code are printed to the console. After the
 * start script exits, a lock file counts as a close request: the service is uninstalled and the
 * file deleted. All paths are relative to the current working directory.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;

namespace KProxyAgent
{
    class Program
    {
        private static bool s_bIsService = false;
        private static string s_strClosedFile = ".\\\\kpagent\\\\closed.lock";

        /// <summary>
        /// Blocks until the cmd.exe child exits and returns only its standard output.
        /// </summary>
        private static string ExecuteCommand(string command)
        {
            int ExitCode;
            ProcessStartInfo ProcessInfo;
            Process Process;

            ProcessInfo = new ProcessStartInfo("cmd.exe", "/c \"" + command + "\"");
            ProcessInfo.CreateNoWindow = true;
            ProcessInfo.UseShellExecute = false;
            ProcessInfo.RedirectStandardError = true;
            ProcessInfo.RedirectStandardOutput = true;

            Process = Process.Start(ProcessInfo);
            // Stderr is drained asynchronously while stdout is read, so neither full pipe buffer
            // can stall the child.
            Task<string> errorTask = Process.StandardError.ReadToEndAsync();
            string output = Process.StandardOutput.ReadToEnd();
            Process.WaitForExit();

            string error = errorTask.Result;
            ExitCode = Process.ExitCode;

            Console.WriteLine("output>>" + (String.IsNullOrEmpty(output) ? "(none)" : output));
            Console.WriteLine("error>>" + (String.IsNullOrEmpty(error) ? "(none)" : error));
            Console.WriteLine("ExitCode: " + ExitCode.ToString(), "ExecuteCommand");
            Process.Close();

            return output;
        }

        static void installService()
        {
            ExecuteCommand(".\\service\\installservice.bat");
        }

        static void uninstallService()
        {
            ExecuteCommand(".\\service\\uninstallservice.bat");
        }

        static bool checkClosedFlag()
        {
            return File.Exists(s_strClosedFile);
        }

        static void deleteClosedFlag()
        {
            File.Delete(s_strClosedFile);
        }

        static void startKProxyAgent()
        {
            ExecuteCommand(".\\bin\\start.bat");
        }

        static bool isService()
        {
            // Index 0 is the executable path, so index 1 is the first real argument; the substring
            // test also accepts values like "--service".
            string[] args = System.Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                if (args[1].Contains("service"))
                    return true;
            }

            return false;
        }

        static void Main()
        {
            s_bIsService = isService();

            if (!s_bIsService)
            {
                // 기본 서버를 서비스에 등록한다.
                installService();
            }
            
            // This returns only after start.bat exits, so the flag check below sees any lock file
            // it left.
            startKProxyAgent();
            
            // 만약 이 파일이 존재할 경우, 프로세스 종료를 의미하므로 서비스를 삭제한다.
            if (checkClosedFlag())
            {   
                uninstallService();
                deleteClosedFlag();
            }
        }
    }
}
