using Copier.Core.Models;

namespace Copier.Core.Licensing;

/// <summary>The tier in force and the history cap it allows.</summary>
public interface ILicenseGate
{
    LicenseTier Tier { get; }
    int MaxItems { get; }
}
