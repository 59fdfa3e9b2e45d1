using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace VoiceType.Services;

/// <summary>
/// Locations of a machine-wide installation and of the update service's protected folder. This
/// file is compiled into both the desktop program and the update service.
/// </summary>
internal static class MachineUpdateLocations
{
    internal static string ProgramDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VoiceType");
    internal static string CommonDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VoiceType");
    /// <summary>
    /// The protected folder: only SYSTEM and administrators may write below it.
    /// </summary>
    internal static string UpdateDirectory { get; } = Path.Combine(CommonDirectory, "MachineUpdate");
    internal static string StagingDirectory { get; } = Path.Combine(UpdateDirectory, "Staging");
    internal static string BackupDirectory { get; } = Path.Combine(UpdateDirectory, "Recovery");
    internal static string LockFile { get; } = Path.Combine(UpdateDirectory, "applications.lock");
    internal static string StatusFile { get; } = Path.Combine(UpdateDirectory, "status.json");
    internal static string ServiceExecutable { get; } = Path.Combine(ProgramDirectory, "VoiceTypeServices.exe");

    /// <summary>
    /// The installer creates the lock file through Configure, so its presence marks a machine-wide
    /// setup.
    /// </summary>
    internal static bool IsConfigured => File.Exists(LockFile);

    internal static bool IsMachineInstallation => IsConfigured && string.Equals(
        Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), ProgramDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws unless the path lies in the program or common directory and no existing part of it,
    /// from that root down, is a reparse point, so a SYSTEM writer never follows a planted link.
    /// </summary>
    internal static void RequireProtectedPath(string path)
    {
        string full = Path.GetFullPath(path);
        string root = new[] { ProgramDirectory, CommonDirectory }.FirstOrDefault(candidate =>
                full.Equals(candidate, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(candidate + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            ?? throw new UnauthorizedAccessException("The path is outside the protected VoiceType folders: " + full);
        for (string? current = full; current is not null && current.Length >= root.Length; current = Path.GetDirectoryName(current))
        {
            if (Path.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new UnauthorizedAccessException("The protected path contains a link: " + current);
            }
        }
    }

    /// <summary>
    /// Run by the elevated installer: creates the protected folders and the lock and status files.
    /// Inheritance from ProgramData is cut; SYSTEM and administrators get full control and users
    /// read access.
    /// </summary>
    internal static void Configure()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var (sid, rights) in new[]
                 {
                     (WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl),
                     (WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl),
                     (WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute)
                 })
        {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }
        RequireProtectedPath(UpdateDirectory);
        Directory.CreateDirectory(UpdateDirectory).SetAccessControl(security);
        Directory.CreateDirectory(StagingDirectory);
        Directory.CreateDirectory(BackupDirectory);
        if (!File.Exists(LockFile))
        {
            File.WriteAllBytes(LockFile, []);
        }
        // The client reads id, state and message before its first update, so the file starts
        // as an empty status rather than an empty file.
        if (!File.Exists(StatusFile))
        {
            File.WriteAllText(StatusFile, """{"id":"","state":"","message":""}""");
        }
    }
}
