/*
 * Checks the format overrides of LeProtParameterValue and LeProtParameterInfo. A 4-byte UInt in
 * FormUTF8 encodes text as its bytes padded with zeros to the size and decodes back to the same
 * string. A 4-byte Int in FormBinary prints a negative number as all 32 bits.
 */
using ObbeNia.LeProt;
using Xunit;

namespace ObbeNiaTest.LeProt
{
    public class LeProtParameterValueTest
    {
        /// <summary>
        /// Only the type, format and size vary between tests; the other arguments stay fixed.
        /// </summary>
        private static LeProtParameterInfo Info(ParameterType type, ParameterFormat format, int size) =>
            new LeProtParameterInfo("Info.Code", new ParameterIndex(2, 0), type, (byte)format, size, 0, 0, 0, null, null, null, null, false);

        [Fact]
        public void ANumberInTheUtf8FormatEncodesItsTextAndDecodesItBack()
        {
            var info = Info(ParameterType.UInt, ParameterFormat.FormUTF8, 4);

            var bytes = new LeProtParameterValue(info, "ab").Encode();
            var value = new LeProtParameterValue(info);
            value.Decode(bytes);

            Assert.Equal(new byte[] { 0x61, 0x62, 0, 0 }, bytes);
            Assert.Equal("ab", value.Content);
        }

        [Fact]
        public void ANegativeNumberInTheBinaryFormatShowsAllItsBits()
        {
            // -2 in 32-bit two's complement is 0xFFFFFFFE: 31 ones followed by one 0.
            Assert.Equal(new string('1', 31) + "0", Info(ParameterType.Int, ParameterFormat.FormBinary, 4).ContentToString(-2));
        }
    }
}
