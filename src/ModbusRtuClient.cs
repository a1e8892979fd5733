/*
 * Reads holding/input registers or coils/discrete inputs from one Modbus RTU device over a serial
 * line, one request at a time. A public read validates its arguments and calls ReadFrameAsync,
 * which waits its turn at the request gate and then runs the blocking ReadCore on a pool thread.
 * ReadCore opens the line on first use and waits for the bus to go silent. It then sends an 8-byte
 * request with CRC and reads and checks the response frame. Failures close the line and may start
 * a recovery wait that the next request honours. Dispose cancels any request in flight and defers
 * closing the port to that request's cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ModbusTool
{
    /// <summary>
    /// Modbus RTU jako sériový klient.
    /// </summary>
    public sealed class ModbusRtuClient : IModbusReadClient, IDisposable
    {
        /// <summary>
        /// Upper bound for one blocking read or wait slice, so cancellation and the overall
        /// deadline are rechecked at least this often.
        /// </summary>
        private const int ReadSliceMs = 25;
        /// <summary>
        /// Minimum pause after closing the port before it is reopened; also caps each write
        /// timeout.
        /// </summary>
        private const int ReopenDelayMs = 100;
        /// <summary>
        /// Guards line, disposed and active, which Dispose and a running request both touch.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Allows a single request on the bus at a time; a second caller waits here, and that wait
        /// counts against its own timeout.
        /// </summary>
        private readonly SemaphoreSlim requestGate = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource disposal = new CancellationTokenSource();
        private readonly CancellationToken disposedToken;
        private readonly Func<ISerialLine> lineFactory;
        private readonly IRtuClock clock;
        private readonly int frameGapMs;
        private ISerialLine line;
        private bool disposed, active;
        /// <summary>
        /// Clock readings from clock.Milliseconds: earliest reopen, earliest next send after the
        /// inter-frame gap, and end of the post-failure recovery window.
        /// </summary>
        private long nextOpenMs, nextSendMs, recoveryUntilMs;
        /// <summary>
        /// Set just before the request is written; tells the failure path whether a late reply from
        /// the device might still arrive.
        /// </summary>
        private bool requestMayHaveBeenSent;

        public ModbusRtuClient(SerialConnectionSettings settings) : this(settings, null, null) { }

        /// <summary>
        /// Accepts a line factory and clock so the serial port and time can be replaced; null for
        /// either selects SystemSerialLine and the Stopwatch-based RtuClock.
        /// </summary>
        internal ModbusRtuClient(SerialConnectionSettings settings, Func<ISerialLine> factory, IRtuClock clock)
        {
            ValidateSettings(settings);
            // Works from a new settings object with a trimmed port name, so later edits to the
            // caller's object do not reach the port.
            var copy = new SerialConnectionSettings { PortName = settings.PortName.Trim(), BaudRate = settings.BaudRate, DataBits = settings.DataBits, Parity = settings.Parity, StopBits = settings.StopBits };
            lineFactory = factory ?? (() => new SystemSerialLine(copy));
            this.clock = clock ?? new RtuClock();
            // Start bit plus data bits, one parity bit unless parity is None, plus stop bits; 8N1
            // gives 10, 8E1 gives 11.
            int bitsPerCharacter = 1 + copy.DataBits + (String.Equals(copy.Parity, "None", StringComparison.OrdinalIgnoreCase) ? 0 : 1) + copy.StopBits;
            // Silent interval of 3.5 character times, rounded up to whole milliseconds; at 9600
            // baud with 10 bits that is 3500*10/9600 = 3.65, so 4 ms, while any rate above 19200
            // uses a fixed 2 ms.
            frameGapMs = copy.BaudRate > 19200 ? 2 : Math.Max(1, (int)Math.Ceiling(3500.0 * bitsPerCharacter / copy.BaudRate));
            disposedToken = disposal.Token;
        }

        private static void ValidateSettings(SerialConnectionSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (String.IsNullOrWhiteSpace(settings.PortName)) throw new ArgumentException("Vyberte COM port.", "settings");
            if (settings.BaudRate <= 0) throw new ArgumentException("Přenosová rychlost musí být kladná.", "settings");
            if (settings.DataBits != 8) throw new ArgumentException("Modbus RTU vyžaduje 8 datových bitů.", "settings");
            if (!String.Equals(settings.Parity, "None", StringComparison.OrdinalIgnoreCase) && !String.Equals(settings.Parity, "Even", StringComparison.OrdinalIgnoreCase) && !String.Equals(settings.Parity, "Odd", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Parita musí být None, Even nebo Odd.", "settings");
            if (settings.StopBits != 1 && settings.StopBits != 2) throw new ArgumentException("Počet stop bitů musí být 1 nebo 2.", "settings");
        }

        public async Task<ushort[]> ReadRegistersAsync(byte unitId, byte function, ushort startAddress, ushort count, int timeoutMs, CancellationToken cancellationToken)
        {
            ModbusReadProtocol.Validate(function, false, startAddress, count, timeoutMs);
            ValidateUnit(unitId);
            // Each register is two bytes, so 10 registers expect a byte count of 20 in the reply;
            // the data starts after address, function and byte count, hence offset 3.
            byte[] response = await ReadFrameAsync(unitId, function, startAddress, count, checked(count * 2), timeoutMs, cancellationToken).ConfigureAwait(false);
            return ModbusReadProtocol.Registers(response, 3, count);
        }

        public async Task<bool[]> ReadBitsAsync(byte unitId, byte function, ushort startAddress, ushort count, int timeoutMs, CancellationToken cancellationToken)
        {
            ModbusReadProtocol.Validate(function, true, startAddress, count, timeoutMs);
            ValidateUnit(unitId);
            // Bits are packed eight per byte, rounded up: 10 coils expect (10+7)/8 = 2 data bytes.
            byte[] response = await ReadFrameAsync(unitId, function, startAddress, count, (count + 7) / 8, timeoutMs, cancellationToken).ConfigureAwait(false);
            return ModbusReadProtocol.Bits(response, 3, count);
        }

        private static void ValidateUnit(byte unitId)
        {
            // Address 0 is broadcast, which gets no reply, and 248 to 255 are outside the RTU
            // device range.
            if (unitId < 1 || unitId > 247) throw new ArgumentOutOfRangeException("unitId", "Adresa RTU zařízení musí být 1 až 247; broadcast nelze číst.");
        }

        private async Task<byte[]> ReadFrameAsync(byte unitId, byte function, ushort startAddress, ushort count, int expectedBytes, int timeoutMs, CancellationToken cancellationToken)
        {
            lock (sync) ThrowIfDisposed();
            // The timeout covers the whole call, including time spent waiting for the request
            // gate.
            long deadline = clock.Milliseconds + timeoutMs;
            using (var timeout = new CancellationTokenSource(timeoutMs))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposedToken, timeout.Token))
            {
                bool started = false;
                try
                {
                    await requestGate.WaitAsync(linked.Token).ConfigureAwait(false);
                    started = true;
                    lock (sync) { ThrowIfDisposed(); active = true; }
                    // Reset per request: only a write in ReadCore marks this request as possibly
                    // sent.
                    requestMayHaveBeenSent = false;
                    // Budget left after the gate wait; throws a timeout if the gate wait already
                    // used it all.
                    int remaining = Remaining(deadline, linked.Token);
                    // The timer is paused so the recovery wait below does not eat the request's
                    // budget; it restarts with the leftover once that wait ends. Example: 1000 ms
                    // limit, 300 ms at the gate, so 700 ms remain however long recovery takes.
                    timeout.CancelAfter(Timeout.Infinite);
                    return await Task.Run(() =>
                    {
                        WaitForRecovery(linked.Token);
                        long operationDeadline = clock.Milliseconds + remaining;
                        timeout.CancelAfter(remaining);
                        return ReadCore(unitId, function, startAddress, count, expectedBytes, operationDeadline, linked.Token);
                    }).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // A Modbus exception reply is a valid, complete frame, so the line stays open;
                    // any other failure leaves the bus state unknown and the port is closed.
                    if (started && !(exception is ModbusException))
                    {
                        // If the request may have reached the device, the next request first waits
                        // a full timeout so a late reply cannot be taken for its answer.
                        if (requestMayHaveBeenSent) recoveryUntilMs = clock.Milliseconds + timeoutMs;
                        CloseLine();
                    }
                    // Checked in this order: caller cancellation wins over disposal, and both win
                    // over the timeout that the linked token also carries.
                    if (cancellationToken.IsCancellationRequested) throw new OperationCanceledException("Čtení bylo zrušeno.", exception, cancellationToken);
                    if (disposedToken.IsCancellationRequested) throw new ObjectDisposedException("ModbusRtuClient", "Modbus klient byl uzavřen.");
                    if (timeout.IsCancellationRequested || exception is TimeoutException) throw new TimeoutException("Zařízení neodpovědělo v limitu " + timeoutMs + " ms.", exception);
                    if (exception is UnauthorizedAccessException) throw new IOException("COM port nelze otevřít: je obsazený nebo chybí oprávnění. " + exception.Message, exception);
                    if (exception is InvalidOperationException || exception is ObjectDisposedException) throw new IOException("Sériové spojení bylo přerušeno: " + exception.Message, exception);
                    throw;
                }
                finally
                {
                    if (started)
                    {
                        bool close;
                        // Dispose does not close the port while a request is active; the request
                        // closes it here once it finishes.
                        lock (sync) { active = false; close = disposed; }
                        if (close) CloseLine();
                        requestGate.Release();
                    }
                }
            }
        }

        private byte[] ReadCore(byte unitId, byte function, ushort address, ushort count, int expectedBytes, long deadline, CancellationToken token)
        {
            Check(deadline, token);
            ISerialLine current;
            // The line is created lazily and set to null by CloseLine, so null means open a new
            // one.
            lock (sync) current = line;
            if (current == null)
            {
                WaitUntil(nextOpenMs, deadline, token);
                current = lineFactory();
                // Stored before Open so a failing Open still leaves the object where the failure
                // path's CloseLine can dispose it.
                lock (sync) line = current;
                Check(deadline, token);
                current.Open();
                Check(deadline, token);
                // A freshly opened port waits one inter-frame gap before the first send.
                nextSendMs = clock.Milliseconds + frameGapMs;
            }
            // Discards stray or late bytes and ensures a full frame gap of silence before the
            // request goes out.
            DrainUntilQuiet(current, deadline, token);

            // Read request: unit, function, big-endian start address, big-endian quantity, then
            // two CRC bytes.
            var request = new byte[8];
            request[0] = unitId; request[1] = function;
            request[2] = (byte)(address >> 8); request[3] = (byte)address;
            request[4] = (byte)(count >> 8); request[5] = (byte)count;
            PutCrc(request);
            requestMayHaveBeenSent = true;
            current.Write(request, 0, request.Length, Math.Min(ReopenDelayMs, Remaining(deadline, token)));
            Check(deadline, token);

            var head = new byte[3];
            ReadExactly(current, head, 0, head.Length, deadline, token);
            // The device sets the top bit of the function code in an exception reply, whose third
            // byte is then the exception code, not a byte count.
            bool exception = (head[1] & 0x80) != 0;
            int dataBytes = exception ? 0 : head[2];
            if (!exception && dataBytes != expectedBytes) throw new IOException("Počet datových bajtů RTU odpovědi neodpovídá požadavku.");
            // An exception reply is always 5 bytes; a normal one is 3 header bytes, the data and 2
            // CRC bytes, e.g. 25 bytes for 10 registers.
            var response = new byte[exception ? 5 : 5 + dataBytes];
            Buffer.BlockCopy(head, 0, response, 0, head.Length);
            ReadExactly(current, response, 3, response.Length - 3, deadline, token);
            ushort crc = ComputeCrc(response, 0, response.Length - 2);
            // CRC is sent low byte first, unlike the big-endian fields of the frame.
            if (response[response.Length - 2] != (byte)crc || response[response.Length - 1] != (byte)(crc >> 8)) throw new IOException("RTU odpověď má neplatný kontrolní součet CRC.");
            if (response[0] != unitId) throw new IOException("RTU odpověď má jinou adresu zařízení než požadavek.");
            if (response[1] != (exception ? (byte)(function | 0x80) : function)) throw new IOException("RTU odpověď obsahuje jiný kód funkce než požadavek.");
            // Anything left in the buffer after a checked frame means the frame boundaries are in
            // doubt, so the reply is rejected.
            if (current.BytesToRead > 0) throw new IOException("Za RTU odpovědí následují neočekávaná data.");
            Check(deadline, token);
            // Spaces the next request one frame gap after this reply.
            nextSendMs = clock.Milliseconds + frameGapMs;
            if (exception) throw new ModbusException(response[2]);
            return response;
        }

        private void DrainUntilQuiet(ISerialLine current, long deadline, CancellationToken token)
        {
            var scratch = new byte[256];
            // Starts from whichever is later, the stored next-send time or one gap from now; each
            // byte burst received pushes it out by another gap.
            long quiet = Math.Max(nextSendMs, clock.Milliseconds + frameGapMs);
            while (true)
            {
                Check(deadline, token);
                int available = current.BytesToRead;
                if (available > 0)
                {
                    // At most 256 bytes per pass, read with a short slice timeout, and the data is
                    // thrown away.
                    current.Read(scratch, 0, Math.Min(available, scratch.Length), Math.Min(ReadSliceMs, Remaining(deadline, token)));
                    quiet = clock.Milliseconds + frameGapMs;
                    continue;
                }
                if (clock.Milliseconds >= quiet) return;
                WaitUntil(quiet, deadline, token);
            }
        }

        private void ReadExactly(ISerialLine current, byte[] buffer, int offset, int count, long deadline, CancellationToken token)
        {
            int done = 0;
            while (done < count)
            {
                Check(deadline, token);
                int read;
                // A slice timeout is not an error by itself: it is retried until the overall
                // deadline or cancellation stops the loop.
                try { read = current.Read(buffer, offset + done, count - done, Math.Min(ReadSliceMs, Remaining(deadline, token))); }
                catch (TimeoutException) { Check(deadline, token); continue; }
                if (read < 0 || read > count - done) throw new IOException("Sériový port vrátil neplatný počet bajtů.");
                // A zero-byte read is taken as the port being closed, not as no data yet.
                if (read == 0) throw new IOException("Sériové spojení bylo uzavřeno před dokončením odpovědi.");
                done += read;
            }
        }

        private void WaitUntil(long until, long deadline, CancellationToken token)
        {
            while (clock.Milliseconds < until)
                clock.Wait((int)Math.Min(Math.Min(ReadSliceMs, Remaining(deadline, token)), until - clock.Milliseconds), token);
            Check(deadline, token);
        }

        private void WaitForRecovery(CancellationToken token)
        {
            // Waits out both the post-failure window and the reopen delay, bounded only by
            // cancellation, since the request timer is paused at this point.
            long until = Math.Max(recoveryUntilMs, nextOpenMs);
            while (clock.Milliseconds < until)
            {
                token.ThrowIfCancellationRequested();
                clock.Wait((int)Math.Min(ReadSliceMs, until - clock.Milliseconds), token);
            }
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Check runs first, so an expired deadline throws instead of returning a value.
        /// </summary>
        private int Remaining(long deadline, CancellationToken token) { Check(deadline, token); return (int)Math.Max(1, Math.Min(int.MaxValue, deadline - clock.Milliseconds)); }
        private void Check(long deadline, CancellationToken token) { token.ThrowIfCancellationRequested(); if (clock.Milliseconds >= deadline) throw new TimeoutException("Vypršel celkový časový limit požadavku RTU."); }

        /// <summary>
        /// Modbus CRC-16: start at 0xFFFF, XOR in each byte, then shift right eight times, XORing
        /// the reflected polynomial 0xA001 whenever the dropped bit is 1.
        /// </summary>
        internal static ushort ComputeCrc(byte[] bytes, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[offset + i];
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Fills the last two bytes of the buffer with the CRC of everything before them, low byte
        /// first.
        /// </summary>
        private static void PutCrc(byte[] bytes)
        {
            ushort crc = ComputeCrc(bytes, 0, bytes.Length - 2);
            bytes[bytes.Length - 2] = (byte)crc;
            bytes[bytes.Length - 1] = (byte)(crc >> 8);
        }

        private void ThrowIfDisposed() { if (disposed) throw new ObjectDisposedException("ModbusRtuClient", "Modbus klient byl uzavřen."); }

        private void CloseLine()
        {
            ISerialLine current;
            // The line is detached under the lock, but disposed outside it.
            lock (sync) { current = line; line = null; }
            if (current == null) return;
            try { current.Dispose(); }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            catch (UnauthorizedAccessException) { }
            finally { nextOpenMs = clock.Milliseconds + ReopenDelayMs; }
        }

        public void Dispose()
        {
            bool close;
            // A repeat Dispose returns at once; close is false if a request is running, which then
            // closes the port in its own cleanup.
            lock (sync) { if (disposed) return; disposed = true; close = !active; }
            // Cancels the linked token of any request in flight, which reports the
            // ObjectDisposedException.
            disposal.Cancel();
            if (close) CloseLine();
        }
    }

    internal sealed class RtuClock : IRtuClock
    {
        private readonly Stopwatch watch = Stopwatch.StartNew();
        public long Milliseconds { get { return watch.ElapsedMilliseconds; } }
        /// <summary>
        /// Blocks on the token's wait handle, so cancellation ends the wait early and throws; zero
        /// or negative durations return at once.
        /// </summary>
        public void Wait(int milliseconds, CancellationToken cancellationToken) { if (milliseconds > 0 && cancellationToken.WaitHandle.WaitOne(milliseconds)) cancellationToken.ThrowIfCancellationRequested(); }
    }

    internal sealed class SystemSerialLine : ISerialLine, IDisposable
    {
        private readonly System.IO.Ports.SerialPort port;
        public SystemSerialLine(SerialConnectionSettings settings)
        {
            // Parity is parsed case-insensitively from the validated name None, Even or Odd; any
            // stop-bit value other than 2 maps to One.
            port = new System.IO.Ports.SerialPort(settings.PortName, settings.BaudRate, (System.IO.Ports.Parity)Enum.Parse(typeof(System.IO.Ports.Parity), settings.Parity, true), settings.DataBits, settings.StopBits == 2 ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One);
            port.Handshake = System.IO.Ports.Handshake.None;
            // No hardware or software flow control, and DTR and RTS stay low.
            port.DtrEnable = false; port.RtsEnable = false;
        }
        public void Open() { port.Open(); }
        public int BytesToRead { get { return port.BytesToRead; } }
        /// <summary>
        /// The timeout is applied per call, so each read and write can use a different limit.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count, int timeoutMs) { port.ReadTimeout = timeoutMs; return port.Read(buffer, offset, count); }
        public void Write(byte[] buffer, int offset, int count, int timeoutMs) { port.WriteTimeout = timeoutMs; port.Write(buffer, offset, count); }
        public void Dispose() { port.Dispose(); }
    }

    /// <summary>
    /// Modbus exception odpověď.
    /// </summary>
    public sealed class ModbusException : IOException
    {
        /// <summary>
        /// The raw code from the third byte of the exception reply.
        /// </summary>
        public byte ExceptionCode { get; private set; }
        public ModbusException(byte exceptionCode) : base(Describe(exceptionCode)) { ExceptionCode = exceptionCode; }
        private static string Describe(byte code)
        {
            string reason;
            switch (code)
            {
                case 0x01: reason = "nepodporovaná funkce"; break;
                case 0x02: reason = "neplatná adresa registru"; break;
                case 0x03: reason = "neplatná hodnota nebo počet registrů"; break;
                case 0x04: reason = "vnitřní chyba zařízení"; break;
                case 0x05: reason = "požadavek byl přijat, zpracování trvá"; break;
                case 0x06: reason = "zařízení je zaneprázdněno"; break;
                case 0x08: reason = "chyba parity paměti"; break;
                case 0x0A: reason = "brána nemá dostupnou cestu k zařízení"; break;
                case 0x0B: reason = "zařízení za bránou neodpovídá"; break;
                // Codes outside the listed ones, including 0x07, get a generic text but keep their
                // hex value in the message.
                default: reason = "neznámá chyba zařízení"; break;
            }
            return "Modbus chyba 0x" + code.ToString("X2") + ": " + reason + ".";
        }
    }
}
