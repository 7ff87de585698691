/*
 * Tests UpdateManifestClient.CheckForUpdateAsync against an UpdateHostStub that serves a manifest
 * file written to a temporary folder. The manifest's version is compared with a running version of
 * 2.9.1.
 */
using TalneRo.Core.Updates;
using TalneRo.Stubs;

namespace TalneRo.Tests.Core;

public sealed class UpdateManifestClientTests
{
    [Theory]
    [InlineData("""{"version":"2.10.0","installerUrl":"https://host/TalneRo-2.10.0.exe"}""", true, true)]
    [InlineData("""{"version":"2.9.1","installerUrl":"https://host/TalneRo-2.9.1.exe"}""", true, false)]
    [InlineData("""{"version":"deux","installerUrl":"https://host/x.exe"}""", false, false)]
    [InlineData("<html>", false, false)]
    public async Task The_manifest_version_is_compared_with_the_running_one(string manifest, bool succeeded, bool updateAvailable)
    {
        // Each run gets its own temporary folder for the manifest file.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "latest.json");
        await File.WriteAllTextAsync(path, manifest);
        await using var host = new UpdateHostStub(path);
        await host.StartAsync();

        var result = await new UpdateManifestClient().CheckForUpdateAsync(host.ManifestUrl, "2.9.1");

        Assert.Equal(succeeded, result.Succeeded);
        Assert.Equal(updateAvailable, result.UpdateAvailable);
        Assert.Equal(succeeded, result.ErrorMessage is null);
    }
}
