namespace PhoneKvm;

/// <summary>
/// Standalone pairing, for diagnosing without the app and for helping a user who is
/// stuck.
///
///   PhoneKvm pair list                      scan 12s, print every device found
///   PhoneKvm pair &lt;aa:bb:cc:dd:ee:ff&gt;        find that phone and pair it
///   PhoneKvm pair &lt;aa:bb:cc:dd:ee:ff&gt; unpair turn pairing off instead
///
/// Exits 0 on success, 1 on failure, 2 on bad arguments.
/// </summary>
internal static class PairHelper
{
    public static int Run(string[] args)
    {
        // "list" is matched case-sensitively.
        if (args.Length >= 1 && string.Equals(args[0], "list", StringComparison.Ordinal))
        {
            using var p = new PhonePairer();
            p.DeviceFound += d => Say($"found: {d.Name} paired={d.IsPaired} id={d.Id}");
            p.StartScan();
            // This blocks for a fixed 12 seconds, and devices are printed as DeviceFound fires.
            Thread.Sleep(12_000);
            p.StopScan();
            return 0;
        }

        // This checks characters only. ParseAddress decides validity, and its failure exits with
        // 2.
        if (args.Length >= 1 && LooksLikeAddress(args[0]))
        {
            var address = PhonePairer.ParseAddress(args[0]);
            if (address == null) { Say("bad address"); return 2; }

            using var pair = new PhonePairer();
            var id = pair.FindIdByAddressAsync(address.Value).GetAwaiter().GetResult();
            if (id == null) { Say("phone not found"); return 1; }

            // Only a second argument that is exactly "unpair" unpairs. Any other second argument
            // pairs.
            var unpair = args.Length == 2 && args[1] == "unpair";
            var result = pair.PairAsync(id, unpair, pin => Say("pin: " + pin)).GetAwaiter().GetResult();
            Say("result: " + result.Status);
            return result.Ok ? 0 : 1;
        }

        Say("usage: PhoneKvm pair list | pair <address> [unpair]");
        return 2;
    }

    private static void Say(string line)
    {
        Console.WriteLine(line);
        Console.Out.Flush();
    }

    private static bool LooksLikeAddress(string text)
    {
        foreach (var c in text)
            if (!(Uri.IsHexDigit(c) || c == ':' || c == '-' || c == ' '))
                return false;
        // An empty argument is not an address and falls through to usage.
        return text.Length > 0;
    }
}
