/*
 * Provides shared test scaffolding. Ui runs every form test on one dedicated STA thread and pumps
 * its messages while waiting. LoopbackDevice serves Modbus TCP on a loopback port from fixed
 * register and bit tables, and Sample builds a profile that reads those tables. Tests pass the
 * device's Port to Sample.Profile, run their bodies through Ui.Run, and wait on form state with
 * Ui.WaitFor, which lets the form's async continuations run on that same thread. Parallel test
 * runs are switched off for the whole assembly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModbusTool.Tests
{
    /// <summary>
    /// Runs form tests one after another on one thread of their own, with the program's WinForms
    /// context: Mono's forms keep to the thread that first used them.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Holds the bodies that the UI thread takes one by one. Adding is never completed, so the
        /// thread's loop runs for the whole test process.
        /// </summary>
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        /// <summary>
        /// Created by the static initializer on first use of Ui, so every test shares this one
        /// thread.
        /// </summary>
        private static readonly Thread thread = Start();

        private static Thread Start()
        {
            Thread thread = new Thread(() =>
            {
                // Invariant culture makes culture-dependent formatting on this thread the same on
                // every machine.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                // With this context, awaits inside the form resume on this thread, but only while
                // the thread pumps messages, as WaitFor and DoEvents do.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            // WinForms needs STA for the clipboard and modal dialogs. The thread is marked
            // background above, so its endless loop never keeps the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Blocks the calling test thread until the body has run on the UI thread. It then rethrows
        /// the body's exception with its original stack trace, so xUnit reports the real failing
        /// assertion. Calling Run from inside a body would wait on itself forever, because the UI
        /// thread is the one running it.
        /// </summary>
        public static void Run(Action body)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { body(); }
                    catch (Exception exception) { failure = exception; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Applies the profile with no file path and shows the form. It then pumps pending messages
        /// once, so messages queued by showing the form are handled before the test goes on.
        /// </summary>
        public static MainForm Open(ToolProfile profile)
        {
            MainForm form = new MainForm();
            form.ApplyProfile(profile, null);
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Polls the condition every 10 ms and pumps messages between polls so the form's async
        /// work can progress. Throws TimeoutException after timeoutMs, which is 10 s by default.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Podmínka testu nenastala.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Searches all nested controls. Single fails the test when the name matches no control or
        /// more than one.
        /// </summary>
        public static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        public static string Text(Control root, string name) { return Find<Control>(root, name).Text; }

        /// <summary>
        /// PerformClick runs the click handler synchronously, and DoEvents then handles whatever
        /// the handler posted.
        /// </summary>
        public static void Click(Control root, string name) { Find<Button>(root, name).PerformClick(); Application.DoEvents(); }

        /// <summary>
        /// Looks only one level down each top menu and matches the entry's exact caption. Cast
        /// throws if a top item is not a ToolStripMenuItem.
        /// </summary>
        public static void Menu(MainForm form, string caption)
        {
            form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>())
                .Single(item => item.Text == caption).PerformClick();
            Application.DoEvents();
        }

        public static List<string> Column(Control root, string grid, string column)
        {
            // Returns one entry per grid row, in row order, each read through MainForm.CellText.
            return Find<DataGridView>(root, grid).Rows.Cast<DataGridViewRow>().Select(row => MainForm.CellText(row, column)).ToList();
        }

        /// <summary>
        /// Acts on the next modal dialog of type T from a timer, which ticks inside the dialog's
        /// own message loop.
        /// </summary>
        public static void OnDialog<T>(Action<T> act) where T : Form
        {
            // Must be called before the action that opens the dialog, because ShowDialog blocks
            // this thread until the dialog closes. The timer's ticks still arrive through the
            // dialog's own loop.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.Modal);
                if (dialog == null) return;
                // Disposing the timer first stops further ticks, so act runs only once.
                timer.Dispose();
                act(dialog);
            };
            timer.Start();
        }

        public static string TempPath(string extension)
        {
            // The GUID in N format is 32 hex digits with no hyphens, giving a fresh name on each
            // call. The extension may have several parts, such as .modbus.json.
            return Path.Combine(Path.GetTempPath(), "modbustool-" + Guid.NewGuid().ToString("N") + extension);
        }
    }

    /// <summary>
    /// A Modbus TCP device of the tests' own on 127.0.0.1: answers FC01–FC04 from Registers and
    /// Bits, with exception 02 outside them, or as the test's answer function says (null: no reply,
    /// empty: the connection closes).
    /// </summary>
    internal sealed class LoopbackDevice : IDisposable
    {
        /// <summary>
        /// Tests compare results against these arrays directly, so changing a value changes what
        /// every read test expects.
        /// </summary>
        public static readonly ushort[] Registers = { 1234, 65535, 16457, 4059, 5, 0, 300, 32768, 2, 42 };
        public static readonly bool[] Bits = { true, false, true, true, false, false, false, true, false, true };
        /// <summary>
        /// Port 0 lets the system pick a free port, and Port reads the chosen one after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<byte[], byte[]> answer;
        /// <summary>
        /// Incremented with Interlocked because connections are served on pool threads while tests
        /// read the count.
        /// </summary>
        public int Requests;

        public LoopbackDevice(Func<byte[], byte[]> answer = null)
        {
            this.answer = answer ?? Answer;
            listener.Start();
            Task.Run(AcceptAsync);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private async Task AcceptAsync()
        {
            // Loops until Dispose stops the listener, which makes the pending accept throw and
            // ends the loop.
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                // Each connection gets its own task, so a client that reconnects after a closed
                // connection is served again.
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                // The buffer is reused for every request on the connection, so an answer function
                // that keeps the bytes must copy them.
                byte[] request = new byte[12];
                try
                {
                    while (true)
                    {
                        // Every request to this device is exactly 12 bytes: 7 MBAP bytes, then
                        // function, address and count. A zero-byte read means the client closed
                        // the connection, which ends this loop.
                        for (int read = 0, n; read < 12; read += n)
                            if ((n = stream.Read(request, read, 12 - read)) == 0) return;
                        Interlocked.Increment(ref Requests);
                        byte[] response = answer(request);
                        // An empty reply closes the connection by leaving the using block without
                        // writing. A null reply writes nothing and waits for the next request.
                        if (response != null && response.Length == 0) return;
                        if (response != null) stream.Write(response, 0, response.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>MBAP header for the request's transaction and unit, then the PDU.</summary>
        public static byte[] Frame(byte[] request, params byte[] pdu)
        {
            // Bytes 2–4 stay zero, as the protocol id and the high byte of the length. Byte 5
            // counts the unit byte plus the PDU, so a 6-byte PDU gives 7. Only PDUs shorter than
            // 255 bytes fit this one-byte length.
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = request[0]; frame[1] = request[1];
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = request[6];
            pdu.CopyTo(frame, 7);
            return frame;
        }

        public static byte[] Answer(byte[] request)
        {
            // Takes the function from byte 7 and the big-endian address and count from bytes 8–11.
            return Frame(request, Pdu(request[7], (request[8] << 8) | request[9], (request[10] << 8) | request[11]));
        }

        /// <summary>The PDU of a reply to FC01–FC04, as a device with the tables above gives it.</summary>
        public static byte[] Pdu(byte function, int address, int count)
        {
            // Functions 01 and 02 read from Bits, and every other function reads from Registers.
            bool bits = function <= 2;
            // A range that ends past the table gives exception code 02 with the function's high
            // bit set. For example, FC03 at address 100 gives 0x83.
            if (address + count > (bits ? Bits.Length : Registers.Length)) return new byte[] { (byte)(function | 0x80), 2 };
            // Bits take one byte per started group of eight, so 10 coils need (10 + 7) / 8 = 2
            // bytes. Registers take two bytes each.
            byte[] data = new byte[bits ? (count + 7) / 8 : count * 2];
            for (int i = 0; i < count; i++)
            {
                // Bit i goes into byte i / 8 at bit i % 8, lowest first, so the ten Bits pack to
                // 0x8D and 0x02. Registers go high byte first, so 1234 becomes 0x04, 0xD2.
                if (bits && Bits[address + i]) data[i / 8] |= (byte)(1 << (i % 8));
                if (!bits) { data[2 * i] = (byte)(Registers[address + i] >> 8); data[2 * i + 1] = (byte)Registers[address + i]; }
            }
            // The reply PDU is the function, the byte count, and then the data.
            return new byte[] { function, (byte)data.Length }.Concat(data).ToArray();
        }

        public void Dispose() { listener.Stop(); }
    }

    internal static class Sample
    {
        /// <summary>
        /// Holding registers with two signals, coils with one, and a block outside the device's
        /// map.
        /// </summary>
        public static ToolProfile Profile(int port)
        {
            ToolProfile profile = ToolProfile.CreateDefault();
            profile.Port = port;
            // The short timeout and the 100 ms interval keep repeated reads quick in tests.
            profile.TimeoutMs = 1000;
            profile.IntervalMs = 100;
            // The third block starts at register 100, past the ten registers, so every read of
            // this profile gets one device exception.
            profile.Blocks = new List<ReadBlock>
            {
                new ReadBlock { Name = "hold", Enabled = true, UnitId = 1, Function = 3, Address = 0, Count = 10 },
                new ReadBlock { Name = "coils", Enabled = true, UnitId = 1, Function = 1, Address = 0, Count = 10 },
                new ReadBlock { Name = "outside", Enabled = true, UnitId = 1, Function = 3, Address = 100, Count = 2 }
            };
            // teplota scales register 0 by 0.1, so 1234 reads as 123.4. bit0 takes bit 0 of
            // register 4, which holds 5, so it reads 1. rele1 reads coil 0, which is true.
            profile.Signals = new List<SignalDefinition>
            {
                Signal("hold", "teplota", 0, "UInt16", "AB", 0.1),
                new SignalDefinition { Block = "hold", Name = "bit0", Enabled = true, Address = 4, DataType = "Bit", Order = "AB", Factor = 1, BitIndex = 0 },
                Signal("coils", "rele1", 0, "Bool", "", 1)
            };
            return profile;
        }

        public static SignalDefinition Signal(string block, string name, int address, string type, string order, double factor)
        {
            // Leaves every property not passed in, such as bit index and offset, at its default.
            return new SignalDefinition { Block = block, Name = name, Enabled = true, Address = address, DataType = type, Order = order, Factor = factor, Unit = "" };
        }
    }
}
