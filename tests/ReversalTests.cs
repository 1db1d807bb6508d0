using System;
using System.Collections;
using System.Threading;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.ProcessorAgent;
using TALVITRO.ProcessorAgent.BatchModel;
using TALVITRO.ProcessorAgent.Services;
using Xunit;

namespace TALVITRO.Tests
{
    public class ReversalTests
    {
        private class FailingBatch : BatchHandler
        {
            public int Runs;

            public FailingBatch() : base(new Logger(), new TimeSpan(0, 0, 0), new TimeSpan(23, 59, 59), 1, true) { }

            protected override void ExecuteBatch()
            {
                Interlocked.Increment(ref Runs);
                throw new InvalidOperationException();
            }

            protected override string BatchName()
            {
                return "Batch de prueba";
            }
        }

        [Fact]
        public void BatchThatThrowsRunsAgainAtItsNextTick()
        {
            using (var batch = new FailingBatch())
            {
                for (int i = 0; i < 50 && batch.Runs < 2; i++)
                    Thread.Sleep(100);
                Assert.True(batch.Runs >= 2);
            }
        }

        [Fact]
        public void UnansweredPaymentsOnOneConnectionEachGive108()
        {
            var settings = Support.Settings();
            var reversals = (IDictionary)typeof(ProcessTransactionService).Assembly.GetType("TALVITRO.ProcessorAgent.Reversal.ReversalPoolManager").GetMethod("GetReversals").Invoke(null, null);
            using (var host = new FakeHost(r => null))
            {
                settings.TALVITROPort = host.Port;
                var service = new ProcessTransactionService(settings, null);
                try
                {
                    for (int i = 0; i < 2; i++)
                    {
                        var context = new TransactionContext("Reference:123456|ProccesCode:650000|NoTicket:5|Amount:12.50|Servicio:LUZ|", settings) { ConnectionId = "7" };
                        Assert.Equal("108", service.Process(context).ResponseCode);
                    }
                    Assert.Equal(1, reversals.Count);
                }
                finally
                {
                    reversals.Clear();
                }
            }
        }
    }
}
