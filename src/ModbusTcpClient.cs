/*
 * Reads Modbus registers and bits over a single reusable TCP connection, one request at a time.
 * Both public read methods validate their arguments, then call ReadPduAsync, which waits its turn
 * at requestGate, connects lazily through GetConnectionAsync, writes a 12-byte request frame and
 * reads the reply header and body with cancellation attached. One linked token joins the caller's
 * token, disposal and a per-request timeout, and cancelling it closes the socket to unblock
 * pending I/O. Any failure after the gate is entered drops the connection, so the next request
 * reconnects, and Dispose cancels in-flight work and closes the socket.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ModbusTool
{
    /// <summary>
    /// Jedno sdílené TCP spojení pro Modbus TCP. Každý požadavek je atomický a cancellation token je připojen po dobu zápisu i čtení rámce.
    /// </summary>
    public sealed class ModbusTcpClient : IModbusReadClient, IDisposable
    {
        /// <summary>
        /// Guards the connection and disposed fields, which Dispose and the cancellation callback
        /// can touch from other threads.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Allows one request at a time, so transactionId, the connection and the stream are used
        /// by only one operation at once.
        /// </summary>
        private readonly SemaphoreSlim requestGate = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource disposal = new CancellationTokenSource();
        private readonly string host;
        private readonly int port;
        /// <summary>
        /// Taken once from disposal so every request can link to the same disposal signal.
        /// </summary>
        private readonly CancellationToken disposedToken;
        private TcpClient connection;
        private ushort transactionId;
        private bool disposed;

        /// <summary>
        /// Validates and trims the host and checks the port range. The connection is not opened
        /// here but on the first read.
        /// </summary>
        public ModbusTcpClient(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentException("Zadejte IP adresu nebo název zařízení.", nameof(host));
            }

            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port), "Port musí být 1 až 65535.");
            }

            this.host = host.Trim();
            this.port = port;
            disposedToken = disposal.Token;
        }

        public async Task<ushort[]> ReadRegistersAsync(byte unitId, byte function, ushort startAddress, ushort count, int timeoutMs, CancellationToken cancellationToken)
        {
            ModbusReadProtocol.Validate(function, false, startAddress, count, timeoutMs);
            // Each register takes two bytes in the reply, so reading 10 registers expects 20 data
            // bytes.
            var data = await ReadPduAsync(unitId, function, startAddress, count, count * 2, timeoutMs, cancellationToken).ConfigureAwait(false);
            // Offset 2 starts parsing after the function code and byte-count bytes of the reply
            // PDU.
            return ModbusReadProtocol.Registers(data, 2, count);
        }

        public async Task<bool[]> ReadBitsAsync(byte unitId, byte function, ushort startAddress, ushort count, int timeoutMs, CancellationToken cancellationToken)
        {
            ModbusReadProtocol.Validate(function, true, startAddress, count, timeoutMs);
            // Bits are packed eight per byte and rounded up, so 10 coils give (10+7)/8 = 2 data
            // bytes.
            var data = await ReadPduAsync(unitId, function, startAddress, count, (count + 7) / 8, timeoutMs, cancellationToken).ConfigureAwait(false);
            return ModbusReadProtocol.Bits(data, 2, count);
        }

        /// <summary>
        /// Returns the whole reply PDU (function code, byte count, data) after checking it against
        /// the request. expectedBytes is the data length the caller derived from count.
        /// </summary>
        private async Task<byte[]> ReadPduAsync(byte unitId, byte function, ushort startAddress, ushort count, int expectedBytes, int timeoutMs, CancellationToken cancellationToken)
        {
            lock (sync)
            {
                // Fails fast without allocating timers or waiting on the gate when the client is
                // already disposed.
                ThrowIfDisposed();
            }

            // The timeout starts before the gate wait, so time spent queued behind other requests
            // counts against timeoutMs.
            using var timeout = new CancellationTokenSource(timeoutMs);
            using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposedToken, timeout.Token);
            CancellationToken token = operation.Token;
            bool lockTaken = false;
            CancellationTokenRegistration registration = default;
            TcpClient client;

            try
            {
                // Požadavek nejdřív čeká sám na serializaci s ostatními Modbus operacemi.
                // Tím se timeout a registrace cancellation tokenu přesně spojí s touto operací a neresetují se při frontě za jiným zápisem/čtením.
                await requestGate.WaitAsync(token).ConfigureAwait(false);
                lockTaken = true;

                lock (sync)
                {
                    // Dispose may have run while this call waited at the gate.
                    ThrowIfDisposed();
                }
                // Closing the socket on cancellation makes any pending connect, read or write fail
                // at once instead of hanging.
                registration = token.Register(CloseConnection);

                try
                {
                    // Cancellation token předáváme každému asynchronnímu čtení a zápisu, aby čekající operace nikdy nečekaly jen na timeout.
                    token.ThrowIfCancellationRequested();
                    client = await GetConnectionAsync(token).ConfigureAwait(false);
                    NetworkStream stream = client.GetStream();
                    // transactionId is changed only while the gate is held, so each request gets
                    // its own value to match against the reply.
                    transactionId++;
                    ushort transaction = transactionId;

                    // MBAP header: transaction id, protocol id 0 (bytes 2-3 left zero), length 6
                    // counting the unit id plus the 5-byte PDU (function, start address, count),
                    // all big-endian.
                    byte[] request = new byte[12];
                    WriteUInt16(request, 0, transaction);
                    WriteUInt16(request, 4, 6);
                    request[6] = unitId;
                    request[7] = function;
                    WriteUInt16(request, 8, startAddress);
                    WriteUInt16(request, 10, count);
                    await AwaitWithCancellation(stream.WriteAsync(request, 0, request.Length, token), token).ConfigureAwait(false);

                    byte[] header = new byte[7];
                    await ReadExactlyAsync(stream, header, token).ConfigureAwait(false);
                    if (ReadUInt16(header, 0) != transaction)
                    {
                        throw new IOException("Odpověď má jiné ID transakce než požadavek.");
                    }
                    if (ReadUInt16(header, 2) != 0)
                    {
                        throw new IOException("Odpověď nemá platný identifikátor protokolu Modbus (0).");
                    }
                    if (header[6] != unitId)
                    {
                        throw new IOException("Odpověď má jiné Unit ID než požadavek.");
                    }

                    // The length field counts the unit id plus the PDU. Its minimum of 3 allows a
                    // 2-byte exception PDU.
                    int length = ReadUInt16(header, 4);
                    if (length < 3 || length > 254)
                    {
                        throw new IOException("Odpověď má neplatnou délku rámce Modbus TCP.");
                    }
                    // The unit id was already read as the seventh header byte, so the rest is
                    // length-1 bytes. For 10 registers the length is 23, giving a 22-byte PDU.
                    byte[] data = new byte[length - 1];
                    await ReadExactlyAsync(stream, data, token).ConfigureAwait(false);

                    // An exception reply echoes the function code with the high bit set (function
                    // 3 becomes 0x83), followed by one exception-code byte.
                    if (data[0] == unchecked((byte)(function | 0x80)))
                    {
                        if (data.Length != 2)
                        {
                            throw new IOException("Chybová odpověď Modbus má neplatnou délku.");
                        }
                        throw new ModbusException(data[1]);
                    }
                    if (data[0] != function)
                    {
                        throw new IOException("Odpověď obsahuje jiný kód funkce než požadavek.");
                    }
                    if (data.Length != 2 + expectedBytes)
                    {
                        throw new IOException("Délka odpovědi neodpovídá požadovanému počtu hodnot.");
                    }
                    if (data[1] != expectedBytes)
                    {
                        throw new IOException("Počet datových bajtů v odpovědi neodpovídá požadavku.");
                    }

                    // A late cancellation still wins over a completed read.
                    token.ThrowIfCancellationRequested();
                    return data;
                }
                finally
                {
                    registration.Dispose();
                }
            }
            catch (Exception exception)
            {
                // Only a request that held the gate owns the stream. Dropping its connection keeps
                // a half-read or mismatched frame from being taken as the next reply.
                if (lockTaken)
                {
                    CloseConnection();
                }

                // The checks run in order: caller cancellation first, then disposal, then timeout,
                // because the linked token fires for any of them.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Čtení bylo zrušeno.", exception, cancellationToken);
                }
                if (disposedToken.IsCancellationRequested)
                {
                    throw new ObjectDisposedException(nameof(ModbusTcpClient), "Modbus klient byl uzavřen.");
                }
                if (timeout.IsCancellationRequested)
                {
                    throw new TimeoutException("Zařízení neodpovědělo v limitu " + timeoutMs + " ms.", exception);
                }
                // Closing the socket from another thread surfaces as these exception types, which
                // are reported as a broken connection.
                if (exception is SocketException || exception is ObjectDisposedException)
                {
                    throw new IOException("TCP spojení se zařízením bylo přerušeno: " + exception.Message, exception);
                }

                throw;
            }
            finally
            {
                if (lockTaken)
                {
                    requestGate.Release();
                }
            }
        }

        // Volá se pouze uvnitř requestGate, takže nikdy nevytváří souběžná spojení a správně používá připojený CancellationToken.
        private async Task<TcpClient> GetConnectionAsync(CancellationToken token)
        {
            lock (sync)
            {
                ThrowIfDisposed();
                if (connection != null)
                {
                    return connection;
                }
            }

            IPAddress[] addresses;
            // A literal IP address skips DNS.
            if (IPAddress.TryParse(host, out IPAddress literal))
            {
                addresses = new[] { literal };
            }
            else
            {
                addresses = await AwaitWithCancellation(Dns.GetHostAddressesAsync(host), token).ConfigureAwait(false);
                // Reorders the resolved addresses so IPv4 entries are tried before the others,
                // keeping their relative order.
                IPAddress[] ordered = new IPAddress[addresses.Length];
                int target = 0;
                foreach (IPAddress candidate in addresses)
                {
                    if (candidate.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ordered[target++] = candidate;
                    }
                }
                foreach (IPAddress candidate in addresses)
                {
                    if (candidate.AddressFamily != AddressFamily.InterNetwork)
                    {
                        ordered[target++] = candidate;
                    }
                }
                addresses = ordered;
            }

            Exception lastError = null;
            foreach (IPAddress address in addresses)
            {
                token.ThrowIfCancellationRequested();
                // Address families other than IPv4 and IPv6 cannot be used with TcpClient here and
                // are skipped.
                if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    continue;
                }

                var candidate = new TcpClient(address.AddressFamily)
                {
                    NoDelay = true
                };

                lock (sync)
                {
                    if (disposed)
                    {
                        candidate.Close();
                        ThrowIfDisposed();
                    }
                    // The candidate is stored before connecting so that Dispose or cancellation
                    // can close it mid-connect through CloseConnection.
                    connection = candidate;
                }

                try
                {
                    token.ThrowIfCancellationRequested();
                    await AwaitWithCancellation(candidate.ConnectAsync(address, port), token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    return candidate;
                }
                catch (Exception exception)
                {
                    // Clears the half-open candidate before moving to the next address.
                    CloseConnection();
                    token.ThrowIfCancellationRequested();
                    // Only socket and I/O failures move on to the next address. Any other
                    // exception is rethrown.
                    if (!(exception is SocketException) && !(exception is IOException))
                    {
                        throw;
                    }
                    lastError = exception;
                }
            }

            // If resolution returned no usable address, lastError stays null and the exception has
            // no inner cause.
            throw new IOException("Nelze se připojit k zařízení " + host + ":" + port + ".", lastError);
        }

        /// <summary>
        /// Fills the whole buffer, because a single ReadAsync may return fewer bytes than
        /// requested.
        /// </summary>
        private static async Task ReadExactlyAsync(NetworkStream stream, byte[] buffer, CancellationToken token)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                token.ThrowIfCancellationRequested();
                int count = await AwaitWithCancellation(stream.ReadAsync(buffer, read, buffer.Length - read, token), token).ConfigureAwait(false);
                // A zero-byte read means the peer closed the stream, so the frame can never
                // complete.
                if (count == 0)
                {
                    throw new IOException("Zařízení uzavřelo TCP spojení před dokončením odpovědi.");
                }
                read += count;
            }
        }

        // Starší .NET Framework 4.8 nemá Task.WaitAsync(CancellationToken).
        // Tento pomocník při zrušení tokenu okamžitě ukončí čekání na probíhající connect/read/write a nečeká, až task doběhne.
        // Na task, na který se už nečeká, se jen připojí continuation, která převezme jeho případnou chybu.
        private static async Task AwaitWithCancellation(Task task, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                ObserveFailure(task);
                token.ThrowIfCancellationRequested();
            }
            // An already completed task is awaited directly, which rethrows its own exception,
            // with no registration needed.
            if (task.IsCompleted)
            {
                await task.ConfigureAwait(false);
                return;
            }

            // The registration completes canceled when the token fires, so WhenAny returns without
            // waiting for the I/O task.
            var canceled = new TaskCompletionSource<bool>();
            using (token.Register(() => canceled.TrySetResult(true)))
            {
                Task completed = await Task.WhenAny(task, canceled.Task).ConfigureAwait(false);
                if (!ReferenceEquals(completed, task))
                {
                    ObserveFailure(task);
                    token.ThrowIfCancellationRequested();
                }
            }
            // Covers cancellation that arrives right as the task finishes, so cancellation takes
            // precedence over a result.
            if (token.IsCancellationRequested)
            {
                ObserveFailure(task);
                token.ThrowIfCancellationRequested();
            }
            await task.ConfigureAwait(false);
        }

        private static async Task<T> AwaitWithCancellation<T>(Task<T> task, CancellationToken token)
        {
            await AwaitWithCancellation((Task)task, token).ConfigureAwait(false);
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the Exception of an abandoned faulted task so its failure counts as observed. The
        /// options skip successful and canceled tasks.
        /// </summary>
        private static void ObserveFailure(Task task)
        {
            task.ContinueWith(failed => { _ = failed.Exception; }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }

        /// <summary>
        /// Big-endian decode: bytes 0x01, 0x02 give 0x0102 = 258.
        /// </summary>
        private static ushort ReadUInt16(byte[] data, int offset)
        {
            return unchecked((ushort)((data[offset] << 8) | data[offset + 1]));
        }

        /// <summary>
        /// Writes the high byte first, as Modbus TCP is big-endian.
        /// </summary>
        private static void WriteUInt16(byte[] data, int offset, ushort value)
        {
            data[offset] = unchecked((byte)(value >> 8));
            data[offset + 1] = unchecked((byte)value);
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ModbusTcpClient), "Modbus klient byl uzavřen.");
            }
        }

        /// <summary>
        /// Swaps the field to null under the lock and closes the socket outside it, so a concurrent
        /// caller closes a given connection only once.
        /// </summary>
        private void CloseConnection()
        {
            TcpClient connectionToClose;
            lock (sync)
            {
                connectionToClose = connection;
                connection = null;
            }

            if (connectionToClose != null)
            {
                connectionToClose.Close();
            }
        }

        /// <summary>
        /// Repeated calls return early. The flag is set under sync, so GetConnectionAsync sees it
        /// before storing a new connection.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
            }

            // Uzavření socketu odblokuje probíhající async connect/read/write. Vlastnictví requestGate dál zajišťuje, že se zdroje
            // nebudou uvolňovat pod aktivní operací; čekající volání pak dostanou ObjectDisposedException místo přístupu k uvolněným zdrojům.
            disposal.Cancel();
            CloseConnection();
        }
    }
}
