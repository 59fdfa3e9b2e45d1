/*
 * Chooses the folder that supplies the CUDA runtime DLLs. It looks at installed toolkits, found
 * through CUDA_PATH variables, the default Program Files folder and the registry, and at copies
 * shipped under the application directory. A location becomes a candidate only if every file in
 * RequiredFileNames exists there. Each file's version resource is read, so toolkits without
 * version.json can still be compared. The private Select prefers the newest installed toolkit with
 * major 13, or with an unknown version, when no bundled copy exists or the installed one is at
 * least as new. Otherwise it uses the bundled copy. It always reports the bundled and newest
 * detected toolkit versions.
 */
using System.Text.Json;

namespace VoiceType.Services;

/// <summary>
/// Selects the CUDA runtime source.  A compatible installed Toolkit that is at least as new
/// as the app-bundled CUDA is preferred; otherwise the app-bundled CUDA is used.
/// </summary>
public static class CudaRuntimeSelector
{
    /// <summary>
    /// Selection skips installed toolkits whose known major differs. Select still accepts toolkits
    /// with an unreadable version, but HasInstalledToolkitAtLeast does not.
    /// </summary>
    public const int SupportedCudaMajorVersion = 13;

    /// <summary>
    /// ComponentVersions arrays are built in this order, so IsAtLeastAsNew and
    /// HasCurrentBundledRuntime compare versions by position.
    /// </summary>
    public static readonly string[] RequiredFileNames = DataPackagePaths.CudaRuntimeNames;

    public static CudaRuntimeSelection Select(string applicationDirectory)
    {
        var bundledRuntimeDirectory = Path.Combine(applicationDirectory, "runtimes", "cuda");
        return Select(applicationDirectory, bundledRuntimeDirectory, EnumerateInstalledToolkitRoots());
    }

    public static CudaRuntimeSelection Select(string applicationDirectory,
        string bundledRuntimeDirectory)
        => Select(applicationDirectory, bundledRuntimeDirectory,
            EnumerateInstalledToolkitRoots());

    public static CudaRuntimeSelection Select(string applicationDirectory,
        IEnumerable<string> installedToolkitRoots)
        => Select(applicationDirectory,
            Path.Combine(applicationDirectory, "runtimes", "cuda"),
            installedToolkitRoots);

    internal static bool HasInstalledToolkitAtLeast(string applicationDirectory,
        Version requiredToolkitVersion)
        => HasInstalledToolkitAtLeast(applicationDirectory, requiredToolkitVersion,
            EnumerateInstalledToolkitRoots());

    /// <summary>
    /// A candidate counts only if it lies outside the app folder and its toolkit version is known
    /// with major 13. For example, installed 13.1 meets a required 13.0.1, but 12.9 never does.
    /// </summary>
    internal static bool HasInstalledToolkitAtLeast(string applicationDirectory,
        Version requiredToolkitVersion,
        IEnumerable<string> installedToolkitRoots)
        => installedToolkitRoots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(CreateInstalledCandidate)
            .Where(candidate => candidate is not null)
            .Cast<CudaCandidate>()
            .Any(candidate => !IsInsideApplicationDirectory(
                    candidate.RuntimeDirectory, applicationDirectory) &&
                candidate.ToolkitVersion is { Major: SupportedCudaMajorVersion } version &&
                AtLeast(version, requiredToolkitVersion));

    internal static bool HasCurrentBundledRuntime(
        string directory,
        IReadOnlyList<Version> minimumVersions)
    {
        // The toolkit version is irrelevant here, so null is passed. The count check matters
        // because Zip stops at the shorter list and would silently skip extra minimums.
        var candidate = CreateCandidate(directory, null);
        return candidate is not null &&
               candidate.ComponentVersions.Length == minimumVersions.Count &&
               candidate.ComponentVersions
                   .Zip(minimumVersions)
                   .All(versions => AtLeast(versions.First, versions.Second));
    }

    private static bool AtLeast(Version installed, Version minimum)
        => (installed.Major, installed.Minor, Math.Max(0, installed.Build),
                Math.Max(0, installed.Revision))
            .CompareTo((minimum.Major, minimum.Minor, Math.Max(0, minimum.Build),
                Math.Max(0, minimum.Revision))) >= 0;

