using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TALVITRO.TransactionAPI;
using TALVITRO.TransactionAPI.Context;
using Xunit;

namespace TALVITRO.Tests
{
    /// <summary>
    /// The stand-in hosts and the agent, started the README's way from the build output.
    /// </summary>
    public class RunningAgent : IDisposable
    {
        public const int AgentPort = 7800, TalvitroPort = 7801;
        /// <summary>
        /// The log the agent writes. WritingTheConfigurationReloadsIt reads it and finds the Config
        /// folder next to its Log folder.
        /// </summary>
        public static readonly string AgentLog = Path.Combine(Support.Root, "004_TALVITROProcessorAgent/bin/Debug/net48/Log/ProcessorAgent.log");

        public RunningAgent()
        {
            Stop("/tmp/TALVITRO.ProcessorAgent.lock");
            Stop("/tmp/TALVITRO.StandInHosts.pid");
            Start(String.Empty);
            WaitForPort(AgentPort);
            WaitForPort(TalvitroPort);
        }

        public static void Start(string pArguments)
        {
            // Waits only for the script to return; readiness is checked separately with
            // WaitForPort.
            using (var start = Process.Start(new ProcessStartInfo("sh", Path.Combine(Support.Root, "start.sh") + " " + pArguments) { UseShellExecute = false }))
                start.WaitForExit();
        }

        /// <summary>
        /// SIGTERM, which mono-service answers by stopping the service and dropping its lock.
        /// </summary>
        public static void Stop(string pPidFile)
        {
            string pid = File.Exists(pPidFile) ? File.ReadAllText(pPidFile).Trim() : String.Empty;
            // A missing or empty pid file, or a process already gone, leaves nothing to stop.
            if (pid.Length == 0 || !Directory.Exists("/proc/" + pid))
                return;
            using (var kill = Process.Start(new ProcessStartInfo("kill", pid) { UseShellExecute = false }))
                kill.WaitForExit();
            // Polls every 100 ms for up to about 10 s until the process has no /proc entry or
            // shows as a zombie. A zombie counts as stopped, since it only waits to be reaped.
            for (int i = 0; i < 100 && File.Exists("/proc/" + pid + "/status") && !File.ReadAllText("/proc/" + pid + "/status").Contains("zombie"); i++)
                Thread.Sleep(100);
        }

        public static void WaitForPort(int pPort)
        {
            // Up to 300 tries 100 ms apart, about 30 s in all; each test connection is closed at
            // once.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", pPort))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("Nadie escucha en el puerto " + pPort);
        }

        public void Dispose()
        {
            Stop("/tmp/TALVITRO.ProcessorAgent.lock");
            Stop("/tmp/TALVITRO.StandInHosts.pid");
        }
    }

    public class AgentTests : IClassFixture<RunningAgent>
    {
        private static TransactionResult Send(int pPort, string pCode, decimal pAmount, params string[] pPrivateData)
        {
            // Reference and NoTicket are fixed. Each extra argument is Name:Value split on every
            // colon, so a value keeps only the text up to a second colon.
            var context = new TransactionContext { ProccesCode = pCode, Reference = "123456", NoTicket = 5, Amount = pAmount, PrivateData = new Dictionary<string, string>() };
            foreach (string item in pPrivateData)
                context.PrivateData.Add(item.Split(':')[0], item.Split(':')[1]);
            var settings = new ConfigurationApiSettings { IPAddress = "127.0.0.1", TcpPort = pPort, ConnectionTimeOut = 30 };
            return new Processor(settings, new NoLog()).ProcessTransaction(context);
        }

        private static TransactionResult Send(string pCode, decimal pAmount, params string[] pPrivateData)
        {
            return Send(RunningAgent.AgentPort, pCode, pAmount, pPrivateData);
        }

        [Fact]
        public void TalvitroPaymentIsApproved()
        {
            var result = Send("650000", 12.50m, "Servicio:LUZ");

            Assert.Equal("00", result.ResponseCode);
            Assert.Equal("Autorizado", result.ResponseCodeDescription);
            Assert.Matches("^[0-9]{6}$", result.NoAutorization);
            Assert.Equal("1001", result.AditionalData["No. Agente"]);
            Assert.Matches("^[0-9]{8}$", result.AditionalData["Id TX"]);
            Assert.Contains("12.50", result.AditionalData["Monto"]);
        }

        [Fact]
        public void PaymentSkuComesFromTheActiveProductOfTheTillsParameters()
        {
            Assert.Equal("Pago del SKU 7500000000028000 aplicado", Send("650000", 30m, "Servicio:AGUA").ResponseMessage);
            Assert.Equal("111", Send("650000", 30m, "Servicio:GAS").ResponseCode);
            Assert.Equal("111", Send("650000", 30m).ResponseCode);
        }

