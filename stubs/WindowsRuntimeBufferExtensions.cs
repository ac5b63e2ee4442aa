// A stand-in for the WinRT buffer extensions (System.Runtime.InteropServices.WindowsRuntime) on
// Windows, used under Mono.
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime;

public static class WindowsRuntimeBufferExtensions
{
    /// <summary>A fresh copy of the buffer's bytes.</summary>
    public static byte[] ToArray(this IBuffer source) => source switch
    {
        ByteBuffer buffer => (byte[])buffer.Bytes.Clone(),
        null => throw new ArgumentNullException(nameof(source)),
        _ => throw new ArgumentException("not a buffer made by this stand-in", nameof(source)),
    };
}
