/*
 * Holds the fields that LicenseStore writes to license.dat; every field except Sig goes into the
 * canonical string whose HMAC is stored in Sig, so changing any of them makes Load reject the
 * record.
 */
using Copier.Core.Models;

namespace Copier.Core.Licensing;

public sealed class LicenseRecord
{
    public LicenseTier Tier { get; set; }
    public int MaxItems { get; set; } = 10;
    public long ActivatedAtMs { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Jti { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public int MaxDevices { get; set; } = LicenseStore.LifetimeMaxDevices;

    /// <summary>自校验签名，防手改数字。</summary>
    public string Sig { get; set; } = string.Empty;
}
