using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace ModbusTool
{
    internal static class AppInfo
    {
        internal const string Company = "Northwind Automation s.r.o.";
        internal const string Website = "https://www.northwind-automation.example/freeware/modbus-tool/";
        internal const string LicenseResourceName = "ModbusTool.LICENSE-CS.txt";

        internal static string Version
        {
            get { return typeof(AppInfo).Assembly.GetName().Version.ToString(3); }
        }

        internal static string Copyright
        {
            get
            {
                AssemblyCopyrightAttribute attribute = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(
                    typeof(AppInfo).Assembly, typeof(AssemblyCopyrightAttribute));
                // A missing attribute yields an empty string, so callers can concatenate without a
                // null check.
                return attribute == null ? "" : attribute.Copyright;
            }
        }

        internal static string LoadLicenseText()
        {
            using (Stream stream = typeof(AppInfo).Assembly.GetManifestResourceStream(LicenseResourceName))
            {
                // GetManifestResourceStream returns null when no embedded resource has exactly
                // this name.
                if (stream == null)
                    throw new InvalidOperationException("V sestavení chybí vložené licenční podmínky. Použijte oficiální distribuci ModbusToolu.");
                // UTF-8 is the fallback, and the byte-order-mark detection flag lets a file saved
                // with a BOM in another Unicode encoding still decode. Whitespace-only content is
                // rejected just like a missing resource.
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    string text = reader.ReadToEnd();
                    if (string.IsNullOrWhiteSpace(text))
                        throw new InvalidOperationException("Vložené licenční podmínky jsou prázdné. Použijte oficiální distribuci ModbusToolu.");
                    return text;
                }
            }
        }
    }
}
