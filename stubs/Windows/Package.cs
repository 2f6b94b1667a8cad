// Stand-in for the Windows SDK type Windows.ApplicationModel.Package, for the Linux test build only
// (the Windows build uses the real one). As in an unpackaged process, Current throws.
namespace Windows.ApplicationModel;

public sealed class Package
{
    public static Package Current =>
        throw new InvalidOperationException("The process has no package identity.");
}