    private static CudaRuntimeSelection Select(string applicationDirectory,
        string bundledRuntimeDirectory,
        IEnumerable<string> installedToolkitRoots)
    {
        // This manifest version is attached to whichever bundled folder is found. It is null if
        // the manifest is missing or malformed.
        var bundledVersion = ReadBundledToolkitVersion(applicationDirectory);
        // The first folder holding all required files wins. Distinct drops the repeat when
        // bundledRuntimeDirectory is already the default runtimes\cuda path.
        var bundled = new[]
            {
                bundledRuntimeDirectory,
                Path.Combine(applicationDirectory, "runtimes", "cuda"),
                Path.Combine(applicationDirectory, "Cuda")
            }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(directory => CreateCandidate(directory, bundledVersion))
            .FirstOrDefault(candidate => candidate is not null);

        // Excluding folders inside the app directory stops a CUDA_PATH that points at the bundled
        // copies from being treated as an installed toolkit.
        var installed = installedToolkitRoots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(CreateInstalledCandidate)
            .Where(candidate => candidate is not null)
            .Cast<CudaCandidate>()
            .Where(candidate => !IsInsideApplicationDirectory(
                candidate.RuntimeDirectory, applicationDirectory))
            .ToArray();

        // This pick ignores the major version and only feeds the reported detected version.
        // Unversioned candidates sort as 0.0, below any versioned one, and ties go to the newest
        // component file.
        var bestInstalled = installed
            .OrderByDescending(candidate => candidate.ToolkitVersion ?? new Version(0, 0))
            .ThenByDescending(candidate => candidate.ComponentVersions.Max())
            .FirstOrDefault();
        // Uses the same ordering, limited to major 13 or an unknown toolkit version.
        var bestCompatible = installed
            .Where(candidate => candidate.ToolkitVersion is
                null or { Major: SupportedCudaMajorVersion })
            .OrderByDescending(candidate => candidate.ToolkitVersion ?? new Version(0, 0))
            .ThenByDescending(candidate => candidate.ComponentVersions.Max())
            .FirstOrDefault();

        if (bundled is null && bestCompatible is not null)
            return ToSelection(bestCompatible, CudaRuntimeSource.InstalledToolkit, null,
                bestInstalled?.ToolkitVersion);

        // For example, with bundled 13.0 and installed 13.1, the installed toolkit wins. With
        // installed 12.8 only, bestCompatible is null, the bundled copy is used, and 12.8 is still
        // reported as detected.
        if (bundled is not null && bestCompatible is not null && IsAtLeastAsNew(bestCompatible, bundled))
            return ToSelection(bestCompatible, CudaRuntimeSource.InstalledToolkit, bundled.ToolkitVersion, bestInstalled?.ToolkitVersion);

        if (bundled is not null)
            return ToSelection(bundled, CudaRuntimeSource.Bundled, bundled.ToolkitVersion, bestInstalled?.ToolkitVersion);

        // When nothing is usable, the default bundled path is returned with a null runtime version
        // and Unavailable.
        return new CudaRuntimeSelection(
            Path.Combine(applicationDirectory, "runtimes", "cuda"),
            null, CudaRuntimeSource.Unavailable, bundledVersion,
            bestInstalled?.ToolkitVersion);
    }

    private static CudaRuntimeSelection ToSelection(
        CudaCandidate candidate,
        CudaRuntimeSource source,
        Version? bundledToolkitVersion,
        Version? detectedInstalledToolkitVersion)
        => new(candidate.RuntimeDirectory, candidate.ToolkitVersion, source,
            bundledToolkitVersion, detectedInstalledToolkitVersion);

    private static bool IsAtLeastAsNew(CudaCandidate installed, CudaCandidate bundled)
    {
        // When either toolkit version is unknown, the comparison falls back to the file versions.
        // Both arrays come from CreateCandidate over RequiredFileNames, so their lengths match.
        if (installed.ToolkitVersion is not null && bundled.ToolkitVersion is not null)
            return AtLeast(installed.ToolkitVersion, bundled.ToolkitVersion);

        // A raw CUDA_PATH may lack version.json. Require every CUDA component to be no older.
        for (var i = 0; i < RequiredFileNames.Length; i++)
        {
            var installedVersion = installed.ComponentVersions[i];
            var bundledVersion = bundled.ComponentVersions[i];
            // A single older file rejects the installed toolkit, for example 13.0.48 against a
            // bundled 13.0.88.
            if (!AtLeast(installedVersion, bundledVersion)) return false;
        }
        return true;
    }

