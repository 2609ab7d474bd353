/*
 * Checks that LicenseStore activates only codes it can verify. Empty, malformed and dev codes are
 * refused. An unsigned COPIER2 code is refused unless a seat claimer that verifies on the server
 * accepts it. A license file that fails its check loads as null, and CreateGate then falls back to
 * the Free tier. No failed activation leaves a license file on disk.
 */
using System.Text;
using Copier.Core.Licensing;
using Copier.Core.Models;

namespace Copier.Core.Tests;

public class LicenseTests
{
    /// <summary>A COPIER2-shaped code whose signature segment is not a signature.</summary>
    private static readonly string UnsignedCode = "COPIER2."
        + LicenseCrypto.ToBase64Url(Encoding.UTF8.GetBytes("{\"v\":2,\"tier\":\"lifetime\",\"maxItems\":500,\"jti\":\"j1\",\"uid\":\"u1\",\"iat\":1}"))
        + ".bm90LWEtc2lnbmF0dXJl";

    /// <summary>
    /// Reports ServerVerifiesCode as true, so the store hands it the unsigned code instead of
    /// refusing locally. It records every code it sees and always refuses with a seat-limit
    /// message.
    /// </summary>
    private sealed class DenyingClaimer : ILicenseSeatClaimer
    {
        public bool ServerVerifiesCode => true;
        public List<string> Codes { get; } = new();

        public string? Claim(string code, string deviceId, string deviceLabel)
        {
            Codes.Add(code);
            return "This Lifetime license is already active on 3 devices.";
        }
    }

    [Theory]
    [InlineData("", "Enter an activation code.")]
    [InlineData("hello", "Invalid activation code.")]
    [InlineData(LicenseStore.DevLifetimeCode, "Invalid activation code.")]
    [InlineData("COPIER2.!!.x", "Invalid activation code.")]
    public void ActivationRefusesEmptyUnknownAndDevCodes(string code, string expected)
    {
        using var dir = new TempDir();
        var store = new LicenseStore(dir.Path, null, new NoopLicenseSeatClaimer());
        // Every refusal returns no record, writes no file and leaves the gate on Free; the dev
        // lifetime code is treated like an unknown one.
        Assert.False(store.TryActivate(code, out var record, out var error));
        Assert.Null(record);
        Assert.Equal(expected, error);
        Assert.False(File.Exists(store.FilePath));
        Assert.Equal(LicenseTier.Free, store.CreateGate().Tier);
    }

    [Fact]
    public void AnUnverifiableCodeIsRefusedWithoutASeatServiceThatChecksIt()
    {
        using var dir = new TempDir();
        // With the no-op claimer the unsigned code is simply invalid. With no claimer at all the
        // store reports that the seat service is missing instead.
        Assert.False(new LicenseStore(dir.Path, null, new NoopLicenseSeatClaimer()).TryActivate(UnsignedCode, out _, out var error));
        Assert.Equal("Invalid activation code.", error);
        Assert.False(new LicenseStore(dir.Path).TryActivate(UnsignedCode, out _, out error));
        Assert.Equal("License seat service is not configured.", error);

        var claimer = new DenyingClaimer();
        var store = new LicenseStore(dir.Path, null, claimer);
        // The claimer's refusal text becomes the activation error unchanged, after exactly one
        // claim attempt.
        Assert.False(store.TryActivate(UnsignedCode, out _, out error));
        Assert.Equal("This Lifetime license is already active on 3 devices.", error);
        Assert.Equal(UnsignedCode, Assert.Single(claimer.Codes));
        Assert.False(File.Exists(store.FilePath));
    }

    [Fact]
    public void ATamperedLicenseFileLeavesTheFreeTier()
    {
        using var dir = new TempDir();
        var store = new LicenseStore(dir.Path);
        // A file claiming Lifetime with a forged sig loads as null, so the gate keeps
        // FreeMaxItems. Non-JSON content also loads as null rather than throwing.
        File.WriteAllText(store.FilePath, "{\"tier\":\"Lifetime\",\"maxItems\":1000,\"sig\":\"forged\"}");
        Assert.Null(store.Load());
        var gate = store.CreateGate();
        Assert.Equal((LicenseTier.Free, LicenseGate.FreeMaxItems), (gate.Tier, gate.MaxItems));
        File.WriteAllText(store.FilePath, "not json");
        Assert.Null(store.Load());
    }
}
