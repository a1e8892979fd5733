/*
 * Validates Modbus tool profiles, deep-copies them, loads and saves them as JSON, and imports or
 * exports their block and signal lists as semicolon-separated CSV. Load, Save and each import and
 * export call Validate before doing anything else. Each import clones the current profile and
 * replaces one list. It then prunes graph selections that no enabled signal in an enabled block
 * still backs, validates again, and turns any ValidationError into a line-and-column
 * FormatException using the CsvRow that produced the failing object. Every write goes through
 * WriteAtomic. Program starts the Windows Forms application.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace ModbusTool
{
    public static class ProfileStore
    {
        /// <summary>
        /// Required block CSV columns; export also writes its header in this order.
        /// </summary>
        private static readonly string[] BlockColumns = new string[] { "block", "unit_id", "function", "address", "count", "enabled" };
        /// <summary>
        /// Required signal CSV columns; export writes these first and then OptionalSignalColumns.
        /// </summary>
        private static readonly string[] SignalColumns = new string[]
        {
            "block",
            "name",
            "address",
            "type",
            "order",
            "factor",
            "offset",
            "unit",
            "enabled"
        };
        /// <summary>
        /// Columns that may be missing on import; CsvData.Get then returns "", which makes
        /// bit_index null and inverted false.
        /// </summary>
        private static readonly string[] OptionalSignalColumns = new string[] { "bit_index", "inverted" };

        /// <summary>
        /// Records which block, signal and field failed, so the imports can map the error back to a
        /// CSV row and column; code outside this class sees it as a FormatException.
        /// </summary>
        private sealed class ValidationError : FormatException
        {
            public readonly ReadBlock Block;
            public readonly SignalDefinition Signal;
            public readonly string Field;

            public ValidationError(string message, ReadBlock block, SignalDefinition signal, string field)
                : base(message)
            {
                Block = block;
                Signal = signal;
                Field = field;
            }
        }

        private sealed class CsvRow
        {
            /// <summary>
            /// Line number where the row starts, taken before the parser advances.
            /// </summary>
            public long Line;
            public string[] Fields;
        }

        private sealed class CsvData
        {
            /// <summary>
            /// Header name to field index, case-insensitive, so "Block" and "block" name the same
            /// column.
            /// </summary>
            public readonly Dictionary<string, int> Columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public readonly List<CsvRow> Rows = new List<CsvRow>();

            /// <summary>
            /// Returns "" for a column missing from the header. The index is always in range
            /// because ReadCsv rejects rows whose field count differs from the header.
            /// </summary>
            public string Get(CsvRow row, string column)
            {
                int index;
                return Columns.TryGetValue(column, out index) ? row.Fields[index] : "";
            }

            /// <summary>
            /// Reports a 1-based column number; for a column absent from the header, TryGetValue
            /// leaves index at 0, so column 1 is reported.
            /// </summary>
            public FormatException Error(long line, string column, string message)
            {
                int index;
                Columns.TryGetValue(column, out index);
                return new FormatException("Řádek " + line + ", sloupec " + (index + 1) + " (" + column + "): " + message);
            }
        }
        /// <summary>
        /// Throws a ValidationError at the first failed check, in this order: connection settings,
        /// blocks, signals, graph selection. Later checks assume the earlier ones passed; for
        /// example, the signal loop looks up blocks in the dictionary filled by the block loop.
        /// </summary>
        public static void Validate(ToolProfile profile) {
      if (profile == null) throw new ArgumentNullException("profile");
      Check(profile.Version == 1 || profile.Version == 2, "Podporován je pouze profil verze 1 nebo 2.", null, null, "version");
      // Only version 1 may leave Transport empty, and then it is treated as TCP.
      string transport = profile.Version == 1 && string.IsNullOrEmpty(profile.Transport) ? "TCP" : profile.Transport;
      bool rtu = string.Equals(transport, "RTU", StringComparison.OrdinalIgnoreCase);
      Check(rtu || string.Equals(transport, "TCP", StringComparison.OrdinalIgnoreCase), "Připojení musí být TCP nebo RTU.", null, null, "transport");
      Check(profile.Version != 1 || !rtu, "Starý profil verze 1 podporuje pouze TCP; RTU vyžaduje verzi 2.", null, null, "version");
      if (rtu) {
        // This check throws before any Serial member is read, so the lines below never dereference
        // null.
        Check(profile.Serial != null, "Chybí nastavení sériového připojení.", null, null, "serial");
        // The whole string must be COM followed by a number that does not start with zero: COM3
        // and com12 pass, while COM0, COM03 and "COM3 " fail.
        Check(System.Text.RegularExpressions.Regex.IsMatch(profile.Serial.PortName ?? "", "\\ACOM[1-9][0-9]*\\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase), "Port musí být název COM portu, například COM3.", null, null, "port_name");
        Check(profile.Serial.BaudRate >= 1200 && profile.Serial.BaudRate <= 115200, "Rychlost musí být 1200 až 115200 baudů.", null, null, "baud_rate");
        Check(profile.Serial.DataBits == 8, "Modbus RTU vyžaduje 8 datových bitů.", null, null, "data_bits");
        Check(string.Equals(profile.Serial.Parity, "None", StringComparison.OrdinalIgnoreCase) || string.Equals(profile.Serial.Parity, "Even", StringComparison.OrdinalIgnoreCase) || string.Equals(profile.Serial.Parity, "Odd", StringComparison.OrdinalIgnoreCase), "Parita musí být None, Even nebo Odd.", null, null, "parity");
        Check(profile.Serial.StopBits == 1 || profile.Serial.StopBits == 2, "Počet stop bitů musí být 1 nebo 2.", null, null, "stop_bits");
      }
      else {
        string host = (profile.Host ?? "").Trim();
        // Strips the brackets of an IPv6 literal, so "[::1]" is checked as "::1"; the
        // control-character test below uses the untrimmed original.
        if (host.StartsWith("[", StringComparison.Ordinal) && host.EndsWith("]", StringComparison.Ordinal)) host = host.Substring(1, host.Length - 2);
        Check(!HasControl(profile.Host) && Uri.CheckHostName(host) != UriHostNameType.Unknown, "Host musí být platná IP adresa nebo DNS jméno bez portu a bez tcp://.", null, null, "host");
        Check(profile.Port >= 1 && profile.Port <= 65535, "Port musí být 1 až 65535.", null, null, "port");
      }
      Check(profile.TimeoutMs >= 100 && profile.TimeoutMs <= 60000, "Timeout musí být 100 až 60000 ms.", null, null, "timeout");
      Check(profile.IntervalMs >= 100 && profile.IntervalMs <= 3600000, "Interval musí být 100 až 3600000 ms.", null, null, "interval");
      // Null lists are rejected here so that the loops below can enumerate them.
      Check(profile.Blocks != null && profile.Signals != null && profile.GraphSignals != null, "V profilu chybí seznam bloků, signálů nebo výběr grafu.", null, null, "profile");
      Dictionary<string, ReadBlock> blocks = new Dictionary<string, ReadBlock>(StringComparer.OrdinalIgnoreCase);
      foreach (ReadBlock block in profile.Blocks) {
        Check(block != null, "Seznam obsahuje prázdný blok.", null, null, "block");
        Check(ValidText(block.Name, true), "Blok musí mít neprázdný název bez řídicích znaků.", block, null, "block");
        // Checking before Add replaces Dictionary's ArgumentException with a located error; names
        // differing only by case count as duplicates.
        Check(!blocks.ContainsKey(block.Name), "Duplicitní název bloku „" + block.Name + "“.", block, null, "block");
        blocks.Add(block.Name, block);
        // RTU unit IDs must be 1 to 247; TCP allows 0 to 255.
        Check(rtu ? block.UnitId >= 1 && block.UnitId <= 247 : block.UnitId >= 0 && block.UnitId <= 255, "Unit ID bloku „" + block.Name + "“ musí být " + (rtu ? "1 až 247 pro RTU." : "0 až 255 pro TCP."), block, null, "unit_id");
        Check(block.Function >= 1 && block.Function <= 4, "Blok „" + block.Name + "“ podporuje pouze funkce 1, 2, 3 a 4.", block, null, "function");
        Check(block.Address >= 0 && block.Address <= 65535, "Adresa bloku „" + block.Name + "“ musí být 0 až 65535.", block, null, "address");
        // Functions 1 and 2 read bits (up to 2000); functions 3 and 4 read registers (up to 125).
        int maximum = block.Function <= 2 ? 2000 : 125;
        Check(block.Count >= 1 && block.Count <= maximum, "Počet " + (block.Function <= 2 ? "bitů" : "registrů") + " bloku „" + block.Name + "“ musí být 1 až " + maximum + ".", block, null, "count");
        // The long cast avoids int overflow. Address 65535 with Count 1 gives 65536 and passes;
        // address 65500 with Count 100 gives 65600 and fails.
        Check((long)block.Address + block.Count <= 65536L, "Rozsah bloku „" + block.Name + "“ překračuje adresu 65535.", block, null, "count");
      }
      Dictionary<string, SignalDefinition> signals = new Dictionary<string, SignalDefinition>(StringComparer.OrdinalIgnoreCase);
      foreach (SignalDefinition signal in profile.Signals) {
        Check(signal != null, "Seznam obsahuje prázdný signál.", null, null, "name");
        Check(ValidText(signal.Block, true), "Signál musí mít název bloku bez řídicích znaků.", null, signal, "block");
        Check(ValidText(signal.Name, true), "Signál musí mít neprázdný název bez řídicích znaků.", null, signal, "name");
        // Signals are identified by Key, which the graph selection also uses; duplicates are
        // judged case-insensitively.
        Check(!signals.ContainsKey(signal.Key), "Duplicitní signál „" + signal.Name + "“ v bloku „" + signal.Block + "“.", null, signal, "name");
        signals.Add(signal.Key, signal);
        ReadBlock block;
        Check(blocks.TryGetValue(signal.Block, out block), "Signál „" + signal.Name + "“ odkazuje na neexistující blok „" + signal.Block + "“.", null, signal, "block");
        bool isBool = string.Equals(signal.DataType, "Bool", StringComparison.OrdinalIgnoreCase);
        bool isBit = string.Equals(signal.DataType, "Bit", StringComparison.OrdinalIgnoreCase);
        // Coil and discrete-input blocks (FC01/FC02) take only Bool; register blocks take any type
        // except Bool.
        Check(block.Function <= 2 ? isBool : !isBool, "FC01/FC02 vyžadují typ Bool; registr FC03/FC04 lze číst číselným typem nebo Bit.", block, signal, "type");
        int count = 1;
        if (!isBool) {
          // The decoder's FormatException is wrapped so it carries block, signal and field like
          // the other failures.
          try { count = SignalDecoder.RegisterCount(signal.DataType); }
          catch (FormatException exception) { throw new ValidationError(exception.Message, block, signal, "type"); }
        }
        string order = (signal.Order ?? "").ToUpperInvariant();
        // Order is compared in upper case. Bool needs an empty order, one-register types need AB
        // or BA, and multi-register types need one of the four 4-letter orders.
        Check(isBool ? order.Length == 0 : count == 1 ? order == "AB" || order == "BA" : order == "ABCD" || order == "BADC" || order == "CDAB" || order == "DCBA", "Signál „" + signal.Name + "“ má neplatné pořadí bajtů pro zvolený typ; Bool má prázdné pořadí.", block, signal, "order");
        // Only Bit has a bit index, and it must be 0 to 15.
        Check(!isBit ? signal.BitIndex == null : signal.BitIndex != null && signal.BitIndex.Value >= 0 && signal.BitIndex.Value <= 15, "Pouze typ Bit vyžaduje číslo bitu 0 až 15; ostatní typy mají bit_index prázdný.", block, signal, "bit_index");
        Check(isBool || isBit || !signal.Inverted, "Inverze je dostupná pouze pro Bool a Bit.", block, signal, "inverted");
        // For a block at 100 with Count 10 (registers 100–109), a 2-register signal at 108 ends at
        // 110 and fits, while one at 109 ends at 111 and fails.
        Check(signal.Address >= block.Address && (long)signal.Address + count <= (long)block.Address + block.Count, "Signál „" + signal.Name + "“ nemá všechny registry uvnitř bloku „" + block.Name + "“.", block, signal, "address");
        Check(IsFinite(signal.Factor), "Faktor signálu „" + signal.Name + "“ musí být konečné číslo.", block, signal, "factor");
        Check(IsFinite(signal.Offset), "Posun signálu „" + signal.Name + "“ musí být konečné číslo.", block, signal, "offset");
        // Bool and Bit values pass through unscaled: factor must be 1 and offset 0.
        Check(!isBool && !isBit || signal.Factor == 1, "Bool a Bit vyžadují násobitel 1.", block, signal, "factor");
        Check(!isBool && !isBit || signal.Offset == 0, "Bool a Bit vyžadují posun 0.", block, signal, "offset");
        Check(ValidText(signal.Unit, false), "Jednotka signálu „" + signal.Name + "“ nesmí obsahovat řídicí znaky.", block, signal, "unit");
      }
      Check(profile.GraphSignals.Count <= 4, "Graf může obsahovat nejvýše čtyři signály.", null, null, "graph");
      HashSet<string> selections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string key in profile.GraphSignals) {
        // A failed lookup throws here. The out variable is not definitely assigned after the &&,
        // so the next line fetches the signal again through the indexer.
        Check(key != null && signals.TryGetValue(key, out SignalDefinition signal), "Výběr grafu odkazuje na neexistující signál.", null, null, "graph");
        signal = signals[key];
        // Only enabled signals in enabled blocks may be graphed; the Add result catches keys
        // repeated with different case.
        Check(signal.Enabled && blocks[signal.Block].Enabled, "Graf obsahuje vypnutý signál nebo blok.", blocks[signal.Block], signal, "graph");
        Check(selections.Add(key), "Graf obsahuje stejný signál vícekrát.", blocks[signal.Block], signal, "graph");
      }
    }
        /// <summary>
        /// Deep copy: the lists, every block and signal, and the serial settings are new objects;
        /// null items stay null and null lists stay null. Imports and Save change only the copy.
        /// </summary>
        public static ToolProfile Clone(ToolProfile profile) {
      if (profile == null) throw new ArgumentNullException("profile");
      ToolProfile result = new ToolProfile { Version = profile.Version, Host = profile.Host, Port = profile.Port, Transport = profile.Transport, Serial = profile.Serial == null ? null : new SerialConnectionSettings { PortName = profile.Serial.PortName, BaudRate = profile.Serial.BaudRate, DataBits = profile.Serial.DataBits, Parity = profile.Serial.Parity, StopBits = profile.Serial.StopBits }, TimeoutMs = profile.TimeoutMs, IntervalMs = profile.IntervalMs, Blocks = profile.Blocks == null ? null : new List<ReadBlock>(), Signals = profile.Signals == null ? null : new List<SignalDefinition>(), GraphSignals = profile.GraphSignals == null ? null : new List<string>(profile.GraphSignals) };
      if (profile.Blocks != null) foreach (ReadBlock block in profile.Blocks) result.Blocks.Add(block == null ? null : new ReadBlock { Name = block.Name, Enabled = block.Enabled, UnitId = block.UnitId, Function = block.Function, Address = block.Address, Count = block.Count });
      if (profile.Signals != null) foreach (SignalDefinition signal in profile.Signals) result.Signals.Add(signal == null ? null : new SignalDefinition { Block = signal.Block, Name = signal.Name, Enabled = signal.Enabled, Address = signal.Address, DataType = signal.DataType, Order = signal.Order, Factor = signal.Factor, Offset = signal.Offset, Unit = signal.Unit, BitIndex = signal.BitIndex, Inverted = signal.Inverted });
      return result;
    }
        /// <summary>
        /// Serializer errors become FormatException; file errors pass through unchanged. A version
        /// 1 profile is validated as loaded, then upgraded in memory to version 2 with TCP and
        /// default serial settings, and validated again.
        /// </summary>
        public static ToolProfile Load(string path) {
      ToolProfile profile;
      try { using (FileStream stream = File.OpenRead(path)) profile = (ToolProfile)new DataContractJsonSerializer(typeof(ToolProfile)).ReadObject(stream); }
      catch (SerializationException exception) { throw new FormatException("Profil JSON nelze načíst: " + exception.Message, exception); }
      Validate(profile);
      if (profile.Version == 1) {
        // A version 1 profile can only have passed validation as TCP, so setting Transport to TCP
        // keeps its meaning.
        profile.Version = 2; profile.Transport = "TCP"; profile.Serial = SerialConnectionSettings.CreateDefault();
        Validate(profile);
      }
      return profile;
    }
        /// <summary>
        /// Saves a normalised copy (version 2, TCP if Transport is empty, default serial settings
        /// if missing), which is validated again before writing; the caller's profile is not
        /// changed.
        /// </summary>
        public static void Save(string path, ToolProfile profile) {
      Validate(profile);
      ToolProfile current = Clone(profile);
      current.Version = 2;
      if (string.IsNullOrEmpty(current.Transport)) current.Transport = "TCP";
      if (current.Serial == null) current.Serial = SerialConnectionSettings.CreateDefault();
      Validate(current);
      using (MemoryStream stream = new MemoryStream()) {
        new DataContractJsonSerializer(typeof(ToolProfile)).WriteObject(stream, current);
        WriteAtomic(path, stream.ToArray());
      }
    }
        public static double ParseNumber(string text) {
      // Accepts either decimal separator: " 1,5 " gives 1.5 and "2e3" gives 2000. "1.000,5"
      // becomes "1.000.5" and fails. NaN and infinity are rejected even if parsed.
      if (text != null && double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && IsFinite(value)) return value;
      throw new FormatException("Zadejte konečné číslo s desetinnou čárkou nebo tečkou, bez oddělovačů tisíců.");
    }
        public static ToolProfile ImportBlocks(string path, ToolProfile current) {
      Validate(current);
      CsvData data = ReadCsv(path, BlockColumns);
      ToolProfile result = Clone(current);
      result.Blocks.Clear();
      // Links each created block to its CSV row so a ValidationError can be reported at that row.
      Dictionary<ReadBlock, CsvRow> rows = new Dictionary<ReadBlock, CsvRow>();
      foreach (CsvRow row in data.Rows) {
        ReadBlock block = new ReadBlock { Name = data.Get(row, "block").Trim(), UnitId = ParseInteger(data, row, "unit_id", false), Function = ParseInteger(data, row, "function", false), Address = ParseInteger(data, row, "address", true), Count = ParseInteger(data, row, "count", false), Enabled = ParseEnabled(data, row) };
        result.Blocks.Add(block);
        rows.Add(block, row);
      }
      // Drops graph keys whose signal or block is now missing or disabled, so they do not fail the
      // validation below.
      PruneGraph(result);
      try { Validate(result); }
      catch (ValidationError exception) {
        CsvRow row;
        if (exception.Block != null && rows.TryGetValue(exception.Block, out row)) throw data.Error(row.Line, exception.Signal == null ? exception.Field : "count", exception.Message);
        throw data.Error(1, "block", exception.Message);
      }
      return result;
    }
        /// <summary>
        /// Replaces the whole signal list the same way ImportBlocks replaces blocks, keeping the
        /// current blocks.
        /// </summary>
        public static ToolProfile ImportSignals(string path, ToolProfile current) {
      Validate(current);
      CsvData data = ReadCsv(path, SignalColumns, OptionalSignalColumns);
      ToolProfile result = Clone(current);
      result.Signals.Clear();
      Dictionary<SignalDefinition, CsvRow> rows = new Dictionary<SignalDefinition, CsvRow>();
      foreach (CsvRow row in data.Rows) {
        // An empty bit_index becomes null; Unit is kept without trimming.
        SignalDefinition signal = new SignalDefinition { Block = data.Get(row, "block").Trim(), Name = data.Get(row, "name").Trim(), Address = ParseInteger(data, row, "address", true), DataType = data.Get(row, "type").Trim(), Order = data.Get(row, "order").Trim(), Factor = ParseDecimal(data, row, "factor"), Offset = ParseDecimal(data, row, "offset"), Unit = data.Get(row, "unit"), Enabled = ParseEnabled(data, row), BitIndex = string.IsNullOrWhiteSpace(data.Get(row, "bit_index")) ? (int?)null : ParseInteger(data, row, "bit_index", false), Inverted = ParseOptionalBoolean(data, row, "inverted") };
        result.Signals.Add(signal);
        rows.Add(signal, row);
      }
      PruneGraph(result);
      try { Validate(result); }
      catch (ValidationError exception) {
        CsvRow row;
        // Errors that carry no imported signal, such as a bad block or graph count, fall back to
        // the header line.
        if (exception.Signal != null && rows.TryGetValue(exception.Signal, out row)) throw data.Error(row.Line, exception.Field, exception.Message);
        throw data.Error(1, "block", exception.Message);
      }
      return result;
    }
        public static void ExportBlocks(string path, ToolProfile profile) {
      Validate(profile);
      StringBuilder output = new StringBuilder(string.Join(";", BlockColumns)).Append("\r\n");
      // Integers are written in decimal, so hex addresses from an import come back as decimal;
      // enabled is written as 1 or 0.
      foreach (ReadBlock block in profile.Blocks) AppendRow(output, block.Name, block.UnitId.ToString(CultureInfo.InvariantCulture), block.Function.ToString(CultureInfo.InvariantCulture), block.Address.ToString(CultureInfo.InvariantCulture), block.Count.ToString(CultureInfo.InvariantCulture), block.Enabled ? "1" : "0");
      WriteCsv(path, output.ToString());
    }
        public static void ExportSignals(string path, ToolProfile profile) {
      Validate(profile);
      StringBuilder output = new StringBuilder(string.Join(";", SignalColumns)).Append(';').Append(string.Join(";", OptionalSignalColumns)).Append("\r\n");
      // Round-trip "R" with the dot replaced by a comma lets ParseNumber read back the same
      // double, e.g. 0.1 becomes "0,1"; both optional columns are always written.
      foreach (SignalDefinition signal in profile.Signals) AppendRow(output, signal.Block, signal.Name, signal.Address.ToString(CultureInfo.InvariantCulture), signal.DataType, signal.Order, signal.Factor.ToString("R", CultureInfo.InvariantCulture).Replace('.', ','), signal.Offset.ToString("R", CultureInfo.InvariantCulture).Replace('.', ','), signal.Unit, signal.Enabled ? "1" : "0", signal.BitIndex.HasValue ? signal.BitIndex.Value.ToString(CultureInfo.InvariantCulture) : "", signal.Inverted ? "1" : "0");
      WriteCsv(path, output.ToString());
    }
        /// <summary>
        /// Keeps only graph keys of enabled signals whose block exists and is enabled; null entries
        /// in the lists are skipped.
        /// </summary>
        private static void PruneGraph(ToolProfile profile) {
      HashSet<string> activeBlocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (ReadBlock block in profile.Blocks)
        if (block != null && block.Enabled && block.Name != null) activeBlocks.Add(block.Name);
      HashSet<string> activeSignals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (SignalDefinition signal in profile.Signals)
        if (signal != null && signal.Enabled && activeBlocks.Contains(signal.Block)) activeSignals.Add(signal.Key);
      profile.GraphSignals.RemoveAll(key => key == null || !activeSignals.Contains(key));
    }
        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign or spaces. With allowHex, "0x10"
        /// gives 16, and "0xFFFFFFFF" parses to -1 and is rejected by the negative check.
        /// </summary>
        private static int ParseInteger(CsvData data, CsvRow row, string column, bool allowHex) {
      string text = data.Get(row, column).Trim();
      bool isHex = allowHex && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
      int value;
      if (!int.TryParse(isHex ? text.Substring(2) : text, isHex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 0) throw data.Error(row.Line, column, allowHex ? "Očekáváno nezáporné celé číslo nebo HEX s prefixem 0x." : "Očekáváno nezáporné celé číslo.");
      return value;
    }
        /// <summary>
        /// Only "0" or "1" after trimming; an empty field is an error.
        /// </summary>
        private static bool ParseEnabled(CsvData data, CsvRow row) {
      string text = data.Get(row, "enabled").Trim();
      if (text != "0" && text != "1") throw data.Error(row.Line, "enabled", "Povoleno musí být 0 nebo 1.");
      return text == "1";
    }
        private static double ParseDecimal(CsvData data, CsvRow row, string column) {
      try { return ParseNumber(data.Get(row, column)); }
      catch (FormatException exception) { throw data.Error(row.Line, column, exception.Message); }
    }
        /// <summary>
        /// An empty field or a missing column means false; anything except 0 or 1 is an error.
        /// </summary>
        private static bool ParseOptionalBoolean(CsvData data, CsvRow row, string column) {
      string text = data.Get(row, column).Trim();
      if (text.Length == 0 || text == "0") return false;
      if (text == "1") return true;
      throw data.Error(row.Line, column, "Očekáváno 0 nebo 1.");
    }
        /// <summary>
        /// Decoding uses strict UTF-8, so invalid bytes throw, and the BOM written by WriteCsv is
        /// accepted. Header names must be known, unique and include every required column; each
        /// data row must have exactly as many fields as the header.
        /// </summary>
        private static CsvData ReadCsv(string path, string[] columns, params string[] optionalColumns) {
      CsvData data = new CsvData();
      using (TextFieldParser parser = new TextFieldParser(path, new UTF8Encoding(false, true), true)) {
        parser.TextFieldType = FieldType.Delimited; parser.SetDelimiters(";"); parser.HasFieldsEnclosedInQuotes = true; parser.TrimWhiteSpace = false;
        if (parser.EndOfData) throw new FormatException("Řádek 1, sloupec 1: CSV je prázdné; chybí záhlaví.");
        string[] header = ReadFields(parser);
        for (int index = 0; index < header.Length; index++) {
          string name = header[index].Trim();
          if (Array.FindIndex(columns, expected => string.Equals(name, expected, StringComparison.OrdinalIgnoreCase)) < 0 && Array.FindIndex(optionalColumns, expected => string.Equals(name, expected, StringComparison.OrdinalIgnoreCase)) < 0) throw new FormatException("Řádek 1, sloupec " + (index + 1) + ": neznámý sloupec „" + name + "“.");
          if (data.Columns.ContainsKey(name)) throw new FormatException("Řádek 1, sloupec " + (index + 1) + ": duplicitní sloupec „" + name + "“.");
          data.Columns.Add(name, index);
        }
        foreach (string expected in columns) if (!data.Columns.ContainsKey(expected)) throw new FormatException("Řádek 1, sloupec 1: chybí povinný sloupec „" + expected + "“.");
        while (!parser.EndOfData) {
          // Read before ReadFields, which advances the line number.
          long line = parser.LineNumber;
          string[] fields = ReadFields(parser);
          // Reports the first missing or extra field: with a 6-column header, a 4-field row is
          // reported at column 5.
          if (fields.Length != header.Length) throw new FormatException("Řádek " + line + ", sloupec " + (Math.Min(fields.Length, header.Length) + 1) + ": nesprávný počet polí CSV.");
          data.Rows.Add(new CsvRow { Line = line, Fields = fields });
        }
      }
      return data;
    }
        private static string[] ReadFields(TextFieldParser parser) {
      // Turns malformed quoting into a FormatException with the parser's line number.
      try { return parser.ReadFields(); }
      catch (MalformedLineException exception) { throw new FormatException("Řádek " + exception.LineNumber + ", sloupec 1: neplatné uvozovky nebo struktura CSV.", exception); }
    }
        /// <summary>
        /// Quotes fields that contain a semicolon, quote or line break, doubling inner quotes (a"b
        /// becomes "a""b"); null is written as empty.
        /// </summary>
        private static void AppendRow(StringBuilder output, params string[] fields) {
      for (int index = 0; index < fields.Length; index++) {
        if (index > 0) output.Append(';');
        string value = fields[index] ?? "";
        if (value.IndexOfAny(new char[] { ';', '"', '\r', '\n' }) >= 0) output.Append('"').Append(value.Replace("\"", "\"\"")).Append('"');
        else output.Append(value);
      }
      output.Append("\r\n");
    }
        private static void WriteCsv(string path, string content) {
      // GetBytes does not emit the BOM, so the preamble is copied in front of the content by hand.
      UTF8Encoding encoding = new UTF8Encoding(true);
      byte[] preamble = encoding.GetPreamble(); byte[] data = encoding.GetBytes(content); byte[] bytes = new byte[preamble.Length + data.Length];
      Buffer.BlockCopy(preamble, 0, bytes, 0, preamble.Length); Buffer.BlockCopy(data, 0, bytes, preamble.Length, data.Length);
      WriteAtomic(path, bytes);
    }
        /// <summary>
        /// Writes to a uniquely named temporary file next to the target, flushes it to disk, then
        /// replaces or moves it over the target. CreateNew refuses an existing file. The finally
        /// block removes the temporary file only if the swap did not happen.
        /// </summary>
        private static void WriteAtomic(string path, byte[] bytes) {
      string destination = Path.GetFullPath(path);
      string temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
      try {
        using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
      }
      finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Required text must not be null or whitespace; control characters are rejected in all
        /// text, and optional text may be null.
        /// </summary>
        private static bool ValidText(string value, bool required) { return (!required || !string.IsNullOrWhiteSpace(value)) && !HasControl(value); }
        private static bool HasControl(string value) {
      if (value != null) foreach (char character in value) if (char.IsControl(character)) return true;
      return false;
    }
        /// <summary>
        /// Raises the first failed condition as a ValidationError carrying its context.
        /// </summary>
        private static void Check(bool condition, string message, ReadBlock block, SignalDefinition signal, string field) { if (!condition) throw new ValidationError(message, block, signal, field); }
    }
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [System.STAThread]
        private static void Main()
        {
            // Both settings are applied before Run creates any window.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new MainForm());
        }
    }
}
