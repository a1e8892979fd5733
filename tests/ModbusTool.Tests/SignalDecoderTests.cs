/*
 * Tests SignalDecoder on a fixed four-register block at address 100, so a signal's address minus
 * 100 indexes Registers. Decode applies byte order, type, bit selection, inversion and
 * Factor/Offset scaling, while RawHex gives the undecoded data. Both reject signals outside the
 * block, and Decode also rejects non-finite results or unknown types.
 */
using System;
using Xunit;

namespace ModbusTool.Tests
{
    public class SignalDecoderTests
    {
        private static readonly ReadBlock Block = new ReadBlock { Name = "b", Enabled = true, UnitId = 1, Function = 3, Address = 100, Count = 4 };
        private static readonly ushort[] Registers = { 0x1234, 0x5678, 0xFFFF, 0x0001 };

        private static SignalDefinition Signal(string type, string order, int address = 100)
        {
            // Factor 1 with no offset makes the expected value equal to the raw decoded number.
            return new SignalDefinition { Block = "b", Name = "s", Enabled = true, Address = address, DataType = type, Order = order, Factor = 1 };
        }

        /// <summary>
        /// Order letters name bytes from high to low. At 100, BA turns 0x1234 into 0x3412, and CDAB
        /// swaps the registers to 0x56781234. At 102, Int16 reads 0xFFFF as -1, and Int32 reads
        /// 0xFFFF0001 as -65535.
        /// </summary>
        [Theory]
        [InlineData("UInt16", "AB", 100, 0x1234)]
        [InlineData("UInt16", "BA", 100, 0x3412)]
        [InlineData("Int16", "AB", 102, -1)]
        [InlineData("UInt32", "ABCD", 100, 0x12345678)]
        [InlineData("UInt32", "BADC", 100, 0x34127856)]
        [InlineData("UInt32", "CDAB", 100, 0x56781234)]
        [InlineData("UInt32", "DCBA", 100, 0x78563412)]
        [InlineData("Int32", "ABCD", 102, -65535)]
        [InlineData("Float32", "ABCD", 100, 5.690456613903524E-28)]
        public void Decode_ReadsEachTypeInEachByteOrder(string type, string order, int address, double expected)
        {
            Assert.Equal(expected, SignalDecoder.Decode(Signal(type, order, address), Block, Registers));
        }

        [Fact]
        public void Decode_ScalesNumbersAndReadsBitsWithInversion()
        {
            SignalDefinition scaled = Signal("UInt16", "AB");
            scaled.Factor = 0.1;
            scaled.Offset = -5;
            // 0x1234 is 4660, and 4660 × 0.1 − 5 = 461, compared to 9 decimal places.
            Assert.Equal(461.0, SignalDecoder.Decode(scaled, Block, Registers), 9);
            // The Bit at 103 reads 0x0001, and order BA makes it 0x0100, so bit 8 is 1. Inversion
            // flips it to 0, while RawHex still shows the unswapped register.
            SignalDefinition bit = Signal("Bit", "BA", 103);
            bit.BitIndex = 8;
            Assert.Equal(1, SignalDecoder.Decode(bit, Block, Registers));
            bit.Inverted = true;
            Assert.Equal(0, SignalDecoder.Decode(bit, Block, Registers));
            Assert.Equal("0001", SignalDecoder.RawHex(bit, Block, Registers));
            ReadBlock coils = new ReadBlock { Name = "b", Function = 2, Address = 10, Count = 3 };
            // The Bool at 12 is the third input of a block starting at 10, which is false, and
            // inversion makes it 1. RawHex shows the raw bit as 00.
            SignalDefinition input = Signal("Bool", "", 12);
            input.Inverted = true;
            Assert.Equal(1, SignalDecoder.Decode(input, coils, new[] { true, true, false }));
            Assert.Equal("00", SignalDecoder.RawHex(input, coils, new[] { true, true, false }));
        }

        [Fact]
        public void Decode_RefusesSignalsOutsideTheDataOrWithNonFiniteValues()
        {
            // UInt32 at 103 would need register 104, past the block end, and address 99 lies
            // before the block start.
            Assert.Throws<ArgumentException>(() => SignalDecoder.Decode(Signal("UInt32", "ABCD", 103), Block, Registers));
            Assert.Throws<ArgumentException>(() => SignalDecoder.Decode(Signal("UInt16", "AB", 99), Block, Registers));
            // The registers 0x7FC0 and 0x0000 form a NaN float.
            Assert.Throws<FormatException>(() => SignalDecoder.Decode(Signal("Float32", "ABCD", 102), Block, new ushort[] { 0, 0, 0x7FC0, 0 }));
            SignalDefinition huge = Signal("UInt32", "ABCD");
            huge.Factor = double.MaxValue;
            // 0xFFFFFFFF multiplied by double.MaxValue overflows to infinity.
            Assert.Throws<OverflowException>(() => SignalDecoder.Decode(huge, Block, new ushort[] { 0xFFFF, 0xFFFF, 0, 0 }));
            Assert.Throws<FormatException>(() => SignalDecoder.RegisterCount("Int64"));
        }
    }
}
