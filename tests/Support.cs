using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Serialization;
using TALVITRO.CommonLibrary.Configuration;
using Trx.Messaging.Iso8583;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TALVITRO.Tests
{
    static class Support
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Support).Assembly.Location), "../../../.."));

        /// <summary>
        /// The agent's settings as the shipped Config.xml gives them, made the process's singleton
        /// (its constructor reads files beside the entry assembly).
        /// </summary>
        public static ConfigurationAgentSettings Settings()
        {
            Config config;
            using (var reader = File.OpenRead(Path.Combine(Root, "004_TALVITROProcessorAgent/Config/Config.xml")))
                config = (Config)new XmlSerializer(typeof(Config)).Deserialize(reader);
            var settings = (ConfigurationAgentSettings)FormatterServices.GetUninitializedObject(typeof(ConfigurationAgentSettings));
            var agent = config.AgentSettings;
            settings.config = config;
            settings.PinpadTimeOut = int.Parse(agent.PinpadTimeOut);
            settings.TALVITROIp = settings.AdquirenteIp = "127.0.0.1";
            settings.TALVITROSendTimeOut = settings.TALVITROReceiveTimeOut = 1000;
            settings.AdquirenteSendTimeOut = settings.AdquirenteReceiveTimeOut = 1000;
            settings.NoAgente = agent.NoAgente;
            settings.NoAfiliacion = agent.NoAfiliacion;
            settings.Operdaor = agent.Operdaor;
            settings.IdTerminal = agent.IdTerminal;
            settings.Tienda = agent.Tienda;
            settings.Grupo = agent.Grupo;
            settings.InternationalID = agent.InternationalID;
            settings.NameSpaceCommand = agent.NameSpaceCommand;
            settings.ListProducts = ConfigProducts.GetProductsList(Path.Combine(Root, "004_TALVITROProcessorAgent/Config/Products.xml"));
            typeof(ConfigurationAgentSettings).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, settings);
            return settings;
        }

        /// <summary>
        /// Runs pAction under the culture named, as on a machine with those regional settings.
        /// </summary>
        public static void InCulture(string pName, Action pAction)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(pName);
            try
            {
                pAction();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// A port on 127.0.0.1 where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// The till's log, silent.
    /// </summary>
    class NoLog : TALVITRO.TransactionAPI.Helpers.ILog
    {
        public void LogInfo(string pString) { }
        public void LogError(string pString) { }
        public void LogWarning(string pString) { }
    }

    /// <summary>
    /// A host of the test's own on 127.0.0.1: reads each request in the wire form and answers it
    /// with Reply, or keeps silent while Reply gives null.
    /// </summary>
    class FakeHost : IDisposable
    {
        private readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<Iso8583Message> Requests = new List<Iso8583Message>();
        public Func<Iso8583Message, Iso8583Message> Reply;

        public FakeHost(Func<Iso8583Message, Iso8583Message> pReply)
        {
            Reply = pReply;
            _Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_Listener.LocalEndpoint).Port; } }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var stream = new NetworkStream(_Listener.AcceptSocket(), true))
                    {
                        var header = Read(stream, 2);
                        var request = Iso8583Message.Parse(Read(stream, header[0] * 256 + header[1]));
                        lock (Requests) Requests.Add(request);
                        var reply = Reply(request);
                        if (reply == null)
                            continue;
                        var bytes = reply.GetBytes();
                        stream.Write(new[] { (byte)(bytes.Length / 256), (byte)(bytes.Length % 256) }, 0, 2);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Read(new byte[1], 0, 1);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static byte[] Read(Stream pStream, int pCount)
        {
            var buffer = new byte[pCount];
            for (int read = 0, n; read < pCount; read += n)
                if ((n = pStream.Read(buffer, read, pCount - read)) == 0)
                    throw new IOException();
            return buffer;
        }

        public void Dispose()
        {
            _Listener.Stop();
        }
    }
}
