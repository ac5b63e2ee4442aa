using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhoneKvm;

/// <summary>
/// Licence keys, activation, and the 3-day trial.
///
/// Anything shown as "Enter your licence key" — the key here.
/// Anything shown as "Trial: X day(s) left" — the trial window here.
///
/// Activation posts the key and this PC's device id to the licence server and
/// stores the server's answer in licence.json. The server can refuse a key as
/// blocked, used on another PC, rate limited or invalid.
/// </summary>
public static class Licence
{
    // No 0, 1, I, L or O, so a hand-read key is not misread.
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>
    /// The trial runs this many days from TrialStart. TrialDaysLeft rounds up, so a fresh trial
    /// shows "3 days left" until a full 72 hours have passed.
    /// </summary>
    public const int TrialDays = 3;

    /// <summary>Where the licence files live. Settable for tests.</summary>
    public static string Dir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeyaliLink");

    /// <summary>Clock, for tests.</summary>
    public static Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>The licence server's activation endpoint.</summary>
    public static string ActivationUrl { get; set; } =
        "https://activation.example/api/activate.php";

    /// <summary>Guards the cached licence, trial and device state.</summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Holds the device id. It counts only while _deviceDir equals Dir, so pointing Dir elsewhere
    /// makes DeviceId read that folder's file.
    /// </summary>
    private static string? _firstRunCache;

    /// <summary>Raised after <see cref="ResetCache"/> has cleared the cached state.</summary>
    public static event Action? CacheReset;
    /// <summary>
    /// Filled lazily by TrialStart and LoadLicence. Null means not read yet, and ResetCache puts
    /// these back to that state.
    /// </summary>
    private static DateTime? _trialStart;
    private static bool? _activatedCache;
    private static DateTime? _expiresCache;
    private static int _daysCache;

    /// <summary>
    /// Drops the cached state so the next call reads the files again. Used after
    /// activation and by tests that point <see cref="Dir"/> elsewhere.
    /// </summary>
    public static void ResetCache()
    {
        lock (Gate)
        {
            _firstRunCache = null;
            _trialStart = null;
            _activatedCache = null;
            _expiresCache = null;
            _daysCache = 0;
        }
        // Raised after the lock is released, so handlers never run while Gate is held. A throwing
        // handler is swallowed, so ResetCache itself never throws.
        try { CacheReset?.Invoke(); } catch { /* never break product code */ }
    }

    // ---------------------------------------------------------------- keys

    /// <summary>Upper-cases and adds the dashes back: XXXX-XXXX-XXXX-XXXX.</summary>
    public static string NormaliseKey(string raw)
    {
        var sb = new StringBuilder();
        foreach (char c in raw ?? string.Empty)
        {
            // Dashes and whitespace are dropped before regrouping, so "abcd efgh-ijkl" becomes
            // "ABCD-EFGH-IJKL". Length and characters are not checked here; five characters give
            // "ABCD-E".
            if (c == '-' || char.IsWhiteSpace(c)) continue;
            sb.Append(char.ToUpperInvariant(c));
        }
        var bare = sb.ToString();
        var outSb = new StringBuilder();
        for (int i = 0; i < bare.Length; i++)
        {
            // A dash goes before every fourth character after the first, so 16 characters come out
            // as 19 with three dashes.
            if (i > 0 && i % 4 == 0) outSb.Append('-');
            outSb.Append(bare[i]);
        }
        return outSb.ToString();
    }

    /// <summary>The check letter computed from the first 15 characters.</summary>
    public static char CheckChar(string first15)
    {
        // Each character's Alphabet index is weighted by its 1-based position. For fifteen '3's
        // (index 1) the total is 1+2+…+15 = 120, and 120 % 31 = 27, which is 'W'.
        int total = 0;
        for (int i = 0; i < 15; i++)
            total += Alphabet.IndexOf(first15[i]) * (i + 1);
        // 31 is Alphabet.Length. Callers must pass at least 15 characters, all from Alphabet,
        // because an index of -1 could make the total negative and the lookup fail.
        return Alphabet[total % 31];
    }

