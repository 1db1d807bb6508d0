/*
 * Checks how the agent's TransactionContext reads a till message of Name:Value pairs separated by
 * '|', using the settings from Support.Settings. The constructor that takes the message first is
 * strict: it refuses incomplete messages and codes it does not take. The constructor that takes
 * the settings first accepts a terminal operation such as 0644 with only its own fields.
 */
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.CustomException;
using TALVITRO.ProcessorAgent;
using Xunit;

namespace TALVITRO.Tests
{
    public class ContextTests
    {
        private const string Payment = "Reference:123456|ProccesCode:650000|NoTicket:5|Amount:12.50|AdditionalAmount:0|";

        [Fact]
        public void TillMessageBecomesTheConfiguredTransaction()
        {
            // The transaction type, currency and SKU are not in the message; for Servicio AGUA
            // they come from the settings.
            var context = new TransactionContext(Payment + "Servicio:AGUA|", Support.Settings());

            Assert.Equal(AbstractTransactionContext.TransactionType.TALVITRO_PDS, context.TransactionID);
            Assert.Equal("650000", context.ProcessingCode);
            Assert.Equal(12.50m, context.Amount);
            Assert.Equal(5, context.NoTicket);
            Assert.Equal("484", context.CurrencyCode);
            Assert.Equal("7500000000028", context.SkuServicio);
        }

        [Fact]
        public void AmountsAreReadWithADotInAnyCulture()
        {
            // In es-ES the decimal separator is a comma. Both constructors must still read 0.50 as
            // fifty hundredths rather than parse it by the current culture.
            Support.InCulture("es-ES", () =>
            {
                Assert.Equal(0.50m, new TransactionContext(Payment.Replace("AdditionalAmount:0", "AdditionalAmount:0.50") + "Servicio:AGUA|", Support.Settings()).AdditionalAmount);
                Assert.Equal(0.50m, new TransactionContext(Support.Settings(), "ProccesCode:0644|AdditionalAmount:0.50|").AdditionalAmount);
            });
        }

        [Fact]
        public void SkuComesFromTheTillWhenTheSettingsSaySo()
        {
            var settings = Support.Settings();
            // With SkuClientEnable set, the SKU is read from the till's Sku entry, and a message
            // without one throws.
            settings.config.AgentSettings.SkuClientEnable = true;

            Assert.Equal("123", new TransactionContext(Payment + "Sku:123|", settings).SkuServicio);
            Assert.Throws<ProcessorAgentException>(() => new TransactionContext(Payment, settings));
        }

        [Fact]
        public void StrictContextRefusesIncompleteOrUnknownMessages()
        {
            var settings = Support.Settings();

            // The first message lacks Reference. The second is a 0644, which the strict
            // constructor refuses even when all payment fields are present.
            Assert.Throws<ProcessorAgentException>(() => new TransactionContext("ProccesCode:650000|Amount:1|NoTicket:1|", settings));
            Assert.Throws<ProcessorAgentException>(() => new TransactionContext("Reference:1|ProccesCode:0644|NoTicket:1|Amount:1|", settings));
            Assert.Equal("0644", new TransactionContext(settings, "ProccesCode:0644|Message:Hola|").ProcessingCode);
        }
    }
}
