/*
 * Holds the saved settings as data contracts: connection choice (TCP host and port or serial port
 * settings), timing, the named read blocks, the signals decoded from them and the signals picked
 * for graphing, plus the plain result types produced when a block is read. The DataMember Order
 * values fix the member order in serialized output. CreateDefault on each contract returns a
 * filled-in instance. Signals refer to their block by name, and Key combines block and signal name
 * into one lookup string. BlockReadResult.Success decides whether a read produced the array shape
 * its Modbus function code calls for.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ModbusTool
{
    [DataContract]
    public sealed class ToolProfile
    {
        [DataMember(Order = 0)] public int Version { get; set; }
        [DataMember(Order = 1)] public string Host { get; set; }
        [DataMember(Order = 2)] public int Port { get; set; }
        [DataMember(Order = 3)] public int TimeoutMs { get; set; }
        [DataMember(Order = 4)] public int IntervalMs { get; set; }
        [DataMember(Order = 5)] public List<ReadBlock> Blocks { get; set; }
        [DataMember(Order = 6)] public List<SignalDefinition> Signals { get; set; }
        [DataMember(Order = 7)] public List<string> GraphSignals { get; set; }
        [DataMember(Order = 8)] public string Transport { get; set; }
        [DataMember(Order = 9)] public SerialConnectionSettings Serial { get; set; }

        public static ToolProfile CreateDefault()
        {
            return new ToolProfile
            {
                Version = 2,
                Host = "127.0.0.1",
                Port = 502,
                TimeoutMs = 2000,
                IntervalMs = 1000,
                Transport = "TCP",
                Serial = SerialConnectionSettings.CreateDefault(),
                Blocks = new List<ReadBlock>
                {
                    new ReadBlock { Name = "blok1", Enabled = true, UnitId = 1, Function = 3, Address = 0, Count = 10 }
                },
                Signals = new List<SignalDefinition>(),
                GraphSignals = new List<string>()
            };
        }
    }

    [DataContract]
    public sealed class SerialConnectionSettings
    {
        [DataMember(Order = 0)] public string PortName { get; set; }
        [DataMember(Order = 1)] public int BaudRate { get; set; }
        [DataMember(Order = 2)] public int DataBits { get; set; }
        [DataMember(Order = 3)] public string Parity { get; set; }
        [DataMember(Order = 4)] public int StopBits { get; set; }

        public static SerialConnectionSettings CreateDefault()
        {
            return new SerialConnectionSettings
            {
                PortName = "COM1",
                BaudRate = 9600,
                DataBits = 8,
                Parity = "Even",
                StopBits = 1
            };
        }
    }

    [DataContract]
    public sealed class ReadBlock
    {
        [DataMember(Order = 0)] public string Name { get; set; }
        [DataMember(Order = 1)] public bool Enabled { get; set; }
        [DataMember(Order = 2)] public int UnitId { get; set; }
        [DataMember(Order = 3)] public int Function { get; set; }
        [DataMember(Order = 4)] public int Address { get; set; }
        [DataMember(Order = 5)] public int Count { get; set; }
    }

    [DataContract]
    public sealed class SignalDefinition
    {
        [DataMember(Order = 0)] public string Block { get; set; }
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public bool Enabled { get; set; }
        [DataMember(Order = 3)] public int Address { get; set; }
        [DataMember(Order = 4)] public string DataType { get; set; }
        [DataMember(Order = 5)] public string Order { get; set; }
        [DataMember(Order = 6)] public double Factor { get; set; }
        [DataMember(Order = 7)] public double Offset { get; set; }
        [DataMember(Order = 8)] public string Unit { get; set; }
        [DataMember(Order = 9)] public int? BitIndex { get; set; }
        [DataMember(Order = 10)] public bool Inverted { get; set; }

        /// <summary>
        /// Recomputed on every access, so it follows later changes to Block or Name.
        /// </summary>
        public string Key { get { return MakeKey(Block, Name); } }
        /// <summary>
        /// Joins the two parts with the U+001F control character, so block "a" with name "bc" and
        /// block "ab" with name "c" give different keys unless a name itself contains that
        /// character. A null part is concatenated as an empty string.
        /// </summary>
        public static string MakeKey(string block, string name) { return block + "\u001F" + name; }
    }

    public sealed class SignalSample
    {
        public SignalDefinition Definition { get; set; }
        public double? Value { get; set; }
        public string RawHex { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Requires both a value and an empty or null Error, so a sample that carries a value
        /// alongside an error message still counts as failed.
        /// </summary>
        public bool Success { get { return Value.HasValue && string.IsNullOrEmpty(Error); } }
    }

    public sealed class BlockReadResult
    {
        public string SessionId { get; set; }
        public long CycleId { get; set; }
        public DateTime TimestampUtc { get; set; }
        public ReadBlock Block { get; set; }
        public ushort[] Registers { get; set; }
        public bool[] Bits { get; set; }
        public List<SignalSample> Signals { get; set; }
        public string Error { get; set; }
        public long ElapsedMilliseconds { get; set; }

        public bool Success
        {
            get
            {
                // An error text, a missing block or a Count below 1 fails the read before the
                // function code is checked.
                if (!string.IsNullOrEmpty(Error) || Block == null || Block.Count < 1) return false;
                // Functions 1 and 2 read bits, so Bits must hold exactly Count entries and
                // Registers must be null. For example, Count 8 with eight bits succeeds, but seven
                // bits fails.
                if (Block.Function == 1 || Block.Function == 2)
                    return Bits != null && Bits.Length == Block.Count && Registers == null;
                // Functions 3 and 4 read 16-bit registers, so the rule is mirrored: Count 10
                // requires exactly ten registers and a null Bits.
                if (Block.Function == 3 || Block.Function == 4)
                    return Registers != null && Registers.Length == Block.Count && Bits == null;
                // Any other function code is reported as failure, even when no error text is set.
                return false;
            }
        }
    }
}
