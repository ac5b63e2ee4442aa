// A stand-in for the WinRT Windows.Storage.Streams.IBuffer on Windows, used under Mono: a plain
// byte array behind the interface.
namespace Windows.Storage.Streams;

/// <summary>A block of bytes handed to and from the WinRT APIs.</summary>
public interface IBuffer
{
    uint Length { get; }
}

/// <summary>The only IBuffer implementation here. Holds its own copy of the bytes.</summary>
internal sealed class ByteBuffer : IBuffer
{
    public ByteBuffer(byte[] bytes) => Bytes = (byte[])bytes.Clone();

    public byte[] Bytes { get; }

    public uint Length => (uint)Bytes.Length;
}
