/*
 * Exercises ProfileStore's validation, JSON load and save, semicolon-separated CSV import of
 * blocks and signals, and number parsing. Each test starts from Sample.Profile, which the rule
 * cases assume is valid, and changes only enough to reach one check. Failures are compared by
 * exact message text, so rewording a message in ProfileStore must be mirrored here. File tests
 * write to a path from Ui.TempPath and delete it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ModbusTool.Tests
{
    public class ProfileStoreTests
    {
        [Theory]
        [InlineData("version", "Podporován je pouze profil verze 1 nebo 2.")]
        [InlineData("transport", "Připojení musí být TCP nebo RTU.")]
        [InlineData("host", "Host musí být platná IP adresa nebo DNS jméno bez portu a bez tcp://.")]
        [InlineData("rtu-port", "Port musí být název COM portu, například COM3.")]
        [InlineData("rtu-unit", "Unit ID bloku „hold“ musí být 1 až 247 pro RTU.")]
        [InlineData("duplicate-block", "Duplicitní název bloku „HOLD“.")]
        [InlineData("count", "Počet registrů bloku „hold“ musí být 1 až 125.")]
        [InlineData("range", "Rozsah bloku „hold“ překračuje adresu 65535.")]
        [InlineData("bool-in-registers", "FC01/FC02 vyžadují typ Bool; registr FC03/FC04 lze číst číselným typem nebo Bit.")]
        [InlineData("order", "Signál „teplota“ má neplatné pořadí bajtů pro zvolený typ; Bool má prázdné pořadí.")]
        [InlineData("outside-block", "Signál „teplota“ nemá všechny registry uvnitř bloku „hold“.")]
        [InlineData("bit-scale", "Bool a Bit vyžadují násobitel 1.")]
        [InlineData("graph-disabled", "Graf obsahuje vypnutý signál nebo blok.")]
        public void Validate_RejectsEachBrokenRule(string rule, string message)
        {
            // Each case changes the valid sample so that this rule is the first to fail. Some
            // cases need an earlier change: rtu-port and rtu-unit first switch Transport to RTU,
            // because the COM port name and the unit ID range of 1 to 247 are required for RTU.
            ToolProfile profile = Sample.Profile(502);
            switch (rule)
            {
                case "version": profile.Version = 3; break;
                case "transport": profile.Transport = "UDP"; break;
                case "host": profile.Host = "tcp://10.0.0.1"; break;
                case "rtu-port": profile.Transport = "RTU"; profile.Serial.PortName = "/dev/ttyS0"; break;
                case "rtu-unit": profile.Transport = "RTU"; profile.Blocks[0].UnitId = 0; break;
                case "duplicate-block": profile.Blocks[1].Name = "HOLD"; break;
                case "count": profile.Blocks[0].Count = 126; break;
                case "range": profile.Blocks[0].Address = 65530; break;
                // Bool is given an empty order so that only the type-versus-function rule fails,
                // not the order rule.
                case "bool-in-registers": profile.Signals[0].DataType = "Bool"; profile.Signals[0].Order = ""; break;
                case "order": profile.Signals[0].Order = "ABCD"; break;
                // UInt32 spans registers 9 and 10 and needs the four-byte order ABCD. The test
                // expects the second register to fall past the end of hold.
                case "outside-block": profile.Signals[0].DataType = "UInt32"; profile.Signals[0].Order = "ABCD"; profile.Signals[0].Address = 9; break;
                case "bit-scale": profile.Signals[1].Factor = 2; break;
                // The key is added while the signal is still enabled. Disabling the signal
                // afterwards leaves the graph pointing at a disabled signal.
                case "graph-disabled": profile.GraphSignals.Add(profile.Signals[0].Key); profile.Signals[0].Enabled = false; break;
            }
            // ThrowsAny also accepts exception types derived from FormatException.
            Assert.Equal(message, Assert.ThrowsAny<FormatException>(() => ProfileStore.Validate(profile)).Message);
        }

        [Fact]
        public void Load_UpgradesVersionOneToTcpVersionTwo_AndRefusesVersionOneRtu()
        {
            string path = Ui.TempPath(".json");
            // A version 1 profile has no Transport or Serial fields. Load must raise Version to 2,
            // set Transport to TCP and supply a default Serial with port COM1.
            File.WriteAllText(path, "{\"Version\":1,\"Host\":\"127.0.0.1\",\"Port\":502,\"TimeoutMs\":1000,\"IntervalMs\":1000," +
                "\"Blocks\":[{\"Name\":\"b\",\"Enabled\":true,\"UnitId\":0,\"Function\":4,\"Address\":0,\"Count\":2}],\"Signals\":[],\"GraphSignals\":[]}");
            ToolProfile loaded = ProfileStore.Load(path);
            Assert.Equal(2, loaded.Version);
            Assert.Equal("TCP", loaded.Transport);
            Assert.Equal("COM1", loaded.Serial.PortName);
            // The same version 1 file with Transport RTU injected must be refused rather than
            // upgraded.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"Version\":1,", "\"Version\":1,\"Transport\":\"RTU\","));
            Assert.Equal("Starý profil verze 1 podporuje pouze TCP; RTU vyžaduje verzi 2.", Assert.ThrowsAny<FormatException>(() => ProfileStore.Load(path)).Message);
            // This JSON is cut off. Throws, not ThrowsAny, so the parser error must be rewrapped
            // as exactly FormatException with this prefix.
            File.WriteAllText(path, "{\"Version\":");
            Assert.StartsWith("Profil JSON nelze načíst:", Assert.Throws<FormatException>(() => ProfileStore.Load(path)).Message);
            File.Delete(path);
        }

        [Fact]
        public void Save_WritesVersionTwoAndKeepsTheCallersProfile()
        {
            string path = Ui.TempPath(".json");
            ToolProfile profile = Sample.Profile(502);
            // With Version 1 and null Transport and Serial, Save must normalise a copy. The
            // caller's object keeps Version 1, while the file reloads as version 2, TCP, baud
            // 9600.
            profile.Version = 1;
            profile.Transport = null;
            profile.Serial = null;
            ProfileStore.Save(path, profile);
            // The second Save overwrites an existing file. The single-match check on the file name
            // prefix proves that no extra file is left beside it.
            ProfileStore.Save(path, profile);
            Assert.Equal(1, profile.Version);
            ToolProfile saved = ProfileStore.Load(path);
            Assert.Equal(new object[] { 2, "TCP", 9600 }, new object[] { saved.Version, saved.Transport, saved.Serial.BaudRate });
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + "*"));
            File.Delete(path);
        }

        /// <summary>
        /// Positions are 1-based. Header faults report row 1, and a short data row reports the
        /// first missing column (6). The count fault points at hold's count cell, because shrinking
        /// hold to 2 registers leaves the existing signal bit0 outside it.
        /// </summary>
        [Theory]
        [InlineData("block;unit_id;function;address;count;enabled\r\nhold;1;3;-1;10;1\r\n", "Řádek 2, sloupec 4 (address): Očekáváno nezáporné celé číslo nebo HEX s prefixem 0x.")]
        [InlineData("block;unit_id;function;address;count;enabled\r\nhold;1;3;0;10;ano\r\n", "Řádek 2, sloupec 6 (enabled): Povoleno musí být 0 nebo 1.")]
        [InlineData("block;unit_id;function;address;count;enabled\r\nhold;1;3;0;10\r\n", "Řádek 2, sloupec 6: nesprávný počet polí CSV.")]
        [InlineData("block;unit_id;function;address;count;enabled;note\r\n", "Řádek 1, sloupec 7: neznámý sloupec „note“.")]
        [InlineData("block;unit_id;function;address;enabled\r\n", "Řádek 1, sloupec 1: chybí povinný sloupec „count“.")]
        [InlineData("block;unit_id;function;address;count;enabled\r\nhold;1;3;0;2;1\r\ncoils;1;1;0;10;1\r\nx;1;3;0;1;1\r\n", "Řádek 2, sloupec 5 (count): Signál „bit0“ nemá všechny registry uvnitř bloku „hold“.")]
        [InlineData("block;unit_id;function;address;count;enabled\r\n\"hold;1;3;0;10;1\r\n", "Řádek 2, sloupec 1: neplatné uvozovky nebo struktura CSV.")]
        public void ImportBlocks_NamesTheLineAndColumnOfAFault(string csv, string message)
        {
            string path = Ui.TempPath(".csv");
            File.WriteAllText(path, csv);
            FormatException error = Assert.ThrowsAny<FormatException>(() => ProfileStore.ImportBlocks(path, Sample.Profile(502)));
            // The file is deleted before the message check, so it is not left behind when only the
            // text differs.
            File.Delete(path);
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void ImportSignals_DefaultsOptionalColumnsAndPrunesTheGraph()
        {
            string path = Ui.TempPath(".csv");
            // Several inputs must all parse: the BOM, the spaces around hold, hex address 0x1,
            // decimal comma 1,5, and a quoted unit holding a semicolon. The bit index and inverted
            // columns are absent and default to null and false.
            File.WriteAllText(path, "\uFEFFname;block;address;type;order;factor;offset;unit;enabled\r\ntlak; hold ;0x1;Int16;BA;1,5;-2;\"k;Pa\";1\r\n");
            ToolProfile current = Sample.Profile(502);
            // The graph holds the old signal's key. Because the import replaces every signal, that
            // key must be pruned from the result while current stays untouched.
            current.GraphSignals.Add(current.Signals[0].Key);
            ToolProfile imported = ProfileStore.ImportSignals(path, current);
            File.Delete(path);
            SignalDefinition signal = imported.Signals.Single();
            Assert.Equal(new object[] { "hold", 1, 1.5, -2.0, "k;Pa", null, false }, new object[] { signal.Block, signal.Address, signal.Factor, signal.Offset, signal.Unit, signal.BitIndex, signal.Inverted });
            Assert.Empty(imported.GraphSignals);
            Assert.Single(current.GraphSignals);
        }

        [Fact]
        public void ParseNumber_TakesCommaOrPointAndRefusesThousandsAndNaN()
        {
            Assert.Equal(1.5, ProfileStore.ParseNumber(" 1,5 "));
            Assert.Equal(-0.25, ProfileStore.ParseNumber("-0.25"));
            // A mix of comma and point is refused rather than read as a thousands separator. NaN
            // is refused as non-finite.
            Assert.Throws<FormatException>(() => ProfileStore.ParseNumber("1,234.5"));
            Assert.Throws<FormatException>(() => ProfileStore.ParseNumber("NaN"));
        }
    }
}
