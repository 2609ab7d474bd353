/*
 * A claimer that returns success (null) for every call without any network access and reports that
 * it does not verify codes.
 */
namespace Copier.Core.Licensing;

/// <summary>Seat claimer that never contacts a server and always succeeds.</summary>
public sealed class NoopLicenseSeatClaimer : ILicenseSeatClaimer
{
    public bool ServerVerifiesCode => false;

    public string? Claim(string code, string deviceId, string deviceLabel) => null;
}
