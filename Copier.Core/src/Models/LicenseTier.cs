/*
 * Licence tiers; ILicenseGate reports which one is in force.
 */
namespace Copier.Core.Models;

public enum LicenseTier
{
    Free,
    Lifetime
}
