// Stand-in for the card acquirer and the TALVITRO payments host (servers that cannot be had
// here). Listens on 127.0.0.1 on the TALVITRO and acquirer ports of the shipped Config.xml (or
// those given as arguments) and answers each ISO 8583 request, framed by two length bytes, from
// its content.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Trx.Messaging.Iso8583;

namespace TALVITRO.StandInHosts
{
    class Program
    {
        private static readonly int[] EchoedFields = { 3, 4, 7, 11, 12, 13, 37, 41, 42 };
        private static int _TransactionId;

        static void Main(string[] args)
        {
            int talvitroPort = args.Length > 0 ? int.Parse(args[0]) : 7801;
            int acquirerPort = args.Length > 1 ? int.Parse(args[1]) : 7802;
            Listen(acquirerPort, false);
            Listen(talvitroPort, true);
            Console.WriteLine("Hosts de prueba: TALVITRO en 127.0.0.1:{0}, adquirente en 127.0.0.1:{1}", talvitroPort, acquirerPort);
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Listen(int pPort, bool pIsTALVITRO)
        {
            var listener = new TcpListener(IPAddress.Loopback, pPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Socket client = listener.AcceptSocket();
                    new Thread(() => Serve(client, pIsTALVITRO)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void Serve(Socket pClient, bool pIsTALVITRO)
        {
            using (var stream = new NetworkStream(pClient, true))
            {
                try
                {
                    byte[] header;
                    while ((header = Read(stream, 2)) != null)
                    {
                        Iso8583Message request = Iso8583Message.Parse(Read(stream, header[0] * 256 + header[1]));
                        byte[] reply = Answer(request, pIsTALVITRO).GetBytes();
                        stream.Write(new[] { (byte)(reply.Length / 256), (byte)(reply.Length % 256) }, 0, 2);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Conexion terminada: {0}", ex.Message);
                }
            }
        }

        private static Iso8583Message Answer(Iso8583Message pRequest, bool pIsTALVITRO)
        {
            var response = new Iso8583Message(pRequest.MessageTypeIdentifier + 10);
            foreach (int field in EchoedFields)
                if (pRequest.Fields.Contains(field))
                    response.Fields.Add(field, pRequest.Fields[field].Value);

            bool agent = pRequest.Fields.Contains(42) || pRequest.Fields.Contains(32);
            bool amount = pRequest.Fields.Contains(4) && long.Parse((string)pRequest.Fields[4].Value) > 0;
            string responseCode = pRequest.MessageTypeIdentifier == 800 || (agent && amount) ? "00" : "13";
            response.Fields.Add(39, responseCode);

            string time = DateTime.Now.ToString("HHmmss");
            long stan = pRequest.Fields.Contains(11) ? long.Parse((string)pRequest.Fields[11].Value) : 0;
            response.Fields.Add(38, ((stan * 7919 + long.Parse(time)) % 1000000).ToString("D6"));

            if (pIsTALVITRO)
            {
                response.Fields.Add(72, Interlocked.Increment(ref _TransactionId).ToString("D8"));
                string sku = pRequest.Fields.Contains(102) ? (string)pRequest.Fields[102].Value : String.Empty;
                response.Fields.Add(125, String.Format("Pago del SKU {0} {1}", sku, responseCode == "00" ? "aplicado" : "rechazado"));
            }
            Console.WriteLine("{0} {1:D4} -> {2:D4} 39={3}", pIsTALVITRO ? "TALVITRO" : "Adquirente", pRequest.MessageTypeIdentifier, response.MessageTypeIdentifier, responseCode);
            return response;
        }

        private static byte[] Read(NetworkStream pStream, int pCount)
        {
            var buffer = new byte[pCount];
            int read = 0;
            while (read < pCount)
            {
                int received = pStream.Read(buffer, read, pCount - read);
                if (received == 0)
                    return null;
                read += received;
            }
            return buffer;
        }
    }
}