        [Fact]
        public void PaymentWithTheHostStoppedGives105()
        {
            RunningAgent.Stop("/tmp/TALVITRO.StandInHosts.pid");
            try
            {
                Assert.Equal("105", Send("650000", 12.50m, "Servicio:LUZ").ResponseCode);
            }
            finally
            {
                // Restarted in finally, so a failed assertion does not leave later tests without
                // hosts.
                RunningAgent.Start("hosts");
                RunningAgent.WaitForPort(RunningAgent.TalvitroPort);
            }
        }

        /// <summary>
        /// A host that takes the connections and answers neither the payment nor the query leaves
        /// a reversal pending, and bank sales wait for the reversal batch.
        /// </summary>
        [Fact]
        public void BankSaleWaitsWhileAReversalIsPending()
        {
            Assert.Equal("102", Send("000000", 100m).ResponseCode);

            RunningAgent.Stop("/tmp/TALVITRO.StandInHosts.pid");
            var silentHost = new TcpListener(IPAddress.Loopback, RunningAgent.TalvitroPort);
            silentHost.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            silentHost.Start();
            try
            {
                Assert.Equal("108", Send("650000", 12.50m, "Servicio:LUZ").ResponseCode);
            }
            finally
            {
                silentHost.Stop();
                RunningAgent.Start("hosts");
                RunningAgent.WaitForPort(RunningAgent.TalvitroPort);
            }
            // The host is back, but a reversal is still pending, so the sale gives 109 at first.
            Assert.Equal("109", Send("000000", 100m).ResponseCode);

            string code = null;
            // Polls once a second for up to about 40 s until the code is no longer 109.
            for (int i = 0; i < 40 && (code = Send("000000", 100m).ResponseCode) == "109"; i++)
                Thread.Sleep(1000);
            Assert.Equal("102", code);
        }

        [Fact]
        public void TerminalOperationsAreServedAndOtherCodesRefused()
        {
            Assert.Equal("102", Send("0644", 0m, "Message:Hola").ResponseCode);

            var refused = Send("0999", 0m);
            Assert.Equal("99", refused.ResponseCode);
            Assert.Equal("ProccesCode - No Found", refused.ResponseMessage);
        }

        [Fact]
        public void WritingTheConfigurationReloadsIt()
        {
            // Config.xml sits in the Config folder beside the Log folder of the build output.
            string config = Path.Combine(Path.GetDirectoryName(RunningAgent.AgentLog), "../Config/Config.xml");
            string original = File.ReadAllText(config);
            try
            {
                // Changes only the Version attribute and waits for the agent to log the new
                // version, which shows it has reloaded the file.
                WriteAndWaitForReload(config, original.Replace("Version=\"1.0\"", "Version=\"1.0-recarga\""), "versión:1.0-recarga");
            }
            finally
            {
                // Restores the file and waits for that reload even when the first step failed, so
                // later tests run on the shipped configuration.
                WriteAndWaitForReload(config, original, "versión:1.0");
            }

            Assert.Equal("00", Send("650000", 12.50m, "Servicio:LUZ").ResponseCode);
        }

        private static void WriteAndWaitForReload(string pConfig, string pContent, string pLogLine)
        {
            // Only log text written after this point is searched, so a line from an earlier reload
            // does not count.
            long logged = new FileInfo(RunningAgent.AgentLog).Length;
            File.WriteAllText(pConfig, pContent);
            for (int i = 0; i < 300; i++)
            {
                // FileShare.ReadWrite keeps the open from failing while another process has the
                // log open for writing.
                using (var log = new FileStream(RunningAgent.AgentLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    log.Position = logged;
                    // TrimEnd drops a trailing carriage return. EndsWith keeps versión:1.0 from
                    // matching a line that ends in versión:1.0-recarga.
                    if (new StreamReader(log).ReadToEnd().Split('\n').Any(line => line.TrimEnd().EndsWith(pLogLine)))
                        return;
                }
                Thread.Sleep(100);
            }
            // Reached after about 30 s without the expected line.
            Assert.Fail("El log no muestra " + pLogLine);
        }

        [Fact]
        public void TillWithNoAgentGets112()
        {
            // Sends to the port that Support.FreePort gives instead of the agent's port, and
            // expects 112.
            Assert.Equal("112", Send(Support.FreePort(), "650000", 12.50m).ResponseCode);
        }
    }
}
