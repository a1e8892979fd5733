/*
 * Checks the read path end to end: BlockReader polling a LoopbackDevice, BlockReadResult success
 * rules, the CSV session logger, the ResultCsv row format, and the MainForm and SignalEditorForm
 * dialogs driven through the Ui helpers. A BlockReader pass reports one result per enabled block,
 * tagged with a shared session ID and a cycle number. The logger and the grid consume those
 * results while reading continues. UI tests run inside Ui.Run, find controls by name and assert on
 * the status texts the forms show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ModbusTool.Tests
{
    public class ReadingTests
    {
        [Fact]
        public void BlockReader_GoesOnAfterAFailedBlockAndGivesItsSignalsTheError()
        {
            List<BlockReadResult> results = new List<BlockReadResult>();
            // Port 0 is replaced by the loopback device's port once the device is open.
            ToolProfile profile = Sample.Profile(0);
            // Sample.Signal takes the block first and the name second. This adds signal mimo to
            // block outside at address 100, which the test expects the device to reject with
            // Modbus exception 0x02.
            profile.Signals.Add(Sample.Signal("outside", "mimo", 100, "UInt16", "AB", 1));
            // The disabled second block must produce no result at all, so only hold and outside
            // appear.
            profile.Blocks[1].Enabled = false;
            using (LoopbackDevice device = new LoopbackDevice())
            {
                profile.Port = device.Port;
                // The run completes after one pass here. The failure of outside must not stop the
                // run, and every result must share one session ID and cycle 1.
                new BlockReader().RunAsync(profile, false, results.Add, CancellationToken.None).Wait();
            }
            Assert.Equal(new[] { "hold", "outside" }, results.Select(r => r.Block.Name));
            Assert.Equal(new[] { true, false }, results.Select(r => r.Success));
            Assert.Equal(new double?[] { 123.4, 1 }, results[0].Signals.Select(s => s.Value));
            SignalSample failed = results[1].Signals.Single();
            Assert.Equal(new object[] { false, "Modbus chyba 0x02: neplatná adresa registru." }, new object[] { failed.Success, failed.Error });
            Assert.Single(results.Select(r => r.SessionId).Distinct());
            Assert.All(results, r => Assert.Equal(1, r.CycleId));
        }

        [Fact]
        public void BlockReader_RefusesAProfileWithoutEnabledBlocks()
        {
            ToolProfile profile = Sample.Profile(502);
            profile.Blocks.ForEach(b => b.Enabled = false);
            // RunAsync itself must not throw. The missing-block error surfaces only when the task
            // is waited on, wrapped in AggregateException.
            Task run = new BlockReader().RunAsync(profile, true, r => { }, CancellationToken.None);
            Assert.StartsWith("Profil nemá žádný aktivní blok.", Assert.Throws<AggregateException>(() => run.Wait()).InnerException.Message);
        }

        [Fact]
        public void BlockReadResult_SucceedsOnlyWithExactlyTheDataOfItsFunction()
        {
            ReadBlock coils = new ReadBlock { Name = "c", Function = 1, Count = 2 };
            ReadBlock registers = new ReadBlock { Name = "r", Function = 4, Count = 2 };
            // Success needs exactly Count items in the array that matches the function (bits for
            // FC01/FC02, registers for FC03/FC04), with the other array null and no Error. Three
            // bits for a count of 2 fail, and so do both arrays present together.
            Assert.True(new BlockReadResult { Block = coils, Bits = new bool[2] }.Success);
            Assert.False(new BlockReadResult { Block = coils, Bits = new bool[3] }.Success);
            Assert.False(new BlockReadResult { Block = coils, Bits = new bool[2], Registers = new ushort[2] }.Success);
            Assert.True(new BlockReadResult { Block = registers, Registers = new ushort[2] }.Success);
            Assert.False(new BlockReadResult { Block = registers, Registers = new ushort[2], Error = "x" }.Success);
            // A sample that holds a value still fails when Error is set.
            Assert.False(new SignalSample { Value = 1, Error = "x" }.Success);
        }

        [Fact]
        public void CsvLog_RefusesAnExistingFileAndReportsAWriteFailureWhileReadingGoesOn()
        {
            string existing = Ui.TempPath(".csv");
            // This content must survive. It is checked only after the form has closed.
            File.WriteAllText(existing, "historie");
            using (LoopbackDevice device = new LoopbackDevice())
                Ui.Run(() =>
                {
                    using (MainForm form = Ui.Open(Sample.Profile(device.Port)))
                    {
                        Ui.Find<CheckBox>(form, "loggingBox").Checked = true;
                        Ui.Find<TextBox>(form, "logPathBox").Text = existing;
                        // Choosing an existing file stops the read before it starts, so
                        // ReadIsRunning stays false.
                        Ui.Click(form, "readButton");
                        Assert.Equal("Pro záznam vyberte nový soubor; existující historie se nepřepisuje.", Ui.Text(form, "statusLabel"));
                        Assert.False(form.ReadIsRunning);
                        // A path inside a directory named after an existing file cannot be
                        // created. The logger fails while blocks keep being read, and the grid
                        // still shows two good blocks and one failed block.
                        Ui.Find<TextBox>(form, "logPathBox").Text = Path.Combine(existing + ".missing", "log.csv");
                        Ui.Click(form, "readButton");
                        Ui.WaitFor(() => !form.ReadIsRunning);
                        Assert.StartsWith("ZÁZNAM ZASTAVEN: CSV záznam zastaven:", Ui.Text(form, "logStatusLabel"));
                        Assert.Equal(new[] { "OK", "OK", "CHYBA" }, Ui.Column(form, "blocksGrid", "state"));
                    }
                });
            Assert.Equal("historie", File.ReadAllText(existing));
            File.Delete(existing);
        }

        [Fact]
        public void SessionLogger_StopsForGoodWhenItsQueueIsFull()
        {
            using (ManualResetEventSlim open = new ManualResetEventSlim())
            using (StringWriter output = new StringWriter())
            {
                // The writer factory blocks on open, so the first result waits in a queue of
                // capacity 1. The second TryEnqueue finds the queue full, which sets Failure.
                CsvSessionLogger logger = new CsvSessionLogger(() => { open.Wait(); return output; }, 1);
                BlockReadResult result = new BlockReadResult { SessionId = "s", Block = new ReadBlock { Name = "b", Function = 3, Count = 1 }, Registers = new ushort[] { 7 } };
                Assert.True(logger.TryEnqueue(result));
                Assert.False(logger.TryEnqueue(result));
                Assert.Equal("CSV záznam zastaven: fronta pro zápis je plná (1 bloků).", logger.Failure);
                // Releasing the writer and disposing writes out only the accepted result, which
                // gives two lines. The logger then stays stopped.
                open.Set();
                logger.Dispose();
                Assert.Equal(2, output.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
                Assert.False(logger.TryEnqueue(result));
            }
        }

        [Fact]
        public void ResultCsv_WritesAFailedBlockAsOneRowAndItsSignalsWithTheError()
        {
            // The quote in the block name must appear doubled inside its quoted field.
            ReadBlock block = new ReadBlock { Name = "b\"1", Function = 3, Address = 5, Count = 2, UnitId = 1 };
            BlockReadResult result = new BlockReadResult
            {
                SessionId = "s", CycleId = 3, TimestampUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), Block = block, Error = "timeout",
                Signals = new List<SignalSample> { new SignalSample { Definition = Sample.Signal("b\"1", "t", 5, "UInt16", "AB", 1), Value = 5 } }
            };
            // A block with Error writes one block row plus one row per signal, each carrying the
            // error text. The signal row has no decoded value even though the sample holds 5. The
            // timestamp is written in round-trip form with seven fraction digits and Z.
            StringWriter output = new StringWriter();
            ResultCsv.WriteResult(output, result);
            string[] rows = output.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("\"s\";\"3\";\"2026-01-02T03:04:05.0000000Z\";\"block\";\"b\"\"1\";\"1\";\"3\";\"5\";\"\";\"\";\"\";\"\";\"\";\"error\";\"timeout\";\"0\";\"\";\"0\"", rows[0]);
            Assert.Equal("\"s\";\"3\";\"2026-01-02T03:04:05.0000000Z\";\"signal\";\"b\"\"1\";\"1\";\"3\";\"5\";\"t\";\"UInt16\";\"\";\"\";\"\";\"error\";\"timeout\";\"0\";\"\";\"0\"", rows[1]);
        }

        [Fact]
        public void SignalEditor_KeepsTheGraphOnARenamedSignalWhenAnotherIsAdded()
        {
            ToolProfile profile = Sample.Profile(502);
            profile.Signals[0].Name = "signal1";
            // The graph holds signal1's key, so the test can check that the key follows a rename.
            profile.GraphSignals.Add(profile.Signals[0].Key);
            Ui.Run(() =>
            {
                using (SignalEditorForm editor = new SignalEditorForm(profile))
                {
                    editor.Show();
                    DataGridView table = Ui.Find<DataGridView>(editor, "signalDefinitionsGrid");
                    table.Rows[0].Cells["name"].Value = "teplota";
                    // The new row is appended after the three existing ones and reuses the freed
                    // default name signal1. The graph must still point at hold/teplota, not at the
                    // new signal that took the old name.
                    Ui.Click(editor, "addSignalButton");
                    Assert.Equal("signal1", MainForm.CellText(table.Rows[3], "name"));
                    Ui.Click(editor, "acceptSignalsButton");
                    Assert.Equal(new[] { SignalDefinition.MakeKey("hold", "teplota") }, editor.Result.GraphSignals);
                }
            });
        }

        [Fact]
        public void SignalEditor_ShowsAValidationErrorAndKeepsTheDialogOpen()
        {
            Ui.Run(() =>
            {
                using (SignalEditorForm editor = new SignalEditorForm(Sample.Profile(502)))
                {
                    editor.Show();
                    DataGridView table = Ui.Find<DataGridView>(editor, "signalDefinitionsGrid");
                    // Changing the type to UInt32 refills the order with ABCD. Address 9 then puts
                    // the second register outside hold.
                    table.Rows[0].Cells["type"].Value = "UInt32";
                    Assert.Equal("ABCD", MainForm.CellText(table.Rows[0], "order"));
                    table.Rows[0].Cells["address"].Value = "9";
                    // A failed accept leaves Result null and keeps the dialog open. The message
                    // appears in the first control of the panel nested inside signalEditorLayout.
                    Ui.Click(editor, "acceptSignalsButton");
                    Assert.Null(editor.Result);
                    Assert.Equal("Signál „teplota“ nemá všechny registry uvnitř bloku „hold“.", editor.Controls.Find("signalEditorLayout", false)[0].Controls.OfType<TableLayoutPanel>().Single().Controls[0].Text);
                }
            });
        }
    }
}