    private static bool IsInsideApplicationDirectory(string candidateDirectory, string applicationDirectory)
    {
        try
        {
            // Trimming trailing separators makes "C:\App\" equal "C:\App". Appending a separator
            // before StartsWith keeps "C:\AppData" from matching "C:\App".
            var candidate = Path.GetFullPath(candidateDirectory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var app = Path.GetFullPath(applicationDirectory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return candidate.Equals(app, StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith(
                    app + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that cannot be resolved is treated as inside the app folder, which removes it
            // from the installed candidates.
            return true;
        }
    }

    private static CudaCandidate? CreateInstalledCandidate(string toolkitRoot)
    {
        try
        {
            var root = Path.GetFullPath(toolkitRoot.Trim());
            // The toolkit version is read once from the root and shared by whichever subfolder
            // below qualifies.
            var toolkitVersion = ReadInstalledToolkitVersion(root);
            string[] directories =
            [
                Path.Combine(root, "bin", "x64"),
                Path.Combine(root, "bin"),
                root
            ];

            // Folders are probed in the listed order, and the first one containing all required
            // files is used.
            foreach (var directory in directories)
            {
                var candidate = CreateCandidate(directory, toolkitVersion);
                if (candidate is not null) return candidate;
            }
        }
        catch
        {
            // Ignore malformed environment paths.
        }
        return null;
    }

    private static CudaCandidate? CreateCandidate(string runtimeDirectory, Version? toolkitVersion)
    {
        // If any required file is missing, the whole directory is rejected.
        if (!Directory.Exists(runtimeDirectory) ||
            RequiredFileNames.Any(fileName =>
                !File.Exists(Path.Combine(runtimeDirectory, fileName))))
        {
            return null;
        }

        var versions = RequiredFileNames
            .Select(fileName => ReadFileVersion(
                Path.Combine(runtimeDirectory, fileName)))
            .ToArray();

        return new CudaCandidate(runtimeDirectory, toolkitVersion, versions);
    }

    private static Version? ReadBundledToolkitVersion(string applicationDirectory)
    {
        var manifestPath = Path.Combine(applicationDirectory, "Data", "Components",
            "component-manifest.json");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            // The manifest must hold a string at cuda.toolkit. Any missing property or parse error
            // falls through to null.
            return ParseVersion(document.RootElement
                .GetProperty("cuda")
                .GetProperty("toolkit")
                .GetString());
        }
        catch
        {
            return null;
        }
    }

    private static Version? ReadInstalledToolkitVersion(string toolkitRoot)
    {
        var versionJson = Path.Combine(toolkitRoot, "version.json");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(versionJson));
            var version = ParseVersion(document.RootElement
                .GetProperty("cuda")
                .GetProperty("version")
                .GetString());
            if (version is not null) return version;
        }
        catch
        {
            // Fall back to the version in the directory name.
        }
        // This reads the folder name, so "v13.0" yields 13.0 through the regex.
        return ParseVersion(Path.GetFileName(toolkitRoot));
    }

    private static Version ReadFileVersion(string filePath)
    {
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
            // A missing or unparsable file version becomes 0.0, so that file loses any comparison
            // against a real version.
            return ParseVersion(info.FileVersion) ?? new Version(0, 0);
        }
        catch
        {
            return new Version(0, 0);
        }
    }

    private static Version? ParseVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Commas become dots, so "13,0,88,0" parses as 13.0.88.0. The leftmost run of up to four
        // numeric parts is taken, and any text around it is ignored.
        var match = System.Text.RegularExpressions.Regex.Match(
            value.Replace(',', '.'),
            @"\d+(?:\.\d+){0,3}",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success) return null;
        // Version.TryParse rejects a lone number, so "13" becomes "13.0".
        var candidate = match.Value.Contains('.') ? match.Value : match.Value + ".0";
        return Version.TryParse(candidate, out var version) ? version : null;
    }

    private static IEnumerable<string> EnumerateInstalledToolkitRoots()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The name is matched by prefix, so versioned variables such as CUDA_PATH_V13_0 are
        // collected too. The HashSet drops case-insensitive duplicates across all three sources.
        foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
        {
            if (variable.Key is not string name ||
                !name.StartsWith("CUDA_PATH", StringComparison.OrdinalIgnoreCase)) continue;
            if (variable.Value is string value && !string.IsNullOrWhiteSpace(value))
                roots.Add(value);
        }

        var defaultParent = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles),
            "NVIDIA GPU Computing Toolkit", "CUDA");
        try
        {
            // Each "v*" subfolder of the default install location is added as a possible toolkit
            // root.
            if (Directory.Exists(defaultParent))
                foreach (var directory in Directory.EnumerateDirectories(defaultParent, "v*"))
                    roots.Add(directory);
        }
        catch
        {
            // Ignore access errors.
        }

        // Both the 64-bit and 32-bit registry views are searched, and each subkey's InstallDir
        // adds a root.
        foreach (var view in new[]
                 {
                     Microsoft.Win32.RegistryView.Registry64,
                     Microsoft.Win32.RegistryView.Registry32
                 })
        {
            try
            {
                using var local = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, view);
                using var key = local.OpenSubKey(
                    @"SOFTWARE\NVIDIA Corporation\GPU Computing Toolkit\CUDA");
                // A view without the CUDA key is skipped without affecting the other view.
                if (key is null) continue;
                foreach (var name in key.GetSubKeyNames())
                {
                    using var item = key.OpenSubKey(name);
                    if (item?.GetValue("InstallDir") is string installDir &&
                        !string.IsNullOrWhiteSpace(installDir))
                        roots.Add(installDir);
                }
            }
            catch
            {
                // The registry value is helpful but not required.
            }
        }
        return roots;
    }

    /// <summary>
    /// ComponentVersions holds one version per RequiredFileNames entry, with 0.0 wherever a file's
    /// version could not be read.
    /// </summary>
    private sealed record CudaCandidate(
        string RuntimeDirectory,
        Version? ToolkitVersion,
        Version[] ComponentVersions);
}
