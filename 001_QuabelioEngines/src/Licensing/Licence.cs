using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Licensing;

/// <summary>
/// Issues, checks and stores licences.
/// </summary>
/// <remarks>
/// A licence is a small file: the details the buyer is entitled to, and a signature of
/// those details made with the private key that only Quabelio keeps
/// (<see cref="Licence.Issue" />). The matching public key is part of the programme
/// (<see cref="PublicKey" />), so a copy on the buyer's computer can tell a genuine
/// licence from one somebody wrote out by hand, without going online.
///
/// The signature is ECDSA with the NIST P-256 curve, and the keys travel as base64 text.
/// </remarks>
public static class Licence
{
    /// <summary>The file extension of a licence file.</summary>
    public const string Extension = ".sudexlicence";

    /// <summary>How many days past its end a licence still works.</summary>
    public const int GraceDays = 14;

    /// <summary>The public half of the signing key, which is the only half in this programme.</summary>
    public static string PublicKey => TestPublicKey.Value
        ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEA2EpkSbb/+fznqiVdDhoqR5yf0qzZpImSuQNdR/DBG8G3tSrZDaEgwuSJwsnOZE+MNp8G5a/GB121EqgVxxSIQ==";

    /// <summary>
    /// Makes a new signing key. The private half must be kept safe, and is never put in
    /// this programme.
    /// </summary>
    public static (string PrivatePem, string PublicKey) NewKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        return (ecdsa.ExportPkcs8PrivateKeyPem(), publicKey);
    }

    /// <summary>Makes a signed licence file from the given details.</summary>
    public static string Issue(LicenceDetails details, string privatePem)
    {
        // Issuing refuses a licence with no holder or with an end before its start, so every
        // signed file carries both.
        ArgumentNullException.ThrowIfNull(details);
        if (details.LicensedTo.Trim().Length == 0)
        {
            throw new ArgumentException("A licence must say who it is for.", nameof(details));
        }
        if (details.Expires < details.Issued)
        {
            throw new ArgumentException("A licence cannot end before it is issued.", nameof(details));
        }

        // The curve comes from the PEM itself, so a key of another curve signs too, but only P-256
        // matches the built-in public key.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privatePem.AsSpan());

        // The signature is over the exact bytes that are written into the file, so the
        // copy on the buyer's computer never has to put the details back together the
        // way this one did: it checks the bytes it was given, and only then reads them.
        var payload = JsonSerializer.SerializeToUtf8Bytes(details, LocalStore.Json);
        // SignData hashes the payload with SHA-256 itself; Check must name the same hash or no
        // signature verifies.
        var signature = ecdsa.SignData(payload, HashAlgorithmName.SHA256);

        var file = new SignedFile(
            Kind: "quabelio-licence",
            Payload: Convert.ToBase64String(payload),
            Signature: Convert.ToBase64String(signature));
        return JsonSerializer.Serialize(file, LocalStore.Json);
    }

    /// <summary>
    /// Decides what a licence file says on <paramref name="today" />. Text goes in, a
    /// verdict comes out: no files, no clock and no network, so a test reads every
    /// state that a real buyer can be in.
    /// </summary>
    /// <param name="computer">
    /// This computer's id: a licence that names a computer opens only there, and one
    /// that names none opens anywhere.
    /// </param>
    public static LicenceStatus Check(string text, string publicKey, DateOnly today, string? computer = null)
    {
        // An empty key means this copy cannot check anything, and the file is turned away without
        // being read.
        if (publicKey.Trim().Length == 0)
        {
            return new(
                LicenceState.Invalid,
                null,
                "This copy of Quabelio cannot check licences yet. Keep the file: a later copy will read it.");
        }

        SignedFile? file;
        try
        {
            file = JsonSerializer.Deserialize<SignedFile>(text, LocalStore.Json);
        }
        catch (JsonException)
        {
            file = null;
        }
        // Any missing field or another kind of file gives the same answer, so a damaged file never
        // reaches the signature check with nulls.
        if (file is null || file.Kind != "quabelio-licence" || file.Payload is null || file.Signature is null)
        {
            return new(LicenceState.Invalid, null, "It is not a Quabelio licence file.");
        }

        byte[] payload;
        byte[] signature;
        try
        {
            payload = Convert.FromBase64String(file.Payload);
            signature = Convert.FromBase64String(file.Signature);
        }
        catch (FormatException)
        {
            return new(LicenceState.Invalid, null, "The licence file is damaged.");
        }

        using (var ecdsa = ECDsa.Create())
        {
            try
            {
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                return new(
                    LicenceState.Invalid,
                    null,
                    "This copy of Quabelio has a damaged licence key; it cannot check licences.");
            }

            // Nothing inside the payload is read until this passes, so the details below are
            // always the signed bytes.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                return new(
                    LicenceState.Invalid,
                    null,
                    "The licence file has been changed since it was issued, or was not issued for Quabelio.");
            }
        }

        LicenceDetails? details;
        try
        {
            details = JsonSerializer.Deserialize<LicenceDetails>(payload, LocalStore.Json);
        }
        catch (JsonException)
        {
            details = null;
        }
        // The signed details must name themselves too, and only version 1 is understood; a later
        // version is refused rather than half-read.
        if (details is null || details.Kind != "quabelio-licence" || details.Version != 1)
        {
            return new(LicenceState.Invalid, null, "The licence is for a version of Quabelio this copy does not know.");
        }

        // A null computer skips binding entirely, which is how a test checks a bound licence
        // anywhere; the match ignores case.
        if (computer is not null
            && details.Computer is { Length: > 0 } licensedTo
            && !string.Equals(licensedTo, computer, StringComparison.OrdinalIgnoreCase))
        {
            return new(
                LicenceState.Invalid,
                details,
                "This licence was made for another computer. Sign in to Quabelio on this one instead.");
        }

        var until = Day(details.Expires);
        // The words shown use the paid-through day when there is one, but whether it is valid
        // still goes by Expires only.
        var paidTill = Day(details.PaidThrough ?? details.Expires);
        // The end day itself still counts as valid.
        if (today <= details.Expires)
        {
            return new(LicenceState.Valid, details, $"{PlanWords(details)} {details.LicensedTo} until {paidTill}.");
        }

        // Past the date the licence still works for a while, so that a renewal that has
        // not arrived yet never switches somebody off mid-job.
        var overdue = today.DayNumber - details.Expires.DayNumber;
        // Example: Expires on 1 March, today 10 March gives overdue 9 and left 5; on 15 March left
        // is 0 and it is still Grace, on 16 March it is Expired.
        var left = GraceDays - overdue;
        var days = left == 1 ? "day" : "days";
        // A licence that needs check-ins lapses through the same grace days, but its words ask the
        // user to go online rather than renew.
        if (details.NeedsCheckIn)
        {
            return overdue > GraceDays
                ? new(
                    LicenceState.Expired,
                    details,
                    $"Quabelio hasn’t been able to check your licence online since {Day(details.Issued)}. Connect to the internet and open Settings to carry on. Your files and saved work are all still here.")
                : new(
                    LicenceState.Grace,
                    details,
                    $"Quabelio hasn’t been able to check your licence online since {Day(details.Issued)}. Connect to the internet within {left} {days} and it carries on by itself.");
        }

        return overdue > GraceDays
            ? new(
                LicenceState.Expired,
                details,
                $"The licence for {details.LicensedTo} ended on {until}. Your files and saved work are all still here.")
            : new(
                LicenceState.Grace,
                details,
                $"Licensed to {details.LicensedTo}; it ended on {until}. Everything works for {left} more {days}: renew it.");
    }

    private static string Day(DateOnly day) => day.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);

    private static string StoredPath => Path.Combine(LocalStore.Folder("Licence"), "licence.sudexlicence");

    /// <summary>What the stored licence says now.</summary>
    public static LicenceStatus Current(DateOnly? today = null)
    {
        // The local date, not UTC, decides the day a licence ends.
        var when = today ?? DateOnly.FromDateTime(DateTime.Now);
        try
        {
            // The account's own notice is shown only when there is no licence file; a kept file
            // always speaks for itself.
            return File.Exists(StoredPath)
                ? Check(File.ReadAllText(StoredPath, Encoding.UTF8), PublicKey, when, ThisComputer.Id)
                : new(LicenceState.None, null, LicenceAccount.Load()?.Notice
                    ?? "Not signed in. Sign in to start a free trial or use your licence.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that is there but unreadable is reported as Invalid, not None, so the start
            // screen is not offered again.
            return new(LicenceState.Invalid, null, "The licence on this computer could not be read: " + ex.Message);
        }
    }

    /// <summary>Copies a licence file to be kept: only ever one that is valid or in its grace period.</summary>
    public static LicenceStatus Add(string path, DateOnly? today = null) =>
        Keep(File.ReadAllText(path, Encoding.UTF8), today);

    /// <summary>Keeps a licence's words: only ever one that is valid or in its grace period.</summary>
    public static LicenceStatus Keep(string text, DateOnly? today = null)
    {
        var status = Check(text, PublicKey, today ?? DateOnly.FromDateTime(DateTime.Now), ThisComputer.Id);
        // Only a licence that would work now replaces the kept one; a rejected file leaves the old
        // licence untouched.
        if (status.State is LicenceState.Valid or LicenceState.Grace)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoredPath)!);
            var staging = StoredPath + ".saving";

            // Encoding is pinned rather than left to the file: the same words must be
            // the same bytes everywhere.
            File.WriteAllText(staging, text, new UTF8Encoding(false));
            // Writing to a side file then moving it over means the kept licence is either the old
            // text or the new, never half of each.
            File.Move(staging, StoredPath, overwrite: true);
        }

        return status;
    }

    /// <summary>Takes the kept licence off this computer.</summary>
    public static void Remove()
    {
        // Nothing to clear is not an error.
        if (File.Exists(StoredPath))
        {
            File.Delete(StoredPath);
        }
    }

    /// <summary>Lets a test check licences against its own key.</summary>
    /// <remarks>Per async flow, so a test that switches it is not seen by another one.</remarks>
    internal static readonly AsyncLocal<string?> TestPublicKey = new();

    /// <summary>The words that open a trial from the ones that open a paid licence.</summary>
    private static string PlanWords(LicenceDetails details) =>
        details.Plan == "trial" ? "Free trial for" : "Licensed to";

    /// <summary>The file as it travels and as it is kept: the details' base64 bytes, plus their signature.</summary>
    private sealed record SignedFile(string Kind, string Payload, string Signature);
}
