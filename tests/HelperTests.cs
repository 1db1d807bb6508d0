using System;
using System.Linq;
using TALVITRO.CommonLibrary.Helpers;
using Xunit;

namespace TALVITRO.Tests
{
    public class HelperTests
    {
        [Fact]
        public void CrcAndComparisonWorkOnTheRangeAsked()
        {
            var data = new byte[] { 0x02, 0x00, 0x01, 0x31, 0x03, 0x10, 0x20 };

            Assert.Equal(data.Skip(2).Take(3).ToArray().GetCRC32(), data.GetCRC32(2, 3));
            Assert.True(data.IsEqual(new byte[] { 0, 0, 0x01, 0x31, 0x03, 0x10, 0x20 }, 2, 5));
            Assert.False(data.IsEqual(new byte[] { 0, 0, 0x01, 0x31, 0x03, 0x10 }, 2, 5));
        }

        [Fact]
        public void HexTextEncodesTwoDigitsACharAndDecodesLetterDigits()
        {
            Assert.Equal("0A41", HexEncoding.ToHex("\nA"));
            Assert.Equal(new byte[] { 0x1A }, HexEncoding.HexDecode("1A"));
        }

        [Fact]
        public void AmountBecomesBcdWithCentsAndRefusesNegatives()
        {
            Assert.Equal(new byte[] { 0x50, 0x00, 0x00, 0x00, 0x25 }, 50000000.25m.DecimalToBCD());
            Assert.Throws<ArgumentOutOfRangeException>(() => (-1m).DecimalToBCD());
        }

        [Fact]
        public void AmountFieldHasNoSeparatorInAnyCulture()
        {
            Support.InCulture("es-ES", () => Assert.Equal("000000001250", 12.50m.format_amount()));
        }

        [Fact]
        public void TaskThatThrowsStillSignalsItsEnd()
        {
            Assert.True(MyTask.WaitAll(new[] { MyTask.Run(() => { throw new InvalidOperationException(); }) }, 2000));
        }
    }
}
