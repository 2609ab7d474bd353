namespace Copier.Core.Licensing;

/// <summary>Claims a lifetime seat for this device before a code is accepted.</summary>
public interface ILicenseSeatClaimer
{
    /// <summary>True when the service checks the code itself, so a code it accepts needs no local signature.</summary>
    bool ServerVerifiesCode { get; }

    /// <summary>Returns null when the seat is granted, otherwise the message to show.</summary>
    string? Claim(string code, string deviceId, string deviceLabel);
}
