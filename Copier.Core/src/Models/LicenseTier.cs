namespace Copier.Core.Models;

public enum LicenseTier
{
    Free,
    Lifetime,

    /// <summary>The App's name for the same lifetime tier.</summary>
    LifetimeVip = Lifetime
}
