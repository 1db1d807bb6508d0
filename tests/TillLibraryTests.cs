/*
 * Tests the till library against a loopback agent run by the test. Exchange hands chosen byte
 * writes to that agent and returns what Processor.ProcessTransaction made of them, and Frame
 * builds the length-prefixed, 0x03-terminated answers those writes carry. The tests cover split
 * answers, two frames in one write, and amounts written under a comma culture.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TALVITRO.TransactionAPI;
using TALVITRO.TransactionAPI.Context;
using Xunit;

namespace TALVITRO.Tests
{
    public class TillLibraryTests
    {
        private static byte[] Frame(string pText)
        {
            // Two header bytes and the trailing 0x03 add 3, and the header holds the total length,
            // trailer included, high byte first. For example, a 4033-character text gives 4036
            // bytes, so the header is 15 then 196.
            var bytes = new byte[pText.Length + 3];
            bytes[0] = (byte)(bytes.Length / 256);
            bytes[1] = (byte)(bytes.Length % 256);
            Encoding.ASCII.GetBytes(pText, 0, pText.Length, bytes, 2);
            bytes[bytes.Length - 1] = 0x03;
            return bytes;
        }

        /// <summary>
        /// An agent of the test's own answers each connection with its writes, a pause between
        /// them, and keeps the connection open until the till closes it.
        /// </summary>
        private static TransactionResult Exchange(params byte[][] pWrites)
        {
            // Port 0 lets the system pick a free port, which is read back below for the settings.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (var socket = listener.AcceptSocket())
                {
                    var buffer = new byte[1024];
                    // The agent reads the till's request until a received buffer holds 0x03, and
                    // only then writes any answer.
                    while (socket.Receive(buffer) > 0 && Array.IndexOf(buffer, (byte)0x03) < 0) { }
                    foreach (var write in pWrites)
                    {
                        socket.Send(write);
                        // The pause makes each write arrive on its own, so the till sees the
                        // answer in separate pieces.
                        Thread.Sleep(200);
                    }
                    while (socket.Receive(buffer) > 0) { }
                }
            }) { IsBackground = true }.Start();
            var settings = new ConfigurationApiSettings { IPAddress = "127.0.0.1", TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port, ConnectionTimeOut = 5 };
            try
            {
                return new Processor(settings, new NoLog()).ProcessTransaction(new TransactionContext { ProccesCode = "650000", Amount = 1m });
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void AnswerInPiecesOrFollowedByAnotherFrameIsRead()
        {
            var large = Frame("ResponseCode:00|ResponseMessage:" + new string('x', 4000) + "|");
            // The 1000-byte first piece holds the header but not all 4036 bytes, so the till must
            // keep reading up to the stated length.
            var pieces = Exchange(large.Take(1000).ToArray(), large.Skip(1000).ToArray());
            Assert.Equal("00", pieces.ResponseCode);
            Assert.Equal(4000, pieces.ResponseMessage.Length);

            // The expected values come from the second frame, and the colon inside its message
            // must stay part of the value.
            var two = Exchange(Frame("ResponseCode:05|").Concat(Frame("ResponseCode:00|ResponseMessage:Aplicado 10:30|")).ToArray());
            Assert.Equal("00", two.ResponseCode);
            Assert.Equal("Aplicado 10:30", two.ResponseMessage);
        }

        [Fact]
        public void AmountsAreWrittenWithADotInAnyCulture()
        {
            // es-ES writes decimals with a comma by default, so the dotted text shows that amounts
            // are written with a dot regardless of culture.
            Support.InCulture("es-ES", () => Assert.Contains("|Amount:12.50|AdditionalAmount:0.5|", new TransactionContext { Amount = 12.50m, AdditionalAmount = 0.5m }.ToString()));
        }
    }
}
