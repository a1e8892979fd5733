/*
 * Reads every enabled block of a profile through one Modbus client, one block at a time, and hands
 * each block's raw data and decoded signals to a callback. RunAsync validates and clones the
 * profile first, so later edits to the caller's profile do not affect a running session. Each pass
 * over the blocks is one cycle, and all cycles share one session id; with repeat set, a new cycle
 * starts IntervalMs after the previous one ends, until cancellation. Read and decode failures
 * become error text on the results, while cancellation ends the run with an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ModbusTool
{
    public sealed class BlockReader
    {
        public Task RunAsync(ToolProfile profile, bool repeat, Action<BlockReadResult> onResult, CancellationToken cancellationToken)
        {
            if (onResult == null)
                throw new ArgumentNullException("onResult");
            // Validation runs synchronously, so invalid arguments throw to the caller directly
            // instead of faulting the returned task.
            ProfileStore.Validate(profile);
            ToolProfile snapshot = ProfileStore.Clone(profile);
            return Task.Run(() => RunCoreAsync(snapshot, repeat, onResult, cancellationToken), cancellationToken);
        }

        private static async Task RunCoreAsync(ToolProfile profile, bool repeat, Action<BlockReadResult> onResult, CancellationToken cancellationToken)
        {
            // An empty enabled set throws inside the background task, so it surfaces as a faulted
            // task, not from RunAsync.
            List<ReadBlock> activeBlocks = profile.Blocks.FindAll(block => block.Enabled);
            if (activeBlocks.Count == 0)
                throw new ArgumentException("Profil nemá žádný aktivní blok.", "profile");
            string sessionId = Guid.NewGuid().ToString("D");
            long cycleId = 0L;
            // The single client is reused for every block and cycle and is disposed however the
            // loop ends, including on cancellation.
            using (IModbusReadClient client = ModbusReadClientFactory.Create(profile))
            {
                while (true)
                {
                    // The first pass has cycle 1, and every block result of one pass carries the
                    // same number.
                    cycleId++;
                    foreach (ReadBlock block in activeBlocks)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        Stopwatch stopwatch = Stopwatch.StartNew();
                        ushort[] registers = null;
                        bool[] bits = null;
                        string error = null;
                        try
                        {
                            // Function codes 1 and 2 take the bit path; every other function goes
                            // down the register path. A reply whose length differs from the
                            // block's Count is treated as a failed read.
                            if (block.Function == 1 || block.Function == 2)
                            {
                                bits = await client.ReadBitsAsync(
                                    (byte)block.UnitId, (byte)block.Function,
                                    (ushort)block.Address, (ushort)block.Count,
                                    profile.TimeoutMs, cancellationToken).ConfigureAwait(false);
                                if (bits == null || bits.Length != block.Count)
                                    throw new InvalidOperationException("Odpověď neobsahuje přesný počet požadovaných bitů.");
                            }
                            else
                            {
                                registers = await client.ReadRegistersAsync(
                                    (byte)block.UnitId, (byte)block.Function,
                                    (ushort)block.Address, (ushort)block.Count,
                                    profile.TimeoutMs, cancellationToken).ConfigureAwait(false);
                                if (registers == null || registers.Length != block.Count)
                                    throw new InvalidOperationException("Odpověď neobsahuje přesný počet požadovaných registrů.");
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown so it stops the run instead of being
                            // recorded as a block error.
                            throw;
                        }
                        catch (Exception exception)
                        {
                            // If another exception arrives after cancellation was requested, the
                            // run still ends as cancelled rather than reporting a spurious block
                            // error.
                            cancellationToken.ThrowIfCancellationRequested();
                            // Any other failure becomes the block's error, and the data is
                            // cleared; a result is still produced and the loop moves on to the
                            // next block.
                            error = exception.Message;
                            registers = null;
                            bits = null;
                        }
                        stopwatch.Stop();
                        cancellationToken.ThrowIfCancellationRequested();
                        // onResult runs on the background thread. The block copy and the cloned
                        // arrays keep the result independent of the client's buffers and the
                        // profile snapshot.
                        BlockReadResult result = new BlockReadResult
                        {
                            SessionId = sessionId,
                            CycleId = cycleId,
                            TimestampUtc = DateTime.UtcNow,
                            Block = CopyBlock(block),
                            Registers = registers == null ? null : (ushort[])registers.Clone(),
                            Bits = bits == null ? null : (bool[])bits.Clone(),
                            Signals = new List<SignalSample>(),
                            Error = error,
                            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                        };
                        // A signal belongs to a block when its Block name matches
                        // case-insensitively; disabled signals are skipped. When the block read
                        // failed, each matching signal still gets a sample that carries the block
                        // error, an empty RawHex and no value.
                        foreach (SignalDefinition signal in profile.Signals)
                        {
                            if (!signal.Enabled)
                                continue;
                            if (!string.Equals(signal.Block, block.Name, StringComparison.OrdinalIgnoreCase))
                                continue;
                            SignalSample sample = new SignalSample { Definition = CopySignal(signal), RawHex = "", Error = error };
                            if (registers != null || bits != null)
                            {
                                // A decode failure affects only this sample; the other signals of
                                // the block are still decoded.
                                try
                                {
                                    sample.RawHex = bits == null
                                        ? SignalDecoder.RawHex(signal, block, registers)
                                        : SignalDecoder.RawHex(signal, block, bits);
                                    sample.Value = bits == null
                                        ? SignalDecoder.Decode(signal, block, registers)
                                        : SignalDecoder.Decode(signal, block, bits);
                                }
                                catch (Exception exception)
                                {
                                    sample.Value = null;
                                    sample.Error = exception.Message;
                                }
                            }
                            result.Signals.Add(sample);
                        }
                        // Checking before and after the callback means no result is delivered once
                        // cancellation is requested, and a cancel raised during the callback stops
                        // the loop before the next block.
                        cancellationToken.ThrowIfCancellationRequested();
                        onResult(result);
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    if (!repeat)
                        break;
                    // The delay starts after the last block of a cycle, so the real period is
                    // IntervalMs plus the cycle's read time.
                    await Task.Delay(profile.IntervalMs, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Copies each listed property one by one; a property not listed here is left at its
        /// default in the copy.
        /// </summary>
        internal static ReadBlock CopyBlock(ReadBlock block)
        {
            return new ReadBlock
            {
                Name = block.Name,
                Enabled = block.Enabled,
                UnitId = block.UnitId,
                Function = block.Function,
                Address = block.Address,
                Count = block.Count
            };
        }

        internal static SignalDefinition CopySignal(SignalDefinition signal)
        {
            return new SignalDefinition
            {
                Block = signal.Block,
                Name = signal.Name,
                Enabled = signal.Enabled,
                Address = signal.Address,
                DataType = signal.DataType,
                Order = signal.Order,
                Factor = signal.Factor,
                Offset = signal.Offset,
                Unit = signal.Unit,
                BitIndex = signal.BitIndex,
                Inverted = signal.Inverted
            };
        }
    }
}
