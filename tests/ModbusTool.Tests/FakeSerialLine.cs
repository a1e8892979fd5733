/*
 * Stands in for a serial port in RTU tests. Every Write records the request and at once queues the
 * reply that the answer function builds, and later Reads drain that queue. With no function given,
 * Answer wraps the loopback device's PDU into an RTU frame, so serial and TCP tests read the same
 * register and bit tables.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ModbusTool.Tests
{
    /// <summary>
    /// A serial line with a device on its other end that answers each RTU request as the
    /// loopback device does, or with the reply that the test's function makes.
    /// </summary>
    internal sealed class FakeSerialLine : ISerialLine
    {
        /// <summary>
        /// Holds a copy of each written frame, in write order, so a test can check the exact
        /// request bytes even after the client has been disposed.
        /// </summary>
        public readonly List<byte[]> Requests = new List<byte[]>();
        private readonly Queue<byte> incoming = new Queue<byte>();
        private readonly Func<byte[], byte[]> answer;

        public FakeSerialLine(Func<byte[], byte[]> answer = null) { this.answer = answer ?? Answer; }

        /// <summary>
        /// Request bytes 1–5 give the function, then the big-endian address and count. The reply is
        /// the unit byte, the PDU, and then the CRC, low byte first. For example, reading 3
        /// registers gives an 8-byte PDU and an 11-byte frame.
        /// </summary>
        public static byte[] Answer(byte[] request)
        {
            byte[] pdu = LoopbackDevice.Pdu(request[1], (request[2] << 8) | request[3], (request[4] << 8) | request[5]);
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = request[0];
            pdu.CopyTo(frame, 1);
            ushort crc = ModbusRtuClient.ComputeCrc(frame, 0, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        public void Open() { }
        public int BytesToRead { get { lock (incoming) return incoming.Count; } }

        public int Read(byte[] buffer, int offset, int count, int timeoutMs)
        {
            lock (incoming)
            {
                // An empty queue plays a silent device. Waiting out the whole timeout before
                // throwing makes the client's time limit really elapse.
                if (incoming.Count == 0)
                {
                    Thread.Sleep(timeoutMs);
                    throw new TimeoutException();
                }
                int read = 0;
                while (read < count && incoming.Count > 0) buffer[offset + read++] = incoming.Dequeue();
                return read;
            }
        }

        public void Write(byte[] buffer, int offset, int count, int timeoutMs)
        {
            byte[] request = new byte[count];
            Array.Copy(buffer, offset, request, 0, count);
            Requests.Add(request);
            byte[] reply = answer(request);
            // A null reply queues nothing, so the client's next Read times out.
            lock (incoming) if (reply != null) foreach (byte b in reply) incoming.Enqueue(b);
        }

        public void Dispose() { }
    }
}
