using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace WebServices.Tests
{
    /// <summary>
    /// The MSATS stand-in on a free loopback port, started as README says, for one test class.
    /// </summary>
    public sealed class StubFixture : IDisposable
    {
        public int Port { get; private set; }
        private readonly Process stub;

        public StubFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            stub = ProgramRun.Start(AppDomain.CurrentDomain.BaseDirectory, "mono", "MsatsStub.exe " + Port + " myself mypassword", true);
            // The first line says the listener is up.
            stub.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            stub.Kill();
            stub.Dispose();
        }
    }

    /// <summary>
    /// One run of a program in a folder of its own, as a user starts it: its build output, its
    /// shipped settings with the changes of the case, the folders README makes, then
    /// MONO_IOMAP=all mono name.exe.
    /// </summary>
    public sealed class ProgramRun
    {
        public string Folder { get; private set; }
        public int ExitCode { get; private set; }
        public string Log { get; private set; }

        /// <param name="settings">key, value pairs that replace the shipped ones; a null value removes the key</param>
        /// <param name="prepare">puts the case's files into the folder before the start</param>
        public static ProgramRun Run(string name, int port, Action<string> prepare, params string[] settings)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            ProgramRun run = new ProgramRun { Folder = Path.Combine(Path.GetTempPath(), "WebServices.Tests", Guid.NewGuid().ToString("N")) };
            Directory.CreateDirectory(Path.Combine(run.Folder, "Plo"));
            Directory.CreateDirectory(Path.Combine(run.Folder, "Pli", "Done"));
            Directory.CreateDirectory(Path.Combine(run.Folder, "Pli", "Error"));
            foreach (string file in new[] { name + ".exe", "Pelrenor.Web.Client.dll", "log4net.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(run.Folder, file));

            XDocument config = XDocument.Load(Path.Combine(bin, name + ".exe.config"));
            XElement appSettings = config.Root.Element("appSettings");
            Setting(appSettings, "Host", "localhost:" + port);
            for (int i = 0; i < settings.Length; i += 2)
                Setting(appSettings, settings[i], settings[i + 1]);
            config.Save(Path.Combine(run.Folder, name + ".exe.config"));

            // Mono's File.Move does not map the backslash paths, so README's folder command
            // links Pli\Done and Pli\Error to the folders.
            Wait(Start(run.Folder, "ln", "-s Pli/Done Pli\\\\Done"));
            Wait(Start(run.Folder, "ln", "-s Pli/Error Pli\\\\Error"));
            if (prepare != null)
                prepare(run.Folder);

            run.ExitCode = Wait(Start(run.Folder, "mono", name + ".exe"));
            run.Log = File.ReadAllText(Path.Combine(run.Folder, name + ".log"));
            return run;
        }

        public string[] Files(string folder)
        {
            return Directory.GetFiles(Path.Combine(Folder, folder)).Select(Path.GetFileName).OrderBy(file => file).ToArray();
        }

        public string Text(string folder, string prefix)
        {
            return File.ReadAllText(Directory.GetFiles(Path.Combine(Folder, folder), prefix + "*").Single());
        }

        internal static Process Start(string folder, string fileName, string arguments, bool readOutput = false)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = readOutput };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(startInfo);
        }

        private static int Wait(Process process)
        {
            Assert.True(process.WaitForExit(60000), process.StartInfo.Arguments + " did not exit");
            return process.ExitCode;
        }

        private static void Setting(XElement appSettings, string key, string value)
        {
            XElement setting = appSettings.Elements("add").Single(add => (string)add.Attribute("key") == key);
            if (value == null)
                setting.Remove();
            else
                setting.SetAttributeValue("value", value);
        }
    }
}
