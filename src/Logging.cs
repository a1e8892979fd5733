/*
 * Snapshots block read results on the caller's thread into a bounded queue, and a background task
 * writes them through ResultCsv as CSV rows, flushing after each block. The first error, either a
 * full queue or a writer exception, is kept in Failure and permanently stops new results from
 * being accepted. Blocks queued before a full-queue stop are still written. A session calls
 * TryEnqueue for each block, then CompleteAsync to drain the queue and Dispose to wait and release
 * it. ResultCsv also serves one-off exports with the same header and row layout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ModbusTool
{
    /// <summary>
    /// Decouples acquisition from CSV persistence. The bounded queue keeps
    /// memory fixed; a full queue stops logging instead of stalling polling.
    /// </summary>
    public sealed class CsvSessionLogger : IDisposable
    {
        /// <summary>
        /// Blocks that may wait for the writer before logging stops as full.
        /// </summary>
        private const Int32 QueueCapacity = 10000;

        /// <summary>
        /// Holds deep copies only, so later changes to a caller's result cannot alter what is
        /// written.
        /// </summary>
        private readonly BlockingCollection<BlockReadResult> queue;
        private readonly Task worker;
        /// <summary>
        /// Guards failure, completed and disposed, and keeps TryAdd and CompleteAdding from
        /// interleaving. Adding to a collection already marked complete throws, so every add first
        /// checks completed under this lock.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Keeps the first error message only; later errors never replace it.
        /// </summary>
        private String failure;
        private Boolean completed;
        private Boolean disposed;

        /// <summary>
        /// Logs to a new file; an existing file is never overwritten or appended to.
        /// </summary>
        public CsvSessionLogger(String path)
            : this(delegate { return ResultCsv.Open(path, FileMode.CreateNew); }, QueueCapacity)
        {
        }

        /// <summary>
        /// The writer is created on the worker thread, so a failure to open it, such as an existing
        /// file under CreateNew, appears in Failure rather than as an exception from this
        /// constructor.
        /// </summary>
        internal CsvSessionLogger(Func<TextWriter> writerFactory, Int32 capacity)
        {
            if (writerFactory == null)
            {
                throw new ArgumentNullException("writerFactory");
            }
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException("capacity");
            }
            queue = new BlockingCollection<BlockReadResult>(
                new ConcurrentQueue<BlockReadResult>(), capacity);
            worker = Task.Run(delegate { WriteLoop(writerFactory); });
        }

        public String Failure
        {
            get
            {
                lock (sync)
                {
                    return failure;
                }
            }
        }

        /// <summary>
        /// Never blocks. TryAdd fails at once when the queue holds capacity blocks; this call then
        /// records the overflow in Failure and closes the queue so the writer drains and ends, and
        /// this and every later call return false. After completion, disposal or an earlier failure
        /// it returns false without recording anything.
        /// </summary>
        public Boolean TryEnqueue(BlockReadResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }
            lock (sync)
            {
                if (disposed || completed || failure != null)
                {
                    return false;
                }
                if (queue.TryAdd(ResultCsv.Snapshot(result)))
                {
                    return true;
                }
                failure = "CSV záznam zastaven: fronta pro zápis je plná ("
                    + queue.BoundedCapacity + " bloků).";
                completed = true;
                queue.CompleteAdding();
                return false;
            }
        }

        /// <summary>
        /// Calling this more than once has no further effect. The returned task finishes once
        /// queued blocks are written or writing has failed. WriteLoop catches its exceptions, so
        /// callers should read Failure afterwards instead of expecting the task to fault.
        /// </summary>
        public Task CompleteAsync()
        {
            lock (sync)
            {
                if (!completed)
                {
                    completed = true;
                    queue.CompleteAdding();
                }
                return worker;
            }
        }

        private void WriteLoop(Func<TextWriter> writerFactory)
        {
            try
            {
                using (TextWriter writer = writerFactory())
                {
                    ResultCsv.WriteHeader(writer);
                    // Blocks until a result arrives, and ends only when adding is complete and the
                    // queue is empty, so every accepted block reaches the file unless writing
                    // fails.
                    foreach (BlockReadResult result in queue.GetConsumingEnumerable())
                    {
                        ResultCsv.WriteResult(writer, result);
                        // Disk flushing is deliberately off the polling thread.
                        writer.Flush();
                    }
                    writer.Flush();
                }
            }
            catch (Exception ex)
            {
                // Closing the queue here makes TryEnqueue refuse new results, which stops
                // producers from filling a queue that no one reads.
                lock (sync)
                {
                    if (failure == null)
                    {
                        failure = "CSV záznam zastaven: " + ex.Message;
                    }
                    completed = true;
                    queue.CompleteAdding();
                }
                // Release buffered snapshots while preserving the first error.
                BlockReadResult discard;
                while (queue.TryTake(out discard)) { }
            }
        }

        /// <summary>
        /// The lock covers only the flag. Waiting for the worker while holding it would deadlock,
        /// because the worker's error path takes the same lock. The queue is disposed only after
        /// the worker has finished with it.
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
            CompleteAsync().GetAwaiter().GetResult();
            queue.Dispose();
        }
    }

    /// <summary>Invariant, spreadsheet-friendly CSV shared by the session log and the results export.</summary>
    public static class ResultCsv
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Unlike the session log, FileMode.Create overwrites an existing file. The whole sequence
        /// is written in one pass.
        /// </summary>
        public static void Export(
            String path, IEnumerable<BlockReadResult> results)
        {
            if (results == null)
            {
                throw new ArgumentNullException("results");
            }
            using (TextWriter writer = Open(path, FileMode.Create))
            {
                WriteHeader(writer);
                foreach (BlockReadResult result in results)
                {
                    WriteResult(writer, result);
                }
            }
        }

        /// <summary>
        /// FileShare.Read lets other programs open the file for reading while it is being written.
        /// Rows end with CRLF.
        /// </summary>
        internal static TextWriter Open(String path, FileMode mode)
        {
            if (String.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Zadejte cestu CSV souboru.", "path");
            }
            // UTF-8 BOM lets Windows Excel choose the encoding reliably.
            return new StreamWriter(
                new FileStream(path, mode, FileAccess.Write, FileShare.Read),
                new UTF8Encoding(true)) { NewLine = "\r\n" };
        }

        /// <summary>
        /// Writes eighteen columns, in the order in which WriteRecord passes its values.
        /// </summary>
        internal static void WriteHeader(TextWriter writer)
        {
            WriteRow(writer,
                "session_id", "cycle_id", "timestamp_utc", "row_type", "block",
                "unit_id", "function", "address", "name", "type",
                "raw_hex", "value", "unit", "quality", "error",
                "elapsed_ms", "bit_index", "inverted");
        }

        /// <summary>
        /// Writes one error row for a failed block; otherwise it writes one raw row per coil or
        /// register at consecutive addresses, then one row per signal. Address 100 with three bits
        /// gives rows at 100, 101 and 102. Register 4660 is written with raw 1234 and value 4660.
        /// </summary>
        internal static void WriteResult(TextWriter writer, BlockReadResult result)
        {
            if (result == null || result.Block == null)
            {
                throw new ArgumentException(
                    "CSV výsledek musí obsahovat blok.");
            }
            if (!result.Success)
            {
                WriteRecord(writer, result, "block", result.Block.Address,
                    "", "", "", "", "", "error",
                    result.Error ?? "Čtení se nezdařilo.");
            }
            else if (result.Bits != null)
            {
                for (Int32 i = 0; i < result.Bits.Length; i++)
                {
                    WriteRecord(writer, result, "raw",
                        result.Block.Address + i, "", "Bool",
                        result.Bits[i] ? "01" : "00",
                        result.Bits[i] ? "1" : "0", "", "good", "");
                }
            }
            else
            {
                for (Int32 i = 0; i < result.Registers.Length; i++)
                {
                    WriteRecord(writer, result, "raw",
                        result.Block.Address + i, "", "UInt16",
                        result.Registers[i].ToString("X4", Invariant),
                        result.Registers[i].ToString(Invariant),
                        "", "good", "");
                }
            }
            if (result.Signals == null)
            {
                return;
            }
            foreach (SignalSample sample in result.Signals)
            {
                if (sample == null || sample.Definition == null)
                {
                    continue;
                }
                // A signal is good only when both its block and the signal itself succeeded. The
                // value uses the R round-trip format, and the error falls back from the signal's
                // error to the block's error to a fixed message.
                Boolean good = result.Success && sample.Success;
                WriteRecord(writer, result, "signal",
                    sample.Definition.Address, sample.Definition.Name,
                    sample.Definition.DataType,
                    result.Success ? (sample.RawHex ?? "") : "",
                    good ? sample.Value.Value.ToString("R", Invariant) : "",
                    sample.Definition.Unit, good ? "good" : "error",
                    good ? ""
                        : (sample.Error ?? result.Error ?? "Čtení se nezdařilo."),
                    sample.Definition.BitIndex, sample.Definition.Inverted);
            }
        }

        private static void WriteRecord(
            TextWriter writer,
            BlockReadResult result,
            String kind,
            Int32 address,
            String name,
            String type,
            String raw,
            String value,
            String unit,
            String quality,
            String error,
            Int32? bitIndex = null,
            Boolean inverted = false)
        {
            // An unspecified kind is taken as UTC, so such a timestamp is not shifted by the local
            // offset before the round-trip o format writes it with a UTC marker.
            DateTime timestamp = result.TimestampUtc.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(result.TimestampUtc, DateTimeKind.Utc)
                : result.TimestampUtc.ToUniversalTime();
            WriteRow(writer,
                result.SessionId,
                result.CycleId.ToString(Invariant),
                timestamp.ToString("o", Invariant),
                kind,
                result.Block.Name,
                result.Block.UnitId.ToString(Invariant),
                result.Block.Function.ToString(Invariant),
                address.ToString(Invariant),
                name,
                type,
                raw,
                value,
                unit,
                quality,
                error,
                result.ElapsedMilliseconds.ToString(Invariant),
                bitIndex == null ? "" : bitIndex.Value.ToString(Invariant),
                inverted ? "1" : "0");
        }

        /// <summary>
        /// Separates fields with semicolons, quotes every field and doubles embedded quotes, so a
        /// name a"b becomes "a""b". Any semicolon or line break inside a value stays within one
        /// field, and null becomes an empty quoted field.
        /// </summary>
        private static void WriteRow(
            TextWriter writer, params String[] values)
        {
            for (Int32 i = 0; i < values.Length; i++)
            {
                if (i > 0)
                {
                    writer.Write(';');
                }
                writer.Write('"');
                writer.Write((values[i] ?? "").Replace("\"", "\"\""));
                writer.Write('"');
            }
            writer.WriteLine();
        }

        /// <summary>
        /// Deep-copies a result for the writer thread: arrays are cloned, block and signal
        /// definitions are copied by BlockReader, and null samples or samples without a definition
        /// are dropped. Signals is always a new list, empty when the source has none.
        /// </summary>
        internal static BlockReadResult Snapshot(BlockReadResult result)
        {
            if (result.Block == null)
            {
                throw new ArgumentException(
                    "CSV výsledek musí obsahovat blok.", "result");
            }
            BlockReadResult snapshot = new BlockReadResult();
            snapshot.SessionId = result.SessionId;
            snapshot.CycleId = result.CycleId;
            snapshot.TimestampUtc = result.TimestampUtc;
            snapshot.Block = BlockReader.CopyBlock(result.Block);
            snapshot.Registers = result.Registers == null
                ? null : (ushort[])result.Registers.Clone();
            snapshot.Bits = result.Bits == null
                ? null : (Boolean[])result.Bits.Clone();
            snapshot.Signals = new List<SignalSample>();
            snapshot.Error = result.Error;
            snapshot.ElapsedMilliseconds = result.ElapsedMilliseconds;
            if (result.Signals != null)
            {
                foreach (SignalSample sample in result.Signals)
                {
                    if (sample == null || sample.Definition == null)
                    {
                        continue;
                    }
                    snapshot.Signals.Add(new SignalSample
                    {
                        Definition = BlockReader.CopySignal(sample.Definition),
                        Value = sample.Value,
                        RawHex = sample.RawHex,
                        Error = sample.Error
                    });
                }
            }
            return snapshot;
        }
    }
}
