/*
 * Tests that run the built launcher under mono in a new temp folder and check its captured
 * standard output and the service file it leaves behind. The constructor copies the bin and
 * service files into that folder. Run starts the process there with stubs first on PATH and TMPDIR
 * set to the folder. The expected strings come from AgentLine and ServiceFile, which both depend
 * on the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace KProxyAgent.Tests
{
    // Runs the built launcher under mono as the README starts it, in a fresh install folder.
    public class ProgramTests
    {
        private static readonly string s_strRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// Initialized once per instance, and xUnit makes a new instance for each test, so every
        /// test gets its own empty folder.
        /// </summary>
        private readonly string m_strFolder = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            foreach (string dir in new[] { "bin", "service" })
            {
                Directory.CreateDirectory(Path.Combine(m_strFolder, dir));
                // Only top-level files are copied; subfolders are not.
                foreach (string file in Directory.GetFiles(Path.Combine(s_strRoot, dir)))
                    File.Copy(file, Path.Combine(m_strFolder, dir, Path.GetFileName(file)));
            }
        }

        private string AgentLine => "output>>agent ran in " + m_strFolder;
        private string ServiceFile => Path.Combine(m_strFolder, "services", "KProxyAgent");

        private string Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono") { WorkingDirectory = m_strFolder, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(s_strRoot, "src/bin/Debug/net48/KProxyAgent.exe"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // Programs the launcher finds through PATH are looked up in stubs before the system
            // directories.
            info.Environment["PATH"] = Path.Combine(s_strRoot, "stubs") + ":" + info.Environment["PATH"];
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["TMPDIR"] = m_strFolder;
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit so a full pipe cannot block the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void ServiceStartRunsOnlyTheAgent()
        {
            // An exact match, so any extra output lines make this test fail.
            Assert.Equal(AgentLine + "\n\nerror>>(none)\nExitCode: 0\n", Run("service"));
        }

        [Fact]
        public void FirstStartRegistersTheServiceAndASecondReportsIt()
        {
            Assert.Contains(AgentLine, Run());
            Assert.Contains("KProxyAgent.exe service", File.ReadAllText(ServiceFile));
            string output = Run();
            Assert.Contains("error>>service KProxyAgent exists already\n\nExitCode: 1\n", output);
            Assert.Contains(AgentLine, output);
        }

        [Fact]
        public void ClosedFlagRemovesTheServiceAndTheFlag()
        {
            string flag = Path.Combine(m_strFolder, "kpagent", "closed.lock");
            Run();
            Assert.True(File.Exists(ServiceFile));
            Directory.CreateDirectory(Path.GetDirectoryName(flag));
            // Dispose closes the handle so only an empty file remains for the launcher to delete.
            File.Create(flag).Dispose();
            Assert.Contains(AgentLine, Run("service"));
            Assert.False(File.Exists(ServiceFile));
            Assert.False(File.Exists(flag));
        }
    }
}
