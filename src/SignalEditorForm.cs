/*
 * Turns raw Modbus register or coil values into scaled signal values, and provides a modal dialog
 * for editing a profile's signal definitions. SignalDecoder first checks that the block's function
 * code fits the signal and that its address lies inside the block. It then reorders bytes as the
 * signal asks, reinterprets them as the declared type and applies factor and offset.
 * SignalEditorForm builds one grid row per signal from a cloned profile and keeps each row's
 * dependent cells consistent as the type or block changes. On accept it rebuilds the signal list
 * from the rows, carries graph selections over to renamed keys, validates the result and only then
 * exposes it as Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ModbusTool
{
    /// <summary>
    /// The ushort[] overloads serve FC03/FC04 register blocks and the bool[] overloads serve
    /// FC01/FC02 coil or input blocks; each overload checks the block before reading.
    /// </summary>
    public static class SignalDecoder
    {
        /// <summary>
        /// Bool is not listed, so register-based callers reject Bool signals here. A null type
        /// becomes "" and also throws.
        /// </summary>
        internal static int RegisterCount(string dataType)
        {
            switch ((dataType ?? "").ToUpperInvariant())
            {
                case "UINT16": case "INT16": case "BIT":
                    return 1;
                case "UINT32": case "INT32": case "FLOAT32":
                    return 2;
                default:
                    throw new FormatException("Typ registru musí být UInt16, Int16, UInt32, Int32, Float32 nebo Bit.");
            }
        }

        /// <summary>
        /// Both Bool and Bit decode to 0 or 1; the match ignores case, and null gives false.
        /// </summary>
        public static bool IsBinary(string dataType)
        {
            return string.Equals(dataType, "Bool", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(dataType, "Bit", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: order CDAB with registers 0x1234, 0x5678 gives bytes b1..b4 = 12 34 56 78, and
        /// Pack(b3,b4,b1,b2) yields 0x56781234 before the type is applied.
        /// </summary>
        public static double Decode(SignalDefinition signal, ReadBlock block, ushort[] registers)
        {
            int index = GetIndex(signal, block, registers);
            int count = RegisterCount(signal.DataType);
            string order = (signal.Order ?? "").ToUpperInvariant();
            uint packed;
            if (count == 1)
            {
                ushort v = registers[index];
                // BA swaps the two bytes of one register, so 0x1234 becomes 0x3412.
                if (order == "AB") packed = v;
                else if (order == "BA") packed = ((uint)(v & 0xFF) << 8) | (uint)(v >> 8);
                else throw new FormatException("16bitový signál vyžaduje pořadí AB nebo BA.");
            }
            else
            {
                ushort hi = registers[index], lo = registers[index + 1];
                byte b1 = (byte)(hi >> 8), b2 = (byte)hi, b3 = (byte)(lo >> 8), b4 = (byte)lo;
                switch (order)
                {
                    case "ABCD": packed = Pack(b1, b2, b3, b4); break;
                    case "BADC": packed = Pack(b2, b1, b4, b3); break;
                    case "CDAB": packed = Pack(b3, b4, b1, b2); break;
                    case "DCBA": packed = Pack(b4, b3, b2, b1); break;
                    default: throw new FormatException("32bitový signál vyžaduje pořadí ABCD, BADC, CDAB nebo DCBA.");
                }
            }
            double value;
            // DataType cannot be null here, because RegisterCount above would already have thrown.
            switch (signal.DataType.ToUpperInvariant())
            {
                // A 16-bit value sits in the low half of packed, so the casts reinterpret it:
                // 0xFFFF gives 65535 as UInt16 and -1 as Int16.
                case "UINT16": value = (ushort)packed; break;
                case "INT16": value = (short)packed; break;
                case "UINT32": value = packed; break;
                case "INT32": value = (int)packed; break;
                // The 32 bits are reinterpreted as an IEEE single; GetBytes and ToSingle use the
                // same machine byte order, so the bit pattern is kept, e.g. 0x3F800000 gives 1.0.
                case "FLOAT32": value = BitConverter.ToSingle(BitConverter.GetBytes(packed), 0); break;
                case "BIT":
                    // The bit is taken from the value after byte reordering, so with BA, bit 0 is
                    // the LSB of the swapped word.
                    if (signal.BitIndex == null || signal.BitIndex < 0 || signal.BitIndex > 15)
                        throw new FormatException("Typ Bit vyžaduje číslo bitu 0 až 15.");
                    CheckBinaryScale(signal);
                    bool isSet = (packed & (1u << signal.BitIndex.Value)) != 0;
                    // A set bit gives 1 unless Inverted; a set bit that is inverted gives 0. Bit
                    // signals return here and skip the numeric checks below.
                    return isSet == signal.Inverted ? 0 : 1;
                default:
                    throw new FormatException("Nepodporovaný datový typ signálu.");
            }
            // Only numeric types reach this point, so a bit number or inversion on them is a
            // configuration error.
            if (signal.BitIndex != null || signal.Inverted)
                throw new FormatException("Číselný signál nesmí obsahovat číslo bitu ani inverzi.");
            // Only Float32 can produce NaN or Infinity as a raw value.
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new FormatException("Surová hodnota signálu je NaN nebo Infinity.");
            if (double.IsNaN(signal.Factor) || double.IsInfinity(signal.Factor) ||
                double.IsNaN(signal.Offset) || double.IsInfinity(signal.Offset))
                throw new FormatException("Faktor a posun musí být konečná čísla.");
            // Example: raw 1234 with factor 0.1 and offset -10 gives 113.4.
            double result = value * signal.Factor + signal.Offset;
            // Finite inputs can still overflow to infinity when the product is very large.
            if (double.IsNaN(result) || double.IsInfinity(result))
                throw new OverflowException("Výsledek přepočtu signálu není konečné číslo.");
            return result;
        }

        /// <summary>
        /// GetBitIndex has already ensured the signal is a plain Bool, so only the scale check and
        /// inversion remain.
        /// </summary>
        public static double Decode(SignalDefinition signal, ReadBlock block, bool[] bits)
        {
            int index = GetBitIndex(signal, block, bits);
            CheckBinaryScale(signal);
            return bits[index] == signal.Inverted ? 0 : 1;
        }
        public static string RawHex(SignalDefinition signal, ReadBlock block, bool[] bits)
        {
            return bits[GetBitIndex(signal, block, bits)] ? "01" : "00";
        }
        /// <summary>
        /// Shows the registers as they were read, before byte reordering, e.g. "1234 5678" for a
        /// 32-bit signal.
        /// </summary>
        public static string RawHex(SignalDefinition signal, ReadBlock block, ushort[] registers)
        {
            int index = GetIndex(signal, block, registers), count = RegisterCount(signal.DataType);
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            for (int i = 0; i < count; i++)
            {
                if (i > 0) result.Append(' ');
                result.Append(registers[index + i].ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the signal's offset within the registers array. Example: a block at 100 with
        /// Count 10 accepts a Float32 at 108 (8+2=10) but rejects one at 109 (9+2=11).
        /// </summary>
        static int GetIndex(SignalDefinition signal, ReadBlock block, ushort[] registers)
        {
            if (signal == null) throw new ArgumentNullException("signal");
            if (block == null) throw new ArgumentNullException("block");
            if (registers == null) throw new ArgumentNullException("registers");
            if (block.Function != 3 && block.Function != 4)
                throw new ArgumentException("Registry jsou dostupné pouze u FC03/FC04.", "block");
            if (!string.Equals(signal.Block, block.Name, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Signál nepatří do zvoleného bloku.", "signal");
            // The subtraction is done in long, so a signal below the block start gives a negative
            // offset and is rejected.
            int count = RegisterCount(signal.DataType); long index = (long)signal.Address - block.Address;
            // The registers.Length check also covers a reply shorter than the block's declared
            // Count.
            if (index < 0 || index + count > block.Count || index + count > registers.Length)
                throw new ArgumentException("Pro signál nejsou v bloku dostupné všechny registry.", "registers");
            return (int)index;
        }
        /// <summary>
        /// Same offset rule as GetIndex, but each value is one bool, so the offset must be strictly
        /// less than both Count and the array length.
        /// </summary>
        static int GetBitIndex(SignalDefinition signal, ReadBlock block, bool[] bits)
        {
            if (signal == null) throw new ArgumentNullException("signal");
            if (block == null) throw new ArgumentNullException("block");
            if (bits == null) throw new ArgumentNullException("bits");
            if (block.Function != 1 && block.Function != 2)
                throw new ArgumentException("Jednotlivé vstupy jsou dostupné pouze u FC01/FC02.", "block");
            // Order may be null or empty; any byte order, bit number or non-Bool type is rejected
            // for coil or input blocks.
            if (!string.Equals(signal.DataType, "Bool", StringComparison.OrdinalIgnoreCase) || signal.BitIndex != null || !string.IsNullOrEmpty(signal.Order))
                throw new FormatException("FC01/FC02 vyžadují Bool bez pořadí bajtů a bez čísla bitu.");
            if (!string.Equals(signal.Block, block.Name, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Signál nepatří do zvoleného bloku.", "signal");
            long index = (long)signal.Address - block.Address;
            if (index < 0 || index >= block.Count || index >= bits.Length)
                throw new ArgumentException("Pro signál není v bloku dostupný požadovaný vstup.", "bits");
            return (int)index;
        }
        /// <summary>
        /// Binary signals must have factor 1 and offset 0, matching what ConfigureRow writes when
        /// it normalizes a binary row.
        /// </summary>
        static void CheckBinaryScale(SignalDefinition signal)
        {
            if (signal.Factor != 1 || signal.Offset != 0)
                throw new FormatException("Bool a Bit vyžadují násobitel 1 a posun 0.");
        }
        /// <summary>
        /// Big-endian packing: the first argument becomes the most significant byte.
        /// </summary>
        static uint Pack(byte a, byte b, byte c, byte d)
        {
            return ((uint)a << 24) | ((uint)b << 16) | ((uint)c << 8) | d;
        }
    }

    sealed class SignalEditorForm : Form
    {
        /// <summary>
        /// The clone supplies the block list, the starting rows and the base for the candidate in
        /// SaveChanges.
        /// </summary>
        readonly ToolProfile source;
        /// <summary>
        /// Stays null unless SaveChanges validates successfully.
        /// </summary>
        internal ToolProfile Result { get; private set; }
        readonly DataGridView table = MainForm.CreateGrid("signalDefinitionsGrid", false);
        readonly Label errorLabel = new Label { Dock = DockStyle.Fill, ForeColor = Color.Firebrick, AutoEllipsis = true };
        internal SignalEditorForm(ToolProfile profile)
        {
            // Layout runs unscaled while the controls are built; the constructor's last line
            // switches to DPI scaling from a 96-DPI base, so pixel sizes given here are scaled
            // together.
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            source = ProfileStore.Clone(profile);
            Text = "Definice signálů · ModbusTool"; Font = new Font("Segoe UI", 10);
            BackColor = Branding.Background; ForeColor = Branding.Ink; Icon = Branding.LoadIcon();
            ClientSize = new Size(1180, 570); MinimumSize = new Size(950, 450);
            StartPosition = FormStartPosition.CenterParent;
            TableLayoutPanel layout = new TableLayoutPanel {
                Name = "signalEditorLayout", Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12),
                RowCount = 4, ColumnCount = 1
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Name = "signalHintLabel", Text = "Bool = FC01/02 · Bit = bit 0–15 registru FC03/04 (0 je LSB) · Inverze obrátí 0/1. Číselné hodnoty: hodnota × násobitel + posun.", AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0,0,0,8), ForeColor = MainForm.Muted, Font = new Font("Segoe UI", 9) }, 0, 0);
            FlowLayoutPanel commands = MainForm.Flow();
            Button add = MainForm.ActionButton("addSignalButton", "Přidat", 100, false), duplicate = MainForm.ActionButton("duplicateSignalButton", "Duplikovat", 115, false), remove = MainForm.ActionButton("removeSignalButton", "Smazat", 100, false);
            // Add is disabled without blocks because its handler calls First() on the block list,
            // which would throw on an empty list.
            add.Enabled = source.Blocks.Count > 0; commands.Controls.AddRange(new Control[] { add, duplicate, remove });
            layout.Controls.Add(commands, 0, 1);
            table.Columns.Add(new DataGridViewCheckBoxColumn { Name = "enabled", HeaderText = "Zap.", Width = 45 });
            DataGridViewComboBoxColumn block = new DataGridViewComboBoxColumn { Name = "block", HeaderText = "Blok", Width = 125 };
            // Combo cells accept only listed items, so AddRow writes the block's own Name, in its
            // own casing, into the cell.
            block.Items.AddRange(source.Blocks.Select(b => (object)b.Name).ToArray()); table.Columns.Add(block);
            MainForm.AddTextColumn(table, "name", "Signál", 160, false); MainForm.AddTextColumn(table, "address", "Adresa", 80, false);
            DataGridViewComboBoxColumn type = new DataGridViewComboBoxColumn { Name = "type", HeaderText = "Typ", Width = 105 };
            type.Items.AddRange(new object[] { "UInt16","Int16","UInt32","Int32","Float32","Bool","Bit" }); table.Columns.Add(type);
            DataGridViewComboBoxColumn order = new DataGridViewComboBoxColumn { Name = "order", HeaderText = "Pořadí", Width = 90 };
            // The empty entry is the order used for Bool.
            order.Items.AddRange(new object[] { "","AB","BA","ABCD","BADC","CDAB","DCBA" }); table.Columns.Add(order);
            MainForm.AddTextColumn(table, "factor", "Násobitel", 110, false); MainForm.AddTextColumn(table, "offset", "Posun", 100, false);
            MainForm.AddTextColumn(table, "unit", "Jednotka", 100, false); MainForm.AddTextColumn(table, "bitIndex", "Bit (0–15)", 105, false);
            table.Columns.Add(new DataGridViewCheckBoxColumn { Name = "inverted", HeaderText = "Inverze", Width = 90 });
            // AddRow throws if a signal's type or block is not in the lists, because it uses
            // First().
            foreach (SignalDefinition s in source.Signals) AddRow(s);
            // Invalid combo values are reported in the footer instead of raising a dialog
            // exception.
            table.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; errorLabel.Text = "Vyberte hodnotu z nabídky."; };
            // Commits combo and checkbox edits immediately, so CellValueChanged fires on selection
            // rather than when the cell loses focus.
            table.CurrentCellDirtyStateChanged += delegate { if (table.IsCurrentCellDirty) table.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            table.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e) {
                if (e.RowIndex < 0 || (e.ColumnIndex != table.Columns["type"].Index && e.ColumnIndex != table.Columns["block"].Index)) return;
                DataGridViewRow row = table.Rows[e.RowIndex]; string value = MainForm.CellText(row, "type"); string oldOrder = MainForm.CellText(row, "order");
                if (e.ColumnIndex == table.Columns["block"].Index) {
                    ReadBlock block = source.Blocks.FirstOrDefault(b => string.Equals(b.Name, MainForm.CellText(row, "block"), StringComparison.OrdinalIgnoreCase));
                    // A block with function 1 or 2 needs Bool and a register block must not use
                    // Bool. Writing the type cell fires this handler again for the type column,
                    // which then fixes order and flags, so this pass returns. Example: moving a
                    // UInt32 row to an FC02 block sets Bool, and the second pass clears the order.
                    if (block != null && (block.Function <= 2) != string.Equals(value, "Bool", StringComparison.OrdinalIgnoreCase)) {
                        row.Cells["type"].Value = block.Function <= 2 ? "Bool" : "UInt16";
                        return;
                    }
                }
                // Order is changed only when its length does not fit the type: Int16 with BA keeps
                // BA, while switching that row to Float32 gives ABCD.
                bool wide = value.EndsWith("32", StringComparison.Ordinal);
                if (value == "Bool") row.Cells["order"].Value = "";
                if (wide && oldOrder.Length != 4) row.Cells["order"].Value = "ABCD";
                // Bit also gets a two-letter order, since it is read from a register.
                if (!wide && value != "Bool" && oldOrder.Length != 2) row.Cells["order"].Value = "AB";
                ConfigureRow(row, true);
            };
            add.Click += delegate {
                // New signals use the first block, start at that block's address, and take
                // defaults that fit its function code.
                ReadBlock block = source.Blocks.First();
                AddRow(new SignalDefinition { Block = block.Name, Name = NextName(block.Name), Enabled = true, Address = block.Address,
                    DataType = block.Function <= 2 ? "Bool" : "UInt16", Order = block.Function <= 2 ? "" : "AB", Factor = 1, Offset = 0, Unit = "" });
            };
            // Copies all cell values in column order. The copy gets no Tag, so SaveChanges treats
            // it as a new signal; it gets the next free name in its block, and ConfigureRow sets
            // its read-only flags without changing values.
            duplicate.Click += delegate { DataGridViewRow current = table.CurrentRow; if (current == null) return; int copy = table.Rows.Add(current.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value).ToArray()); table.Rows[copy].Cells["name"].Value = NextName(MainForm.CellText(current, "block")); ConfigureRow(table.Rows[copy], false); };
            remove.Click += delegate { if (table.CurrentRow != null) table.Rows.Remove(table.CurrentRow); };
            layout.Controls.Add(table, 0, 2); table.MinimumSize = new Size(0, 140);
            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3, Margin = new Padding(0,8,0,0) };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            errorLabel.AutoSize = true; errorLabel.AutoEllipsis = false; errorLabel.Margin = new Padding(0,6,8,0);
            footer.Controls.Add(errorLabel, 0, 0);
            Button ok = MainForm.ActionButton("acceptSignalsButton", "Použít", 105, true), cancel = MainForm.ActionButton("cancelSignalsButton", "Zrušit", 105, false);
            // OK sets no DialogResult itself; SaveChanges sets it only after validation succeeds,
            // so on an error the dialog stays open and shows the message.
            ok.Click += delegate { SaveChanges(); }; cancel.DialogResult = DialogResult.Cancel;
            footer.Controls.Add(ok, 1, 0); footer.Controls.Add(cancel, 2, 0); layout.Controls.Add(footer, 0, 3);
            AcceptButton = ok; CancelButton = cancel;
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96); ResumeLayout(true);
        }
        /// <summary>
        /// Type text is mapped to the exact list spelling because the combo cell must match an
        /// item. Factor and offset use round-trip "R" formatting in the current culture; the bit
        /// number uses the invariant culture.
        /// </summary>
        void AddRow(SignalDefinition signal)
        {
            string[] knownTypes = new string[] { "UInt16", "Int16", "UInt32", "Int32", "Float32", "Bool", "Bit" };
            string type = knownTypes.First(t => string.Equals(t, signal.DataType, StringComparison.OrdinalIgnoreCase));
            int i = table.Rows.Add(signal.Enabled,
                source.Blocks.First(b => string.Equals(b.Name, signal.Block, StringComparison.OrdinalIgnoreCase)).Name,
                signal.Name, signal.Address, type,
                (signal.Order ?? "").ToUpperInvariant(), signal.Factor.ToString("R", System.Globalization.CultureInfo.CurrentCulture),
                signal.Offset.ToString("R", System.Globalization.CultureInfo.CurrentCulture), signal.Unit,
                signal.BitIndex == null ? "" : signal.BitIndex.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), signal.Inverted);
            // The Tag holds the signal's original key so SaveChanges can follow a rename; rows
            // added through the buttons have no Tag.
            if (source.Signals.Contains(signal)) table.Rows[i].Tag = signal.Key;
            ConfigureRow(table.Rows[i], false);
        }
        /// <summary>
        /// Read-only flags always follow the type. With normalize, the dependent values are reset
        /// too: binary rows get factor 1 and offset 0, non-binary rows lose inversion, non-Bit rows
        /// lose the bit number, and a Bit row with no bit number gets 0.
        /// </summary>
        void ConfigureRow(DataGridViewRow row, bool normalize)
        {
            string type = MainForm.CellText(row, "type"); bool isBinary = SignalDecoder.IsBinary(type); bool isBit = type == "Bit";
            row.Cells["bitIndex"].ReadOnly = !isBit;
            row.Cells["inverted"].ReadOnly = !isBinary;
            row.Cells["factor"].ReadOnly = row.Cells["offset"].ReadOnly = isBinary;
            row.Cells["order"].ReadOnly = type == "Bool";
            if (normalize) {
                if (isBinary) { row.Cells["factor"].Value = "1"; row.Cells["offset"].Value = "0"; }
                if (!isBinary) row.Cells["inverted"].Value = false;
                if (!isBit) row.Cells["bitIndex"].Value = "";
                else if (string.IsNullOrEmpty(MainForm.CellText(row, "bitIndex"))) row.Cells["bitIndex"].Value = "0";
            }
        }
        /// <summary>
        /// Returns the smallest free name in the block, ignoring case: with signal1 and signal3
        /// present it returns signal2.
        /// </summary>
        string NextName(string block)
        {
            int n = 1;
            while (table.Rows.Cast<DataGridViewRow>().Any(r => string.Equals(MainForm.CellText(r, "block"), block, StringComparison.OrdinalIgnoreCase) && string.Equals(MainForm.CellText(r, "name"), "signal" + n, StringComparison.OrdinalIgnoreCase))) n++;
            return "signal" + n;
        }
        void SaveChanges()
        {
            try {
                // EndEdit commits a cell still being edited. Any parse error thrown while reading
                // rows lands in the catch and is shown in the footer.
                table.EndEdit(); ToolProfile candidate = ProfileStore.Clone(source); candidate.Signals = new List<SignalDefinition>();
                // Maps each original key, taken from a row's Tag, to the key that row now
                // produces.
                Dictionary<string, string> renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataGridViewRow row in table.Rows) {
                    SignalDefinition s = new SignalDefinition {
                        Enabled = Convert.ToBoolean(row.Cells["enabled"].Value), Block = MainForm.CellText(row, "block"),
                        Name = MainForm.CellText(row, "name").Trim(), Address = MainForm.ParseAddress(MainForm.CellText(row, "address")),
                        DataType = MainForm.CellText(row, "type"), Order = MainForm.CellText(row, "order"),
                        Factor = ProfileStore.ParseNumber(MainForm.CellText(row, "factor")), Offset = ProfileStore.ParseNumber(MainForm.CellText(row, "offset")), Unit = MainForm.CellText(row, "unit"),
                        BitIndex = string.IsNullOrWhiteSpace(MainForm.CellText(row, "bitIndex")) ? (int?)null : MainForm.ParseInteger(MainForm.CellText(row, "bitIndex"), "Bit"), Inverted = Convert.ToBoolean(row.Cells["inverted"].Value)
                    };
                    candidate.Signals.Add(s); if (row.Tag != null) renamed[(string)row.Tag] = s.Key;
                }
                // Active keys are those of enabled signals whose block exists and is enabled.
                var active = new HashSet<string>(candidate.Signals.Where(s => s.Enabled && candidate.Blocks.Any(b => b.Enabled && string.Equals(b.Name, s.Block, StringComparison.OrdinalIgnoreCase))).Select(s => s.Key), StringComparer.OrdinalIgnoreCase);
                // A graph entry for key K becomes K2 if the row tagged K now yields K2; entries
                // whose signal was deleted, disabled or left without an enabled block are dropped.
                candidate.GraphSignals = candidate.GraphSignals.Select(k => renamed.ContainsKey(k) ? renamed[k] : k).Where(active.Contains).ToList();
                // Validate throws on an invalid profile, so Result and the OK result are set only
                // for a candidate that passes.
                ProfileStore.Validate(candidate); Result = candidate; DialogResult = DialogResult.OK; Close();
            } catch (Exception ex) { errorLabel.Text = ex.Message; }
        }
    }
}
