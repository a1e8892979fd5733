/*
 * Tests the TCP and RTU read clients directly, without the form. The TCP client runs against a
 * LoopbackDevice whose answer function breaks one part of each reply, and the RTU client runs
 * against FakeSerialLine. Each failing case goes through ReadFails, which waits on the read task
 * and unwraps the AggregateException, and then checks the exception's type and message. The last
 * test checks that out-of-range requests never reach the line, and how the factory picks a client
 * from the profile's transport.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ModbusTool.Tests
{
    public class ModbusClientTests
    {
        /// <summary>
        /// Always reads two registers from unit 1. The defaults give FC03 at address 0 with a 1 s
        /// limit.
        /// </summary>
        private static Exception ReadFails(IModbusReadClient client, byte function = 3, ushort address = 0, int timeoutMs = 1000)
        {
            Task<ushort[]> read = client.ReadRegistersAsync(1, function, address, 2, timeoutMs, CancellationToken.None);
            return Assert.Throws<AggregateException>(() => read.Wait()).InnerException;
        }

        [Fact]
        public void Tcp_SendsMbapFramesAndTakesMatchingReplies()
        {
            byte[] seen = null;
            // The clone keeps the request bytes, since the device reuses its buffer for the next
            // request.
            using (LoopbackDevice device = new LoopbackDevice(request => { seen = (byte[])request.Clone(); return LoopbackDevice.Answer(request); }))
            using (ModbusTcpClient client = new ModbusTcpClient("127.0.0.1", device.Port))
            {
                // Unit 7, FC04, address 1, count 2 returns registers 1 and 2.
                Assert.Equal(new ushort[] { 65535, 16457 }, client.ReadRegistersAsync(7, 4, 1, 2, 1000, CancellationToken.None).Result);
                // The first request carries transaction 1, protocol 0, and length 6 covering unit,
                // function, address and count, then unit 7.
                Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 6, 7, 4, 0, 1, 0, 2 }, seen);
                Assert.Equal(LoopbackDevice.Bits.Skip(2).Take(3), client.ReadBitsAsync(7, 2, 2, 3, 1000, CancellationToken.None).Result);
                // The second request carries transaction 2.
                Assert.Equal(2, seen[1]);
            }
        }

        [Theory]
        [InlineData("exception", "Modbus chyba 0x02: neplatná adresa registru.")]
        [InlineData("transaction", "Odpověď má jiné ID transakce než požadavek.")]
        [InlineData("protocol", "Odpověď nemá platný identifikátor protokolu Modbus (0).")]
        [InlineData("unit", "Odpověď má jiné Unit ID než požadavek.")]
        [InlineData("function", "Odpověď obsahuje jiný kód funkce než požadavek.")]
        [InlineData("length", "Délka odpovědi neodpovídá požadovanému počtu hodnot.")]
        [InlineData("closed", "Zařízení uzavřelo TCP spojení před dokončením odpovědi.")]
        [InlineData("silent", "Zařízení neodpovědělo v limitu 300 ms.")]
        public void Tcp_ReportsEachKindOfBadReply(string fault, string message)
        {
            Func<byte[], byte[]> answer = request =>
            {
                byte[] reply = LoopbackDevice.Answer(request);
                switch (fault)
                {
                    // This is FC03 with the high bit set and exception code 02.
                    case "exception": return LoopbackDevice.Frame(request, 0x83, 2);
                    // Each remaining case breaks one field of a good reply. Byte 1 is the low byte
                    // of the transaction id, byte 3 the low byte of the protocol id, byte 6 the
                    // unit and byte 7 the function, which should be 3 here.
                    case "transaction": reply[1]++; break;
                    case "protocol": reply[3] = 1; break;
                    case "unit": reply[6]++; break;
                    case "function": reply[7] = 4; break;
                    // The reply claims a byte count of 2 with one register, while two registers
                    // need four bytes.
                    case "length": return LoopbackDevice.Frame(request, 3, 2, 0, 1);
                    // An empty reply closes the connection. A null reply leaves the client waiting
                    // until its 300 ms limit.
                    case "closed": return new byte[0];
                    case "silent": return null;
                }
                return reply;
            };
            using (LoopbackDevice device = new LoopbackDevice(answer))
            using (ModbusTcpClient client = new ModbusTcpClient("127.0.0.1", device.Port))
            {
                Exception error = ReadFails(client, timeoutMs: 300);
                Assert.Equal(message, error.Message);
                Assert.IsType(fault == "silent" ? typeof(TimeoutException) : fault == "exception" ? typeof(ModbusException) : typeof(IOException), error);
            }
        }

        [Fact]
        public void Tcp_RefusedConnectionAndCancellationAreReported()
        {
            // A listener on port 0 finds a free port and is stopped again, so nothing listens
            // there and the connection is refused.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (ModbusTcpClient client = new ModbusTcpClient("127.0.0.1", port))
                Assert.Equal("Nelze se připojit k zařízení 127.0.0.1:" + port + ".", Assert.IsType<IOException>(ReadFails(client)).Message);
            using (LoopbackDevice device = new LoopbackDevice(request => null))
            using (ModbusTcpClient client = new ModbusTcpClient("127.0.0.1", device.Port))
            using (CancellationTokenSource cancel = new CancellationTokenSource(100))
            {
                // The device never replies, and the token fires after 100 ms, long before the 5 s
                // timeout, so cancellation ends the read.
                Task<ushort[]> read = client.ReadRegistersAsync(1, 3, 0, 2, 5000, cancel.Token);
                // IsAssignableFrom also accepts TaskCanceledException, which derives from
                // OperationCanceledException.
                Assert.IsAssignableFrom<OperationCanceledException>(Assert.Throws<AggregateException>(() => read.Wait()).InnerException);
            }
        }

        [Fact]
        public void Rtu_ChecksCrcAddressAndLengthOfReplies()
        {
            // Checks a fixed expected CRC for a short FC03 request before testing the faulty
            // replies.
            Assert.Equal(0x0A84, ModbusRtuClient.ComputeCrc(new byte[] { 1, 3, 0, 0, 0, 1 }, 0, 6));
            // Each case gets its own client and FakeSerialLine. The cases flip the last CRC byte,
            // answer as unit 9, answer for a count of 1 instead of 2 (2 data bytes instead of 4),
            // or stay silent.
            foreach (var fault in new[]
            {
                Tuple.Create<Func<byte[], byte[]>, string>(r => { byte[] a = FakeSerialLine.Answer(r); a[a.Length - 1] ^= 0xFF; return a; }, "RTU odpověď má neplatný kontrolní součet CRC."),
                Tuple.Create<Func<byte[], byte[]>, string>(r => { r[0] = 9; return FakeSerialLine.Answer(r); }, "RTU odpověď má jinou adresu zařízení než požadavek."),
                Tuple.Create<Func<byte[], byte[]>, string>(r => { r[5] = 1; return FakeSerialLine.Answer(r); }, "Počet datových bajtů RTU odpovědi neodpovídá požadavku."),
                Tuple.Create<Func<byte[], byte[]>, string>(r => null, "Zařízení neodpovědělo v limitu 300 ms.")
            })
                using (ModbusRtuClient client = new ModbusRtuClient(SerialConnectionSettings.CreateDefault(), () => new FakeSerialLine(fault.Item1), null))
                    Assert.Equal(fault.Item2, ReadFails(client, timeoutMs: 300).Message);
        }

        [Fact]
        public void Requests_OutsideTheProtocolLimitsAreRefusedBeforeSending()
        {
            SerialConnectionSettings settings = SerialConnectionSettings.CreateDefault();
            FakeSerialLine line = new FakeSerialLine();
            using (ModbusRtuClient client = new ModbusRtuClient(settings, () => line, null))
            {
                // FC01 is a bit function, so reading registers with it is refused.
                Assert.IsType<ArgumentException>(ReadFails(client, function: 1));
                // Address 65535 with a count of 2 runs past the last address.
                Assert.IsType<ArgumentOutOfRangeException>(ReadFails(client, address: 65535));
                // Unit 0 is refused.
                Assert.IsType<ArgumentOutOfRangeException>(Assert.Throws<AggregateException>(() => client.ReadBitsAsync(0, 1, 0, 1, 100, CancellationToken.None).Wait()).InnerException);
                // 2001 bits is more than the 2000 the Modbus standard allows in one read.
                Assert.IsType<ArgumentOutOfRangeException>(Assert.Throws<AggregateException>(() => client.ReadBitsAsync(1, 2, 0, 2001, 100, CancellationToken.None).Wait()).InnerException);
            }
            // None of the refused requests reached the line.
            Assert.Empty(line.Requests);
            settings.DataBits = 7;
            // Seven data bits are refused when the client is built.
            Assert.Throws<ArgumentException>(() => new ModbusRtuClient(settings));
            ToolProfile profile = ToolProfile.CreateDefault();
            // The lowercase transport name still selects RTU, while UDP is refused.
            profile.Transport = "rtu";
            using (IModbusReadClient client = ModbusReadClientFactory.Create(profile)) Assert.IsType<ModbusRtuClient>(client);
            profile.Transport = "UDP";
            Assert.Throws<ArgumentException>(() => ModbusReadClientFactory.Create(profile));
        }
    }
}