    public static bool IsWellFormed(string key)
    {
        // 19 is 16 key characters plus three dashes. A null key is rejected here, which
        // ActivatedKey and LoadLicence rely on when licence.json has no key.
        if (key == null || key.Length != 19) return false;
        var bare = key.Replace("-", string.Empty);
        if (bare.Length != 16) return false;
        // Only the canonical form passes: upper case with dashes after every fourth character.
        // Callers normalise the key first.
        if (key != NormaliseKey(key)) return false;
        foreach (char c in bare)
            if (Alphabet.IndexOf(c) < 0) return false;
        // Keys starting with this prefix are refused even when the check letter matches.
        if (bare.StartsWith("SMPL", StringComparison.Ordinal)) return false;
        return CheckChar(bare[..15]) == bare[15];
    }

    // ----------------------------------------------------- device identity

    /// <summary>
    /// A per-install GUID, created on first run and kept beside the key in
    /// device.id.
    /// </summary>
    public static string DeviceId()
    {
        lock (Gate)
        {
            // The cached id is reused only for the folder it came from.
            if (_firstRunCache != null && _deviceDir == Dir)
                return _firstRunCache;

            var file = Path.Combine(Dir, "device.id");
            try
            {
                if (File.Exists(file))
                {
                    var old = File.ReadAllText(file).Trim();
                    // A file that does not hold a GUID is overwritten with a new id. Any existing
                    // licence.json then no longer matches this PC.
                    if (Guid.TryParse(old, out _))
                    {
                        _firstRunCache = old;
                        _deviceDir = Dir;
                        return old;
                    }
                }
                Directory.CreateDirectory(Dir);
                var created = Guid.NewGuid().ToString("D");
                File.WriteAllText(file, created);
                _firstRunCache = created;
                _deviceDir = Dir;
                return created;
            }
            catch (Exception ex)
            {
                // _deviceDir is not set on this path, so the next call tries the file again.
                Log.Write("device id failed: " + ex.Message);
                // Keep the same fallback across calls within this process.
                return _firstRunCache ??= Guid.NewGuid().ToString("D");
            }
        }
    }

    /// <summary>
    /// Property names must match the JSON field names in licence.json exactly. Renaming one stops
    /// existing files from reading that field.
    /// </summary>
    private sealed class LicenceFile
    {
        public string? key { get; set; }
        public string? device { get; set; }
        public string? activated_at { get; set; }
        public string? sig { get; set; }

        // Server payload: days + expires_at. Optional for old local files.
        public int? days { get; set; }
        public string? expires_at { get; set; }
    }

    private static LicenceFile? ReadLicence()
    {
        try
        {
            var file = Path.Combine(Dir, "licence.json");
            if (!File.Exists(file)) return null;
            // Any read or parse failure counts as no licence.
            return JsonSerializer.Deserialize<LicenceFile>(File.ReadAllText(file));
        }
        catch { return null; }
    }

    /// <summary>The key this copy is activated with, or null.</summary>
    public static string? ActivatedKey()
    {
        var f = ReadLicence();
        // This reads the disk on every call, with no cache. The device must be this install's id.
        if (f == null || !IsWellFormed(f.key!) || f.device != DeviceId()) return null;
        return f.key;
    }

    private static string? _deviceDir;

