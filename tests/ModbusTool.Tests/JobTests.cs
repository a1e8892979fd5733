/*
 * Drives whole jobs of the program through MainForm, each test on the shared UI thread from
 * Ui.Run, with a LoopbackDevice or FakeSerialLine in place of real hardware. A typical test opens
 * the form with Sample.Profile, clicks buttons or menu entries by name, and waits until
 * ReadIsRunning turns false. It then compares grid columns and status texts against values worked
 * out from the device's tables. Dialogs are answered through Ui.OnDialog, registered before the
 * click that opens them. Files go to unique temp paths and are read and deleted after Ui.Run
 * returns.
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
    /// <summary>One test a job, through MainForm as the program runs it.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_OpensMainWindowWithIconLogoMenusAndTabs()
        {
            Ui.Run(() =>
            {
                // The form is never shown: the icon, logo, menus, tabs and version subtitle are
                // expected to be in place right after construction.
                using (MainForm form = new MainForm())
                {
                    Assert.NotNull(form.Icon);
                    Assert.NotNull(Ui.Find<PictureBox>(form, "brandLogo").Image);
                    Assert.Equal(new[] { "Profil", "Výsledky", "Nápověda" }, form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                    Assert.Equal(new[] { "Bloky", "Hodnoty", "Registry a bity", "Grafy", "Binární vstupy" },
                        Ui.Find<TabControl>(form, "tabs").TabPages.Cast<TabPage>().Select(p => p.Text));
                    Assert.EndsWith("v" + AppInfo.Version, Ui.Text(form, "productSubtitleLabel"));
                }
            });
        }

        [Fact]
        public void ReadOnceOverTcp_ShowsBlockStatesSignalsRegistersAndBinaryInputs()
        {
            // The device is disposed only after Ui.Run returns, so it keeps serving while the form
            // reads.
            using (LoopbackDevice device = new LoopbackDevice())
                Ui.Run(() =>
                {
                    using (MainForm form = Ui.Open(Sample.Profile(device.Port)))
                    {
                        Ui.Click(form, "readButton");
                        // The read runs asynchronously, and this wait pumps messages until it
                        // finishes.
                        Ui.WaitFor(() => !form.ReadIsRunning);
                        Assert.StartsWith("Hotovo", Ui.Text(form, "statusLabel"));
                        // The third block, outside, reads past the register table and so fails
                        // with exception 02.
                        Assert.Equal(new[] { "OK", "OK", "CHYBA" }, Ui.Column(form, "blocksGrid", "state"));
                        Assert.Equal("Modbus chyba 0x02: neplatná adresa registru.", Ui.Column(form, "blocksGrid", "error")[2]);
                        // 123.4 is register 0 (1234) times 0.1. The two 1s are bit 0 of register 4
                        // (value 5) and coil 0.
                        Assert.Equal(new[] { "123.4", "1", "1" }, Ui.Column(form, "valuesGrid", "value"));
                        // 1234 in hex is 0x04D2.
                        Assert.Equal("0x04D2", Ui.Column(form, "grid", "hex")[0]);
                        // Both binary signals read 1, so both rows show the active state.
                        Assert.Equal(new[] { "●  1 · Aktivní", "●  1 · Aktivní" }, Ui.Column(form, "binaryGrid", "state"));
                    }
                });
        }

        [Fact]
        public void ReadRepeatedly_RunsCyclesUntilStopped()
        {
            using (LoopbackDevice device = new LoopbackDevice())
                Ui.Run(() =>
                {
                    using (MainForm form = Ui.Open(Sample.Profile(device.Port)))
                    {
                        Ui.Click(form, "pollButton");
                        // Waiting for the second cycle proves that polling repeats, not just that
                        // the first read happened.
                        Ui.WaitFor(() => Ui.Text(form, "summaryLabel").StartsWith("Cyklus #2"));
                        Ui.Click(form, "stopButton");
                        Ui.WaitFor(() => !form.ReadIsRunning);
                        Assert.StartsWith("Čtení zastaveno", Ui.Text(form, "statusLabel"));
                        // With polling stopped, no new request may arrive during three 100 ms
                        // intervals.
                        int requests = device.Requests;
                        Thread.Sleep(300);
                        Assert.Equal(requests, device.Requests);
                    }
                });
        }

        [Fact]
        public void ReadOverRtu_DecodesFramedRepliesAndDeviceExceptions()
        {
            // The factory lambda always returns this one line, so its Requests stay readable after
            // the client is disposed.
            FakeSerialLine line = new FakeSerialLine();
            SerialConnectionSettings settings = SerialConnectionSettings.CreateDefault();
            using (ModbusRtuClient client = new ModbusRtuClient(settings, () => line, null))
            {
                // Unit 1, FC03, address 0, count 3 returns the first three registers.
                Assert.Equal(LoopbackDevice.Registers.Take(3), client.ReadRegistersAsync(1, 3, 0, 3, 1000, CancellationToken.None).Result);
                Assert.Equal(LoopbackDevice.Bits, client.ReadBitsAsync(1, 1, 0, 10, 1000, CancellationToken.None).Result);
                // FC04 at address 100 runs past the table. The device exception reaches Wait
                // wrapped in an AggregateException and carries code 2.
                AggregateException failure = Assert.Throws<AggregateException>(() => client.ReadRegistersAsync(1, 4, 100, 2, 1000, CancellationToken.None).Wait());
                Assert.Equal(2, Assert.IsType<ModbusException>(failure.InnerException).ExceptionCode);
            }
            // The first frame is unit, function, address 0 and count 3, followed by two CRC bytes.
            Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 3, 0x05, 0xCB }, line.Requests[0]);
        }

        [Fact]
        public void SaveProfile_WritesTheEditedProfileToItsFile()
        {
            // The file does not exist yet, and saving creates it.
            string path = Ui.TempPath(".modbus.json");
            Ui.Run(() =>
            {
                using (MainForm form = new MainForm())
                {
                    form.ApplyProfile(Sample.Profile(1502), path);
                    form.Show();
                    // Any edit marks the profile as changed, shown by a trailing * in the title,
                    // and saving removes the mark.
                    Ui.Find<TextBox>(form, "hostBox").Text = "localhost";
                    Assert.EndsWith("*", form.Text);
                    Ui.Menu(form, "Uložit");
                    Assert.False(form.Text.EndsWith("*"));
                }
            });
            // Read back only after Ui.Run has returned, so the form is closed.
            ToolProfile saved = ProfileStore.Load(path);
            File.Delete(path);
            Assert.Equal("localhost", saved.Host);
            Assert.Equal(new[] { "hold", "coils", "outside" }, saved.Blocks.Select(b => b.Name));
        }

        [Fact]
        public void CsvImportAndExport_ReplaceAndWriteBlocksAndSignals()
        {
            string blocks = Ui.TempPath(".csv"), signals = Ui.TempPath(".csv");
            // Addresses in the CSV may be hex, so 0x10 means 16. The third block is disabled.
            File.WriteAllText(blocks, "block;unit_id;function;address;count;enabled\r\nhold;1;3;0x0;10;1\r\ncoils;1;1;0;10;1\r\nvstupy;2;2;0x10;8;0\r\n");
            Ui.Run(() =>
            {
                using (MainForm form = Ui.Open(Sample.Profile(1502)))
                {
                    // Importing replaces the block list rather than appending to it, so the
                    // sample's outside block is gone.
                    form.ApplyImportedBlocks(blocks);
                    ToolProfile imported = form.CurrentProfile;
                    Assert.Equal(new[] { "hold", "coils", "vstupy" }, imported.Blocks.Select(b => b.Name));
                    Assert.Equal(16, imported.Blocks[2].Address);
                    // Exporting, clearing and re-importing round-trips the three signals through
                    // the file.
                    ProfileStore.ExportSignals(signals, imported);
                    imported.Signals.Clear();
                    form.ApplyProfile(imported, null);
                    form.ApplyImportedSignals(signals);
                    Assert.Equal(new[] { "teplota", "bit0", "rele1" }, form.CurrentProfile.Signals.Select(s => s.Name));
                }
            });
            // The file is expected to start with a byte order mark and to write the 0.1 factor
            // with a decimal comma, even though this thread uses the invariant culture.
            Assert.StartsWith("\uFEFFblock;name;address;type;order;factor;offset;unit;enabled;bit_index;inverted\r\nhold;teplota;0;UInt16;AB;0,1;0;;1;;0", File.ReadAllText(signals));
        }

        [Fact]
        public void BlockTable_ActsOnTheSelectedBlockWithAnEditPending()
        {
            // The default profile holds a block named blok1. blok2, at row 1, is the block every
            // action targets.
            ToolProfile profile = ToolProfile.CreateDefault();
            profile.Blocks.Add(new ReadBlock { Name = "blok2", Enabled = true, UnitId = 2, Function = 4, Address = 20, Count = 5 });
            profile.Blocks.Add(new ReadBlock { Name = "blok3", Enabled = true, UnitId = 1, Function = 3, Address = 0, Count = 1 });
            // These are the block names expected after each button while blok2 is selected. Remove
            // drops it, the moves shift it, and duplicate and add append blok4.
            Dictionary<string, string> expected = new Dictionary<string, string>
            {
                { "removeBlockButton", "blok1 blok3" },
                { "moveUpButton", "blok2 blok1 blok3" },
                { "moveDownButton", "blok1 blok3 blok2" },
                { "duplicateBlockButton", "blok1 blok2 blok3 blok4" },
                { "addBlockButton", "blok1 blok2 blok3 blok4" }
            };
            Ui.Run(() =>
            {
                using (MainForm form = Ui.Open(profile))
                {
                    DataGridView grid = Ui.Find<DataGridView>(form, "blocksGrid");
                    foreach (KeyValuePair<string, string> action in expected)
                    {
                        // Reloading the same profile each round makes every action start from
                        // blok1, blok2, blok3.
                        form.ApplyProfile(profile, null);
                        grid.CurrentCell = grid.Rows[1].Cells["count"];
                        // The new count exists only in the grid, not yet in the profile. Moving to
                        // another cell of the same row keeps blok2 selected, and the button must
                        // still carry the 6 into the result.
                        grid.CurrentCell.Value = "6";
                        grid.CurrentCell = grid.Rows[1].Cells["block"];
                        Ui.Click(form, action.Key);
                        ToolProfile result = form.CurrentProfile;
                        Assert.Equal(action.Value, string.Join(" ", result.Blocks.Select(b => b.Name)));
                        Assert.All(result.Blocks.Where(b => b.Name == "blok2"), b => Assert.Equal(6, b.Count));
                        // The duplicate copies blok2 with the edited count: unit 2, function 4,
                        // address 20, count 6.
                        if (action.Key == "duplicateBlockButton") Assert.Equal(new[] { 2, 4, 20, 6 }, new[] { result.Blocks[3].UnitId, result.Blocks[3].Function, result.Blocks[3].Address, result.Blocks[3].Count });
                        // The selection follows the block: an added or duplicated row lands at
                        // index 3, moving up puts blok2 at 0, and moving down puts it at 2. After
                        // a removal nothing is checked.
                        if (action.Key != "removeBlockButton") Assert.Equal(action.Key == "addBlockButton" || action.Key == "duplicateBlockButton" ? 3 : action.Key == "moveUpButton" ? 0 : 2, grid.CurrentCell.RowIndex);
                    }
                }
            });
        }

        [Fact]
        public void SignalDefinitions_AddedInTheDialogReachTheProfile()
        {
            Ui.Run(() =>
            {
                using (MainForm form = Ui.Open(Sample.Profile(1502)))
                {
                    // Registered before the click, because the dialog is modal and holds the click
                    // until it closes.
                    Ui.OnDialog<SignalEditorForm>(editor =>
                    {
                        Ui.Click(editor, "addSignalButton");
                        // The sample already has three signals, so the added signal is row 3.
                        DataGridViewRow row = Ui.Find<DataGridView>(editor, "signalDefinitionsGrid").Rows[3];
                        row.Cells["name"].Value = "tlak";
                        // The hex address and the comma factor are expected to parse to 2 and 0.5.
                        // The block hold and the order ABCD are expected from the new row's
                        // defaults, since they are not typed.
                        row.Cells["address"].Value = "0x2";
                        row.Cells["type"].Value = "Int32";
                        row.Cells["factor"].Value = "0,5";
                        row.Cells["unit"].Value = "kPa";
                        Ui.Click(editor, "acceptSignalsButton");
                    });
                    // Returns only after the dialog has been accepted, so the profile already
                    // holds the new signal.
                    Ui.Click(form, "signalsButton");
                    SignalDefinition added = form.CurrentProfile.Signals.Last();
                    Assert.Equal(new object[] { "hold", "tlak", 2, "Int32", "ABCD", 0.5, "kPa" },
                        new object[] { added.Block, added.Name, added.Address, added.DataType, added.Order, added.Factor, added.Unit });
                    Assert.EndsWith("*", form.Text);
                }
            });
        }

        [Fact]
        public void CreateBitSignals_AddsTheMissingBitsOfTheSelectedRegister()
        {
            using (LoopbackDevice device = new LoopbackDevice())
                Ui.Run(() =>
                {
                    using (MainForm form = Ui.Open(Sample.Profile(device.Port)))
                    {
                        // A read comes first, so the raw register grid has rows to select.
                        Ui.Click(form, "readButton");
                        Ui.WaitFor(() => !form.ReadIsRunning);
                        // Tab index 2 is the page for registers and bits.
                        Ui.Find<TabControl>(form, "tabs").SelectedIndex = 2;
                        DataGridView raw = Ui.Find<DataGridView>(form, "grid");
                        // Row 4 is register 4, for which the sample already defines bit0. So only
                        // 15 of its 16 bits are new, and the last one is Bit15.
                        raw.CurrentCell = raw.Rows[4].Cells[0];
                        Ui.Click(form, "createBitsButton");
                        Assert.Equal("Přidáno bitových signálů: 15. Názvy a inverzi upravíte v Definicích signálů.", Ui.Text(form, "statusLabel"));
                        List<SignalDefinition> bits = form.CurrentProfile.Signals.Where(s => s.DataType == "Bit").ToList();
                        Assert.Equal(16, bits.Count);
                        Assert.All(bits, s => Assert.Equal(4, s.Address));
                        Assert.Equal("Bit15", bits.Last().Name);
                    }
                });
        }

        [Fact]
        public void LiveGraphs_KeepAGapForEveryFailedOrStoppedRead()
        {
            // The capacity is 3, so four adds drop the first point.
            HistoryBuffer buffer = new HistoryBuffer(3);
            DateTime start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            buffer.Add(start, 1);
            buffer.Add(start.AddSeconds(1), null);
            // NaN is stored like null, as a gap: both middle points come back with no value.
            buffer.Add(start.AddSeconds(2), double.NaN);
            buffer.Add(start.AddSeconds(3), 4);
            Assert.Equal(new double?[] { null, null, 4 }, buffer.ToArray().Select(p => p.Value));
            // The oldest kept point is the second one added, one second after start.
            Assert.Equal(start.AddSeconds(1), buffer.ToArray()[0].TimestampUtc);
            ToolProfile profile = Sample.Profile(502);
            // Five graph signals are refused with a FormatException, and four pass.
            Assert.Equal("Graf může obsahovat nejvýše čtyři signály.", Assert.ThrowsAny<FormatException>(() => ProfileStore.Validate(WithGraphs(profile, 5))).Message);
            ProfileStore.Validate(WithGraphs(profile, 4));
        }

        /// <summary>
        /// Works on a clone so the caller's profile stays unchanged. Signals s0 to sN-1 read
        /// registers 0 to N-1 of hold, and each goes on the graph by its Key.
        /// </summary>
        private static ToolProfile WithGraphs(ToolProfile profile, int count)
        {
            ToolProfile copy = ProfileStore.Clone(profile);
            copy.Signals.Clear();
            copy.GraphSignals.Clear();
            for (int i = 0; i < count; i++)
            {
                copy.Signals.Add(Sample.Signal("hold", "s" + i, i, "UInt16", "AB", 1));
                copy.GraphSignals.Add(copy.Signals[i].Key);
            }
            return copy;
        }

        [Fact]
        public void CsvLog_WritesEveryBlockOfTheReadToANewFile()
        {
            string path = Ui.TempPath(".csv");
            using (LoopbackDevice device = new LoopbackDevice())
                Ui.Run(() =>
                {
                    using (MainForm form = Ui.Open(Sample.Profile(device.Port)))
                    {
                        // Enabling logging and giving a path before the read makes that single
                        // read write its rows to the file.
                        Ui.Find<CheckBox>(form, "loggingBox").Checked = true;
                        Ui.Find<TextBox>(form, "logPathBox").Text = path;
                        Ui.Click(form, "readButton");
                        Ui.WaitFor(() => !form.ReadIsRunning);
                        Assert.Equal("Záznam dokončen.", Ui.Text(form, "logStatusLabel"));
                    }
                });
            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            Assert.StartsWith("\uFEFF\"session_id\";\"cycle_id\"", lines[0]);
            // The file holds a header and then each block's rows in order: 10 registers and 2
            // signals for hold, 10 coils and 1 signal, and one error row for outside. That makes
            // 25 lines in all.
            Assert.Equal(1 + 10 + 2 + 10 + 1 + 1, lines.Length);
            // The last line, index 24, is the failed block, with empty value fields and the
            // device's error text.
            Assert.Contains("\"block\";\"outside\";\"1\";\"3\";\"100\";\"\";\"\";\"\";\"\";\"\";\"error\";\"Modbus chyba 0x02: neplatná adresa registru.\"", lines[24]);
        }

        [Fact]
        public void Results_ExportToCsvAndCopyTheCurrentTable()
        {
            string path = Ui.TempPath(".csv");
            string copied = null;
            using (LoopbackDevice device = new LoopbackDevice())
                Ui.Run(() =>
                {
                    using (MainForm form = Ui.Open(Sample.Profile(device.Port)))
                    {
                        Ui.Click(form, "readButton");
                        Ui.WaitFor(() => !form.ReadIsRunning);
                        // Called directly rather than through a save dialog. Waiting on the task
                        // pumps messages in the meantime.
                        Task export = form.ExportSnapshotAsync(path);
                        Ui.WaitFor(() => export.IsCompleted);
                        Assert.Equal("Výsledky exportovány: " + path, Ui.Text(form, "statusLabel"));
                        // The copied text is expected to be the block grid, with tab-separated
                        // columns and a header row.
                        Ui.Menu(form, "Kopírovat aktuální tabulku");
                        copied = Clipboard.GetText();
                    }
                });
            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            Assert.Equal(25, lines.Length);
            Assert.Contains("\"signal\";\"hold\";\"1\";\"3\";\"0\";\"teplota\";\"UInt16\";\"04D2\";\"123.4\"", lines[11]);
            Assert.StartsWith("Zap.\tBlok\tUnit ID\tFunkce\tAdresa (od 0)\tPočet\tStav", copied);
            Assert.Contains("True\toutside\t1\t3\t100\t2\tCHYBA", copied);
        }

        [Fact]
        public void About_ShowsVersionCopyrightLicenceAndWebsite()
        {
            Ui.Run(() =>
            {
                using (MainForm form = Ui.Open(ToolProfile.CreateDefault()))
                {
                    string[] shown = null;
                    Ui.OnDialog<AboutForm>(about =>
                    {
                        shown = new[] { "aboutProductLabel", "aboutCompanyLabel", "aboutLicenseText", "aboutWebsiteLink" }.Select(n => Ui.Text(about, n)).ToArray();
                        Ui.Click(about, "closeAboutButton");
                    });
                    // The last top menu's first entry opens the About dialog, which the timer set
                    // above handles.
                    form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Last().DropDownItems[0].PerformClick();
                    Assert.Equal("ModbusTool 1.0.0", shown[0]);
                    // Removing \r lets the check hold whatever line endings the label uses.
                    Assert.Equal("Northwind Automation s.r.o.\n© 2026 Northwind Automation s.r.o.", shown[1].Replace("\r", ""));
                    Assert.Contains("freeware", shown[2]);
                    Assert.Equal(AppInfo.Website, shown[3]);
                }
            });
        }

        [Fact]
        public void RefreshCom_ListsTheSerialPorts()
        {
            Ui.Run(() =>
            {
                using (MainForm form = Ui.Open(ToolProfile.CreateDefault()))
                {
                    // Choosing RTU switches the form to serial settings before the port list is
                    // refreshed.
                    Ui.Find<ComboBox>(form, "transportBox").SelectedItem = "RTU";
                    Ui.Click(form, "refreshPortsButton");
                    // The count in the status must match the system's own list of port names.
                    Assert.StartsWith("Dostupných COM portů: " + System.IO.Ports.SerialPort.GetPortNames().Length + ".", Ui.Text(form, "statusLabel"));
                    Assert.Equal("COM1", Ui.Text(form, "serialPortBox"));
                }
            });
        }

        [Fact]
        public void Closing_WaitsForTheReadAndAsksAboutUnsavedChanges()
        {
            using (LoopbackDevice device = new LoopbackDevice())
                Ui.Run(() =>
                {
                    // Not in a using block, because the form is expected to dispose itself once
                    // closing completes.
                    MainForm form = Ui.Open(Sample.Profile(device.Port));
                    Ui.Click(form, "pollButton");
                    Ui.WaitFor(() => Ui.Text(form, "summaryLabel").StartsWith("Cyklus"));
                    // Closing while a poll runs does not dispose the form at once. It is disposed
                    // later, after the read has stopped.
                    form.Close();
                    Assert.False(form.IsDisposed);
                    Ui.WaitFor(() => form.IsDisposed);

                    form = Ui.Open(Sample.Profile(device.Port));
                    Ui.Find<TextBox>(form, "hostBox").Text = "localhost";
                    string question = null;
                    // Form matches any modal dialog, here the question about the unsaved profile.
                    Ui.OnDialog<Form>(dialog =>
                    {
                        question = dialog.Text;
                        // Setting DialogResult closes the dialog, and Cancel keeps the main form
                        // open.
                        dialog.DialogResult = DialogResult.Cancel;
                    });
                    form.Close();
                    Assert.Equal("Neuložený profil", question);
                    Assert.False(form.IsDisposed);
                    // A cancelled close leaves the form alive, so the test disposes it itself.
                    form.Dispose();
                });
        }
    }
}
