/*
 * Holds only a note pointing to the NativeMethods source.
 */
namespace Copier.Interop;

public static class NativeMethodsPlaceholder
{
    public const string Notes =
        "See NativeMethods.cs.";
}
