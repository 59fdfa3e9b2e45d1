/*
 * Builds the version text once: Major.Minor.Build, Major.Minor when Build is unset (negative), or
 * a fixed placeholder when the assembly has no version.
 */
using System.Reflection;

namespace VoiceType.Services;

public static class AppVersion
{
    public static string Current { get; } = ResolveCurrent();

    private static string ResolveCurrent()
    {
        Version? version = typeof(AppVersion).Assembly.GetName().Version;
        if (version is null)
        {
            return "неизвестно";
        }

        return version.Build < 0
            ? $"{version.Major}.{version.Minor}"
            : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}
