using System.Text.Json;
using VoiceType.Services;

namespace VoiceType.Tests;

public class MaintenanceSwitchTests
{
    [Fact]
    public void Storage_worker_refuses_arguments_that_are_no_worker_invocation()
    {
        string[] args = ["--local-storage-maintenance", "remove-bundled-cuda"];

        Assert.False(LocalStorageManagementService.IsWorkerInvocation(args));
        // Without the expected command these arguments are not a worker call. The worker then
        // exits with 2 and does nothing.
        Assert.Equal(2, LocalStorageManagementService.RunWorker(args));
    }

    [Fact]
    public void Storage_worker_refuses_a_result_path_that_leaves_temp_and_writes_nothing()
    {
        // Starts with the TEMP path as text but resolves to the user's profile, outside TEMP.
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Path.Combine keeps the ".." segments, so the text begins with the TEMP path until it is
        // resolved.
        string result = Path.Combine(Path.GetTempPath(), Path.GetRelativePath(Path.GetTempPath(), profile),
            "VoiceType-" + Guid.NewGuid().ToString("N") + ".result");
        string[] args = ["--local-storage-maintenance", LocalStorageManagementService.RemoveBundledCudaCommand, result];

        Assert.True(LocalStorageManagementService.IsWorkerInvocation(args));
        // Exit code 1 means the path was refused, and no result file may exist afterwards.
        Assert.Equal(1, LocalStorageManagementService.RunWorker(args));
        Assert.False(File.Exists(result));
    }

    [Fact]
    public async Task Installation_check_writes_its_report_with_the_failure()
    {
        string report = Path.Combine(TestUserData.Root, "report.json");
        // Only the report folder exists. The installation folder named next is never created.
        Directory.CreateDirectory(TestUserData.Root);
        string[] args = [InstallationHealthCheck.VerifySwitch, Path.Combine(TestUserData.Root, "no-installation"), report];

        Assert.True(InstallationHealthCheck.IsInvocation(args));
        Assert.Equal(1, await InstallationHealthCheck.RunAsync(args));
        var result = JsonSerializer.Deserialize<InstallationCheckResult>(File.ReadAllText(report))!;
        Assert.False(result.Success);
        Assert.Equal("Installation directory not found.", result.Message);
    }

    [Fact]
    public async Task Installation_check_exits_with_2_when_its_report_cannot_be_written()
    {
        // The "missing" folder is never created, so the report cannot be written. The exit code is
        // then 2 rather than the failure's 1.
        string[] args = [InstallationHealthCheck.VerifySwitch, TestUserData.Root, Path.Combine(TestUserData.Root, "missing", "report.json")];

        Assert.Equal(2, await InstallationHealthCheck.RunAsync(args));
    }
}
