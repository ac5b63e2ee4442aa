// A stand-in for the Bluetooth radio's view of nearby phones behind the WinRT device enumeration on
// Windows, used under Mono: the phones are the lines "AA:BB:CC:DD:EE:FF Name [paired]" of the file
// named by PHONEKVM_BT_DEVICES, and pairing sets or clears the trailing word "paired".

namespace Windows.Devices.Enumeration;

internal sealed record NearbyPhone(ulong Address, string Name, bool IsPaired)
{
    /// <summary>"Bluetooth#aa:bb:cc:dd:ee:ff".</summary>
    public string Id => "Bluetooth#" + string.Join(":", Enumerable.Range(0, 6).Select(i => ((Address >> (40 - 8 * i)) & 0xFF).ToString("x2")));
}

internal static class NearbyPhones
{
    private const string PairedMark = "paired";
    private static readonly object Gate = new();
    private static readonly char[] Blanks = { ' ', '\t' };

    /// <summary>No variable or no file means no phones; lines that are not a phone are skipped.</summary>
    public static IReadOnlyList<NearbyPhone> Read()
    {
        lock (Gate)
        {
            string? path = Environment.GetEnvironmentVariable("PHONEKVM_BT_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Array.Empty<NearbyPhone>();
            return File.ReadAllLines(path).Select(Parse).OfType<NearbyPhone>().ToArray();
        }
    }

    public static NearbyPhone? Find(ulong address) => Read().FirstOrDefault(p => p.Address == address);

    /// <summary>The address inside an id such as "Bluetooth#aa:bb:cc:dd:ee:ff", or null.</summary>
    public static ulong? AddressFromId(string id) => PhoneKvm.PhonePairer.ParseAddress(id.Substring(id.LastIndexOf('#') + 1));

    /// <summary>Rewrites the phone's line with or without the mark; false when it is not in the file.</summary>
    public static bool SetPaired(ulong address, bool paired)
    {
        lock (Gate)
        {
            string? path = Environment.GetEnvironmentVariable("PHONEKVM_BT_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            string[] lines = File.ReadAllLines(path);
            bool found = false;
            for (int i = 0; i < lines.Length; i++)
            {
                if (Parse(lines[i]) is not { } phone || phone.Address != address) continue;
                string addressText = lines[i].Trim().Split(Blanks)[0];
                lines[i] = (addressText + " " + phone.Name + (paired ? " " + PairedMark : string.Empty)).TrimEnd();
                found = true;
            }

            if (!found) return false;
            // Written aside and renamed over, so a watcher in another process never reads half a file.
            File.WriteAllText(path + ".tmp", string.Join("\n", lines) + "\n");
            File.Replace(path + ".tmp", path, null);
            return true;
        }
    }

    /// <summary>A trailing word "paired" is the mark only when a name comes before it.</summary>
    private static NearbyPhone? Parse(string line)
    {
        string text = line.Trim();
        int gap = text.IndexOfAny(Blanks);
        if (PhoneKvm.PhonePairer.ParseAddress(gap < 0 ? text : text.Substring(0, gap)) is not { } address) return null;
        string name = gap < 0 ? string.Empty : text.Substring(gap).Trim();
        int last = name.LastIndexOfAny(Blanks);
        bool paired = last > 0 && name.Substring(last + 1) == PairedMark;
        return new NearbyPhone(address, paired ? name.Substring(0, last).TrimEnd() : name, paired);
    }
}
