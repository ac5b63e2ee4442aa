// A stand-in for the WinRT Windows.ApplicationModel.Package on Windows, used under Mono: the
// program always runs as an unpackaged process, which has no package identity.
namespace Windows.ApplicationModel;

public sealed class Package
{
    private Package(PackageId id) => Id = id;

    /// <summary>Throws, as it does on Windows in a process without package identity.</summary>
    public static Package Current => throw new InvalidOperationException("The process has no package identity.");

    public PackageId Id { get; }
}

public sealed class PackageId
{
    private PackageId(string familyName) => FamilyName = familyName;

    public string FamilyName { get; }
}
