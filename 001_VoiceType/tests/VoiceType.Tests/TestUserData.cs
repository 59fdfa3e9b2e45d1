using System.Reflection;
using System.Runtime.CompilerServices;

namespace VoiceType.Tests;

/// <summary>
/// Under dotnet test the entry assembly is the test host, so AppPaths would put user data in the
/// real profile. Before any test runs, this names the test assembly as the entry assembly and
/// points AppPaths at a fresh "VoiceType-Tests-*" folder under TEMP, removed when the run ends.
/// </summary>
internal static class TestUserData
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "VoiceType-Tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Redirect()
    {
        Assembly.SetEntryAssembly(typeof(TestUserData).Assembly);
        AppContext.SetData("VoiceType.Tests.UserDataDirectory", Path.Combine(Root, "UserData"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        };
    }
}
