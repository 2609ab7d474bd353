/*
 * Holds the current tier and item cap. Free is fixed at 10 items, while Lifetime uses a supplied
 * or stored maximum that defaults to 1000 and is passed through
 * LicenseStore.ClampLifetimeMaxItems.
 */
using Copier.Core.Models;

namespace Copier.Core.Licensing;

public sealed class LicenseGate : ILicenseGate
{
    public const int FreeMaxItems = 10; // Free = 10 items (permanent)

    /// <summary>Product max when partner omits or sends invalid maxItems (1000).</summary>
    public const int LifetimeDefaultMaxItems = 1000;

    public LicenseGate(LicenseTier tier = LicenseTier.Free, int? lifetimeMax = null)
    {
        Tier = tier;
        // Every non-Free tier gets the clamped lifetime maximum.
        MaxItems = tier == LicenseTier.Free
            ? FreeMaxItems
            : LicenseStore.ClampLifetimeMaxItems(lifetimeMax ?? LifetimeDefaultMaxItems);
    }

    public LicenseTier Tier { get; private set; }
    public int MaxItems { get; private set; }

    public void ApplyLifetime(int? lifetimeMax = null)
    {
        Tier = LicenseTier.Lifetime;
        MaxItems = LicenseStore.ClampLifetimeMaxItems(lifetimeMax ?? LifetimeDefaultMaxItems);
    }

    public void ApplyRecord(LicenseRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Records that are not Lifetime are ignored, so this method never downgrades a gate that
        // is already Lifetime.
        if (record.Tier != LicenseTier.Lifetime)
            return;
        Tier = LicenseTier.Lifetime;
        // A stored MaxItems of zero or less falls back to the 1000 default before clamping.
        MaxItems = LicenseStore.ClampLifetimeMaxItems(record.MaxItems > 0 ? record.MaxItems : LifetimeDefaultMaxItems);
    }
}
