/*
 * Tests the TALVITRO and bank transaction clients against FakeHost, which answers through a
 * handler given each request and keeps every request it received. Each test points a client at the
 * host's port through _Settings and calls ProcessTransaction with a Payment context and, where
 * needed, a read result. It then checks both the fields the client wrote and how the reply was
 * mapped into the result. A handler returning null stands for a host that stays silent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TALVITRO.CommonLibrary.Client;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.ProcessorAgent;
using TALVITRO.TransactionLibrary.Communication;
using TALVITRO.TransactionLibrary.Transactions;
using Trx.Messaging.Iso8583;
using Xunit;

namespace TALVITRO.Tests
{
    public class TransactionLibraryTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so port and setting changes made by one test
        /// do not carry into the next.
        /// </summary>
        private readonly ConfigurationAgentSettings _Settings = Support.Settings();

        private static TransactionContext Payment()
        {
            return new TransactionContext
            {
                Amount = 12.50m, NoTicket = 5, Referencia = "123456", CurrencyCode = "484", ConnectionId = "9",
                SkuServicio = "7500000000011", dictionaryData = new Dictionary<string, string>()
            };
        }

        private static Iso8583Message Answer(Iso8583Message pRequest, params object[] pFields)
        {
            // Adds 10 to the request's type, so 200 is answered with 210 and 800 with 810.
            var reply = new Iso8583Message(pRequest.MessageTypeIdentifier + 10);
            // pFields alternates field number and value, so it must have an even count.
            for (int i = 0; i < pFields.Length; i += 2)
                reply.Fields.Add((int)pFields[i], pFields[i + 1]);
            return reply;
        }

        private static string Field(Iso8583Message pMessage, int pField)
        {
            // An absent field gives null instead of throwing, so asserts can compare optional
            // fields.
            return pMessage.Fields.Contains(pField) ? (string)pMessage.Fields[pField].Value : null;
        }

        [Fact]
        public void TalvitroPaymentSendsTheRequestAndMapsTheReply()
        {
            // Field 4 is echoed from the request, and the other reply fields feed the mapping
            // checked below.
            using (var host = new FakeHost(r => Answer(r, 38, "654321", 39, "00", 4, r.Fields[4].Value, 72, "123456789012345",
                110, "001Linea1=Gracias|Folio=77", 125, "Operación aplicada")))
            {
                _Settings.TALVITROPort = host.Port;
                var result = new TransactionServiceTALVITROClient(_Settings, null).ProcessTransaction(Payment(), null);

                var request = host.Requests[0];
                Assert.Equal(200, request.MessageTypeIdentifier);
                Assert.Equal("650000", Field(request, 3));
                // 12.50 is written in cents, zero-padded to 12 digits.
                Assert.Equal("000000001250", Field(request, 4));
                Assert.Equal(Field(request, 13) + Field(request, 12), Field(request, 7));
                // Field 102 is the SKU with 000 appended, and field 126 is a 0, then the reference
                // right-aligned in 40 characters, then 15 zeros.
                Assert.Equal("7500000000011000", Field(request, 102));
                Assert.Equal("0" + "123456".PadLeft(40) + "000000000000000", Field(request, 126));
                Assert.Equal("654321", result.AuthorizationNumber);
                Assert.Equal("00", result.ResponseCode);
                Assert.Equal(12.50m.ToString("C"), result.Ticket["Monto"]);
                // Only the first 12 of the 15 characters of reply field 72 reach the ticket.
                Assert.Equal("123456789012", result.Ticket["Id TX"]);
                // The leading 001 of reply field 110 belongs to no key, and the rest splits on |
                // into key=value pairs.
                Assert.Equal("Gracias", result.Ticket["Linea1"]);
                Assert.Equal("77", result.Ticket["Folio"]);
                Assert.Equal("Operación aplicada", result.ResponseMessage);
            }
        }

        [Fact]
        public void TalvitroPaymentWithoutSkuOrHostIsRefused()
        {
            var payment = Payment();
            payment.SkuServicio = null;
            // A missing SKU gives 111.
            Assert.Equal("111", new TransactionServiceTALVITROClient(_Settings, null).ProcessTransaction(payment, null).ResponseCode);

            // The test expects no host on the port from Support.FreePort, and 105 as the result.
            _Settings.TALVITROPort = Support.FreePort();
            Assert.Equal("105", new TransactionServiceTALVITROClient(_Settings, null).ProcessTransaction(Payment(), null).ResponseCode);
        }

        [Fact]
        public void TalvitroPaymentWithNoAnswerAsksTheHostAgainWithTheSameTime()
        {
            // The payment's field 102 is 7500000000011000, so only the follow-up request, whose
            // field 102 is 9990001000, gets an answer.
            using (var host = new FakeHost(r => r.Fields.Contains(102) && Field(r, 102) == "9990001000" ? Answer(r, 39, "00", 38, "111") : null))
            {
                _Settings.TALVITROPort = host.Port;
                var result = new TransactionServiceTALVITROClient(_Settings, null).ProcessTransaction(Payment(), new TransactionResult { PinpadSerialNumber = "12345678" });

                Assert.Equal("00", result.ResponseCode);
                Assert.Equal("111", result.AuthorizationNumber);
                Assert.Equal(2, host.Requests.Count);
                // The follow-up must repeat the first request's fields 7, 12, 13 and 41 exactly.
                foreach (int field in new[] { 7, 12, 13, 41 })
                    Assert.Equal(Field(host.Requests[0], field), Field(host.Requests[1], field));
                Assert.Equal("12345678", Field(host.Requests[0], 41));
            }
        }

        [Fact]
        public void TalvitroPaymentAndQueryUnansweredGive108()
        {
            using (var host = new FakeHost(r => null))
            {
                _Settings.TALVITROPort = host.Port;
                var payment = Payment();

                // With neither request answered, the client throws, but it must set 108 on the
                // context first, and the host sees two requests.
                Assert.Throws<SocketTimeoutException>(() => new TransactionServiceTALVITROClient(_Settings, null).ProcessTransaction(payment, null));
                Assert.Equal("108", payment.ResponseCode);
                Assert.Equal(2, host.Requests.Count);
            }
        }

        [Theory]
        [InlineData(typeof(TransactionServiceBankSaleClient))]
        [InlineData(typeof(TransactionServiceBankCancellationClient))]
        [InlineData(typeof(TransactionServiceBankRepaymentClient))]
        [InlineData(typeof(TransactionServiceBankTestConnectionClient))]
        public void BankClientsStopOnAFailedCommand(Type pClient)
        {
            var client = (ITransactionServiceClient)Activator.CreateInstance(pClient, _Settings, null);

            // A null read result gives 102, and a failing CodeResult is passed through as the
            // response code.
            Assert.Equal("102", client.ProcessTransaction(Payment(), null).ResponseCode);
            Assert.Equal("01", client.ProcessTransaction(Payment(), new TransactionResult { CodeResult = "01" }).ResponseCode);
        }

        [Theory]
        [InlineData(typeof(TransactionServiceBankSaleClient), "NoAgente", "107")]
        [InlineData(typeof(TransactionServiceBankSaleClient), "NoAfiliacion", "113")]
        [InlineData(typeof(TransactionServiceBankCancellationClient), "NoAgente", "107")]
        [InlineData(typeof(TransactionServiceBankCancellationClient), "NoAfiliacion", "113")]
        [InlineData(typeof(TransactionServiceBankRepaymentClient), "NoAgente", "107")]
        [InlineData(typeof(TransactionServiceBankRepaymentClient), "NoAfiliacion", "113")]
        [InlineData(typeof(TransactionServiceBankReverseClient), "NoAgente", "107")]
        [InlineData(typeof(TransactionServiceBankReverseClient), "NoAfiliacion", "113")]
        [InlineData(typeof(TransactionServiceBankTestConnectionClient), "NoAgente", "107")]
        public void BankClientsNeedTheAgentAndTheAffiliation(Type pClient, string pSetting, string pExpected)
        {
            // Blanking one setting must give that setting's own code, and these codes are expected
            // with the port moved to Support.FreePort.
            typeof(ConfigurationAgentSettings).GetProperty(pSetting).SetValue(_Settings, String.Empty);
            _Settings.AdquirentePort = Support.FreePort();
            var client = (ITransactionServiceClient)Activator.CreateInstance(pClient, _Settings, null);

            Assert.Equal(pExpected, client.ProcessTransaction(Payment(), new TransactionResult { CodeResult = "00" }).ResponseCode);
        }

        [Fact]
        public void ApprovedSaleRebuildsTheIssuerDataAndIsReversedWithItsDateAndReference()
        {
            var read = new TransactionResult
            {
                CodeResult = "00", STAN = 42, PinpadSerialNumber = "PP12345678", KeySerialNumber = "FFFF01",
                EncryptionBlock = new byte[] { 0xAB, 0xCD }, IsEMVTransaction = true,
                EMVTags = new byte[] { 0x9F, 0x26, 0x02, 0x11, 0x22, 0x84, 0x03, 0xA0, 0x00, 0x03 }
            };
            // The host gives the same reply to the sale and to the reversal that follows it.
            using (var host = new FakeHost(r => Answer(r, 38, "777777", 39, "00", 62, "X=1", 63, "9102AABB7103010203720104")))
            {
                _Settings.AdquirentePort = host.Port;
                var sale = Payment();

                var result = new TransactionServiceBankSaleClient(_Settings, null).ProcessTransaction(sale, read);
                // The reversal reuses the sale's context and read result.
                new TransactionServiceBankReverseClient(_Settings, null).ProcessTransaction(sale, read);

                Assert.Equal("00", result.ResponseCode);
                Assert.Equal("777777", result.AuthorizationNumber);
                // Reply field 63, read as hex, becomes the result's EMV tags byte for byte.
                Assert.Equal(new byte[] { 0x91, 0x02, 0xAA, 0xBB, 0x71, 0x03, 0x01, 0x02, 0x03, 0x72, 0x01, 0x04 }, result.EMVTags);
                // ARQC and AID are the value bytes under tags 9F26 and 84 of read.EMVTags, written
                // as hex.
                Assert.Equal("1122", result.Ticket["ARQC"]);
                Assert.Equal("A00003", result.Ticket["AID"]);
                Assert.Equal("1", result.Tags["X"]);
                var saleRequest = host.Requests[0];
                // Field 55 is read.EMVTags as upper-case hex, and field 63 is the key serial
                // number followed by the hex of EncryptionBlock.
                Assert.Equal("9F260211228403A00003", Field(saleRequest, 55));
                Assert.Equal("FFFF01ABCD", Field(saleRequest, 63));
                // Field 41 keeps only the last eight characters of PP12345678.
                Assert.Equal("12345678", Field(saleRequest, 41));
                Assert.Equal(12, Field(saleRequest, 37).Length);
                // The reversal is type 400, and repeating the sale's fields 7, 12, 13 and 37 ties
                // it to that sale.
                var reversal = host.Requests[1];
                Assert.Equal(400, reversal.MessageTypeIdentifier);
                foreach (int field in new[] { 7, 12, 13, 37 })
                    Assert.Equal(Field(saleRequest, field), Field(reversal, field));
            }
        }

        [Fact]
        public void KeyExchangeSendsTheTransportKeyAndTakesTheInitialKey()
        {
            var read = new TransactionResult
            {
                CodeResult = "00", InformationCode = "161", PinpadSerialNumber = "PP12345678", KeySerialNumber = "FFFF98",
                TransportKey = new byte[] { 0x01, 0x02 }, KCVTransportKey = new byte[] { 0xAA, 0xBB }
            };
            using (var host = new FakeHost(r => Answer(r, 39, "00", 62, "KCV=1A2B3C|DATA=00112233", 70, "161")))
            {
                _Settings.AdquirentePort = host.Port;
                var context = Payment();
                // The test expects this processing code, together with InformationCode 161 in the
                // read result, to make the client send a type 800 request.
                context.ProcessingCode = "990001";

                var result = new TransactionServiceBankTestConnectionClient(_Settings, null).ProcessTransaction(context, read);

                var request = host.Requests[0];
                Assert.Equal(800, request.MessageTypeIdentifier);
                // Here the full serial number is sent, unlike the eight characters a sale puts in
                // field 41.
                Assert.Equal("S003=FFFF98|S004=PP12345678", Field(request, 62));
                // Both keys go out as upper-case hex, the KCV first and then the transport key.
                Assert.Equal("KCV=AABB|DATA=0102", Field(request, 63));
                Assert.Equal("161", Field(request, 70));
                Assert.Equal("00", result.ResponseCode);
                // The reply's KCV and DATA hex values are turned back into bytes, and reply field
                // 70 becomes the number 161.
                Assert.Equal(new byte[] { 0x1A, 0x2B, 0x3C }, result.KCVInitialPINEncryptionKey);
                Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33 }, result.InitialPINEncryptionKey);
                Assert.Equal(161, result.StrNetMgmtInfCode);
            }
        }
    }
}
