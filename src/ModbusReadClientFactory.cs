/*
 * Picks the Modbus client for a profile and holds shared checks and decoders for read requests.
 * Create returns an RTU client for transport "RTU" and a TCP client otherwise, while
 * ModbusReadProtocol validates a request and unpacks reply data into registers or bits.
 */
using System;
namespace ModbusTool
{
public static class ModbusReadClientFactory
{
    public static IModbusReadClient Create(ToolProfile profile)
    {
        if (profile == null)
        {
            throw new ArgumentNullException("profile");
        }
        if (string.Equals(profile.Transport, "RTU", StringComparison.OrdinalIgnoreCase))
        {
            return new ModbusRtuClient(profile.Serial);
        }
        // A null or empty transport falls through to TCP; any other name besides RTU and TCP is
        // rejected.
        if (!string.IsNullOrEmpty(profile.Transport) && !string.Equals(profile.Transport, "TCP", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Neznámý transport Modbus.", "profile");
        }

        string hostName = (profile.Host ?? "").Trim();
        // Strips brackets around an IPv6 literal, so "[::1]" becomes "::1".
        if (hostName.StartsWith("[", StringComparison.Ordinal) && hostName.EndsWith("]", StringComparison.Ordinal))
        {
            hostName = hostName.Substring(1, hostName.Length - 2);
        }
        return new ModbusTcpClient(hostName, profile.Port);
    }
}

internal static class ModbusReadProtocol
{
    internal static void Validate(byte function, bool bits, ushort address, ushort count, int timeoutMs)
    {
        if (bits ? (function != 1 && function != 2) : (function != 3 && function != 4))
        {
            throw new ArgumentException(bits ? "Podporováno je čtení bitů FC01 a FC02." : "Podporováno je čtení registrů FC03 a FC04.", "function");
        }
        // Per-request limits: 2000 bits or 125 registers.
        int maxCount = bits ? 2000 : 125;
        if (count < 1 || count > maxCount)
        {
            throw new ArgumentOutOfRangeException("count", "Počet hodnot musí být 1 až " + maxCount + ".");
        }
        // The sum is an int, so it cannot wrap. Address 65500 with count 100 gives 65600, which is
        // rejected; the last register read may be 65535.
        if (address + count > 0x1_0000)
        {
            throw new ArgumentOutOfRangeException("count", "Rozsah překračuje adresu 65535.");
        }
        if (timeoutMs < 1)
        {
            throw new ArgumentOutOfRangeException("timeoutMs", "Timeout musí být kladný počet milisekund.");
        }
    }

    internal static ushort[] Registers(byte[] data, int offset, int count)
    {
        ushort[] result = new ushort[count];
        for (int i = 0; i < count; i++)
        {
            // Big-endian pairs: bytes 0x12, 0x34 become 0x1234.
            result[i] = (ushort)((data[offset + i * 2] << 8) | data[offset + i * 2 + 1]);
        }
        return result;
    }

    internal static bool[] Bits(byte[] data, int offset, int count)
    {
        bool[] result = new bool[count];
        for (int i = 0; i < count; i++)
        {
            // Bit i is in byte i/8, least significant bit first: i = 9 tests byte 1 with mask
            // 0x02.
            result[i] = (data[offset + i / 8] & (1 << (i % 8))) != 0;
        }
        return result;
    }
}
}
