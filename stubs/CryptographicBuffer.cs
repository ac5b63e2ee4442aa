// A stand-in for the WinRT Windows.Security.Cryptography.CryptographicBuffer on Windows, used
// under Mono.
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography;

public static class CryptographicBuffer
{
    /// <summary>The buffer keeps a copy, so later changes to the array do not reach it.</summary>
    public static IBuffer CreateFromByteArray(byte[] value) => new ByteBuffer(value ?? Array.Empty<byte>());
}
