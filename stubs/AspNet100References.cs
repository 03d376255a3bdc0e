// Stand-in for the package Basic.Reference.Assemblies.AspNet100, which no registry serves: it gives
// the ASP.NET Core 10 reference assemblies as MetadataReferences, read from the reference pack
// (Microsoft.AspNetCore.App.Ref) of the .NET SDK installed beside the running runtime.
using Microsoft.CodeAnalysis;

namespace Basic.Reference.Assemblies.AspNet100;

public static class References
{
    private static readonly Lazy<IReadOnlyList<PortableExecutableReference>> _all = new(Load);

    public static IEnumerable<PortableExecutableReference> All => _all.Value;

    private static IReadOnlyList<PortableExecutableReference> Load()
    {
        // The runtime lives in <dotnet>/shared/Microsoft.NETCore.App/<version>/, the packs in <dotnet>/packs/.
        var dotnetRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "..", "..", ".."));
        var packDirectory = Path.Combine(dotnetRoot, "packs", "Microsoft.AspNetCore.App.Ref");
        var referenceDirectory = Directory.Exists(packDirectory)
            ? Directory.GetDirectories(packDirectory, "10.*")
                .Select(version => Path.Combine(version, "ref", "net10.0"))
                .Where(Directory.Exists)
                .OrderBy(directory => Version.TryParse(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(directory))), out var version) ? version : new Version())
                .LastOrDefault()
            : null;
        if (referenceDirectory == null)
        {
            return [];
        }
        return Directory.GetFiles(referenceDirectory, "*.dll")
            .Select(path => MetadataReference.CreateFromFile(path))
            .ToList();
    }
}
