using System.Diagnostics;
using System.Reflection;

namespace PhoneKvm;

/// <summary>
/// The members of newer .NET that this program uses, for .NET Framework 4.8 under their .NET names.
/// </summary>
internal static class Compat
{
    extension(Environment)
    {
        /// <summary>Milliseconds on a monotonic clock.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);

        /// <summary>The program's own executable (under Mono the process itself is mono).</summary>
        public static string? ProcessPath => Assembly.GetExecutingAssembly().Location;
    }

    extension(Convert)
    {
        public static byte[] FromHexString(string hex)
        {
            if (hex.Length % 2 != 0) throw new FormatException("odd number of hex digits");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);
            return bytes;
        }
    }

    extension(Stream stream)
    {
        public void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
    }

    extension(Application)
    {
        /// <summary>Windows Forms on .NET Framework reads DPI awareness from the manifest; nothing to set here.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}

internal enum HighDpiMode { PerMonitorV2 }
