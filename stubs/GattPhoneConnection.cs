// A stand-in for the Bluetooth LE link between a phone and the WinRT GATT server on Windows, used
// under Mono: one loopback TCP connection is one phone. Every line ("\n") gets an answer:
//
//   list            -> "char N UUID PROPS" per characteristic in creation order, then "end"
//   read N [OFFSET] -> "value N HEX"   or "error N"   (a long read's next piece starts at OFFSET)
//   write N HEX     -> "ok N"          or "error N"
//   subscribe N     -> "ok N"          or "error N"   (also unsubscribe N)
//   anything else   -> "error <what was wrong>"
//
// and the PC sends "notify N HEX" unasked to the phones subscribed to N. HEX is uppercase without
// spaces (lowercase is accepted); PROPS is e.g. "Read|Notify".
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using PhoneKvm;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

internal sealed class GattPhoneConnection
{
    private readonly TcpClient _tcp;
    private readonly GattServiceProvider _provider;
    private readonly StreamWriter _writer;
    private int _closed;

    public GattPhoneConnection(TcpClient tcp, GattServiceProvider provider)
    {
        (_tcp, _provider) = (tcp, provider);
        // A phone that stops reading is hung up on rather than stalling the notifications.
        (tcp.NoDelay, tcp.SendTimeout) = (true, 2000);
        _writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false));
        Client = new GattSubscribedClient(this);
    }

    public GattSubscribedClient Client { get; }

    public static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);

    /// <summary>Answers the phone's lines in order until it hangs up.</summary>
    public void Run()
    {
        try
        {
            var reader = new StreamReader(_tcp.GetStream(), new UTF8Encoding(false));
            for (string? line; (line = reader.ReadLine()) is not null && Send(Answer(line.Trim()));)
            {
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
        }

        Close();
    }

    /// <summary>Writes whole lines, one writer at a time; false once the phone is gone.</summary>
    public bool Send(string lines)
    {
        lock (_writer)
        {
            try
            {
                if (Volatile.Read(ref _closed) != 0) return false;
                _writer.Write(lines + "\n");
                _writer.Flush();
                return true;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
            {
            }
        }

        Close();
        return false;
    }

    /// <summary>Hangs up, once, and drops the phone's subscriptions.</summary>
    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _tcp.Close();
        _provider.Forget(this);
    }

    private static byte[]? FromHex(string hex)
    {
        try
        {
            return Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private string Answer(string line)
    {
        string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        IReadOnlyList<GattLocalCharacteristic> all = _provider.Service.Characteristics;
        if (words.Length == 1 && words[0] == "list")
        {
            return string.Concat(all.Select(c => $"char {c.Index} {c.Uuid:D} {c.Properties.ToString().Replace(", ", "|")}\n")) + "end";
        }

        if (words.Length < 2 || !int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out int n))
        {
            return line.Length == 0 ? "error empty line" : "error unknown command: " + line;
        }

        GattLocalCharacteristic? c = n < all.Count ? all[n] : null;
        bool Has(GattCharacteristicProperties wanted) => c is not null && (c.Properties & wanted) != 0;
        switch (words[0])
        {
            case "read" when words.Length is 2 or 3:
                uint offset = 0;
                if (words.Length == 3 && !uint.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out offset)) return "error bad offset: " + words[2];
                byte[]? value = Has(GattCharacteristicProperties.Read) ? c!.RequestRead(offset) : null;
                return value is null ? "error " + n : "value " + n + " " + ToHex(value);
            case "write" when words.Length == 3:
                if (FromHex(words[2]) is not { } data) return "error bad hex: " + words[2];
                bool written = Has(GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse) && c!.RequestWrite(data);
                return (written ? "ok " : "error ") + n;
            case "subscribe" or "unsubscribe" when words.Length == 2:
                if (!Has(GattCharacteristicProperties.Notify)) return "error " + n;
                c!.SetSubscribed(Client, words[0] == "subscribe");
                return "ok " + n;
            default:
                return "error unknown command: " + line;
        }
    }
}