    private static DateTime? ParseExpiry(LicenceFile f)
    {
        if (string.IsNullOrWhiteSpace(f.expires_at)) return null;
        // A timestamp without an offset is taken as UTC, and one with an offset is converted, so
        // it compares directly with Now(). An unparseable expires_at reads as no expiry.
        if (DateTime.TryParse(f.expires_at, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
            return dt;
        return null;
    }

    /// <summary>
    /// Caches expiry/days from licence.json so hot paths never hit disk.
    /// Returns activated (matches key + device) regardless of expiry.
    /// </summary>
    private static bool LoadLicence()
    {
        lock (Gate)
        {
            if (_activatedCache is bool known)
                return known;
        }

        // The file is read outside the lock, so two threads may both read it. Both store the same
        // result.
        var f = ReadLicence();
        var ok = f != null && IsWellFormed(f.key!) && f.device == DeviceId();
        DateTime? expires = ok ? ParseExpiry(f!) : null;
        int days = ok ? (f!.days ?? 0) : 0;

        lock (Gate)
        {
            _activatedCache = ok;
            _expiresCache = expires;
            _daysCache = days;
        }
        return ok;
    }

    public static bool IsActivated()
    {
        if (!LoadLicence()) return false;
        lock (Gate)
        {
            // Keys without an expiry stay lifetime.
            if (_expiresCache is not { } expires) return true;
            // A licence counts as ended at exactly its expiry moment, matching the <= in
            // ExpiredOn.
            return expires > Now();
        }
    }

    /// <summary>
    /// The moment the paid period ended, if this activated copy has one and it
    /// is in the past. Used so the app can say "your licence ended" instead of
    /// just showing the key form.
    /// Null when lifetime or still valid.
    /// </summary>
    public static DateTime? ExpiredOn()
    {
        if (!LoadLicence()) return null;
        lock (Gate)
        {
            var expires = _expiresCache;
            return expires is { } dt && dt <= Now() ? dt : null;
        }
    }

    private static string FormatDate(DateTime utc)
    {
        // The value is marked UTC before conversion, so an Unspecified kind is not shifted twice.
        // The invariant culture keeps English month abbreviations.
        var t = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        return t.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>Message for an expired form, or null if not in that state.</summary>
    public static string? ExpiredMessage()
    {
        if (ExpiredOn() is not { } dt) return null;
        return "Your licence ended on " + FormatDate(dt) + ". Enter a new key.";
    }

    /// <summary>What the About box shows for the key.</summary>
    public static string? KeyLine()
    {
        var key = ActivatedKey();
        // A well-formed key is 19 characters, so this shows only the last group of four.
        return key == null ? null : "Key: XXXX-XXXX-XXXX-" + key[^4..];
    }

    // --------------------------------------------------------------- trial

    /// <summary>
    /// First run of the Phone-as-Input feature, recorded in trial.json under
    /// <see cref="Dir"/>.
    /// </summary>
    public static DateTime TrialStart()
    {
        lock (Gate)
        {
            if (_trialStart is { } cached) return cached;

            var file = Path.Combine(Dir, "trial.json");
            try
            {
                if (File.Exists(file))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    // GetDateTime returns a DateTime whose kind may not be UTC, so the value is
                    // converted to UTC here. A missing or malformed first_run throws and falls to
                    // the catch below.
                    var dt = doc.RootElement.GetProperty("first_run").GetDateTime().ToUniversalTime();
                    return (_trialStart = dt).Value;
                }
                var now = Now();
                Directory.CreateDirectory(Dir);
                // The "o" round-trip format parses back to the exact same instant.
                File.WriteAllText(file, JsonSerializer.Serialize(new { first_run = now.ToString("o") }));
                return (_trialStart = now).Value;
            }
            catch (Exception ex)
            {
                // The cached value keeps the start fixed for the rest of this process. The file is
                // not rewritten.
                Log.Write("trial file failed: " + ex.Message);
                // If the trial file cannot be read or written, the trial starts now.
                return (_trialStart = Now()).Value;
            }
        }
    }

    /// <summary>Whole days left, rounded up. 0 once the window is over.</summary>
    public static int TrialDaysLeft()
    {
        var left = TrialStart().AddDays(TrialDays) - Now();
        // If the trial started 2.5 days ago, 0.5 days are left, which rounds up to 1. At exactly
        // 72 hours the result is 0.
        return left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalDays);
    }

    public static bool TrialActive() => TrialDaysLeft() > 0;

    public static bool CanUsePhoneMode() => IsActivated() || TrialActive();

    /// <summary>What the About box and the blocked-feature prompt show.</summary>
    public static string StatusLine()
    {
        if (IsActivated())
        {
            string suffix;
            int daysValue;
            System.DateTime? expires;
            // IsActivated has just refreshed these through LoadLicence. Reading both under Gate
            // keeps them consistent with each other.
            lock (Gate) { daysValue = _daysCache; expires = _expiresCache; }
            if (expires == null) return "Licence: activated for this PC - Lifetime";
            // A stored 90 shows as "90 days". A licence without days shows "0 days".
            string dayLabel = daysValue switch
            {
                30 => "1 month",
                365 => "1 year",
                _ => daysValue + " days"
            };
            suffix = "Licence: activated for this PC - " + dayLabel + ", valid until " + FormatDate(expires.Value);
            return suffix;
        }
        // This is reached when the copy is activated on this PC but its expiry has passed.
        if (ExpiredOn() is { } expired) return "Licence ended on " + FormatDate(expired);
        var left = TrialDaysLeft();
        return left <= 0 ? "Trial ended" : "Trial: " + left + (left == 1 ? " day left" : " days left");
    }

    // ---------------------------------------------------------- activation

    /// <summary>
    /// Binds the key to this PC through the licence server.
    /// </summary>
    public static async Task<ActivationResult> ActivateAsync(string key)
    {
        try
        {
            var normal = NormaliseKey(key);
            var device = DeviceId();

            var body = JsonSerializer.Serialize(new
            {
                key = normal, device, app_version = "0.1 (test build)"
            });
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            string text = string.Empty;
            // The second URL is tried only while ActivationUrl keeps its default value. An
            // overridden URL gets a single attempt.
            var urls = ActivationUrl == "https://activation.example/api/activate.php"
                ? new[] { ActivationUrl, "https://203-0-113-10.sslip.io/api/activate.php" }
                : new[] { ActivationUrl };
            for (int attempt = 0; attempt < urls.Length; attempt++)
            {
                try
                {
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    // A non-success HTTP status does not throw. Its body is still parsed, and the
                    // loop stops after any response.
                    using var resp = await http.PostAsync(urls[attempt], content).ConfigureAwait(false);
                    text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (attempt < urls.Length - 1 &&
                                           (ex is HttpRequestException || ex is TaskCanceledException))
                {
                    // Only a connection failure or timeout on a URL that is not the last lands
                    // here. Failure on the last URL reaches the outer catch as NetworkError.
                    Log.Write("activation: " + urls[attempt] + " unreachable (" + ex.Message + "), trying fallback");
                }
            }

            // A body that is not JSON throws and is reported as NetworkError.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            // Only a JSON literal true counts as success. A 1 or "true" is handled as a rejection.
            if (!(root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
            {
                // Each server rejection is its own code so the app can say why.
                var err = root.TryGetProperty("error", out var e) ? e.GetString() ?? string.Empty : string.Empty;
                // A missing or unknown error code maps to NetworkError.
                return err switch
                {
                    "blocked" => ActivationResult.Blocked,
                    "used_on_another_pc" => ActivationResult.UsedOnAnotherPc,
                    "rate_limited" => ActivationResult.RateLimited,
                    "invalid" => ActivationResult.Invalid,
                    _ => ActivationResult.NetworkError,
                };
            }

            // Server values replace the local key and device when present. days is kept only for
            // an integer in int range, and expires_at only for a string.
            var file = new LicenceFile
            {
                key = root.TryGetProperty("key", out var sk) ? sk.GetString() : normal,
                device = root.TryGetProperty("device", out var sd) ? sd.GetString() : device,
                activated_at = root.TryGetProperty("activated_at", out var at) ? at.ToString() : null,
                sig = root.TryGetProperty("sig", out var sg) ? sg.GetString() : null,
                days = root.TryGetProperty("days", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out var di) ? di : null,
                expires_at = root.TryGetProperty("expires_at", out var ea) && ea.ValueKind == JsonValueKind.String ? ea.GetString() : null,
            };

            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "licence.json"),
                JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
            // This clears the cached state, so the checks below read the new file instead of stale
            // values.
            ResetCache();
            // Expiry is checked first because an expired licence fails IsActivated and would
            // otherwise show as Invalid.
            if (ExpiredOn() != null) return ActivationResult.Expired;
            return IsActivated() ? ActivationResult.Ok : ActivationResult.Invalid;
        }
        catch (Exception ex)
        {
            Log.Write("activation failed: " + ex.Message);
            return ActivationResult.NetworkError;
        }
    }
}
