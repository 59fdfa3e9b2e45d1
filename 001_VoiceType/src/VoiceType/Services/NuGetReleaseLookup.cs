/*
 * Finds the newest stable release of a NuGet package through the public nuget.org v3 endpoints.
 * The flat-container index supplies the version list. Versions with a '-' suffix, or that
 * System.Version cannot parse, are dropped, and the rest are tried from highest to lowest. A
 * candidate is returned only if its registration leaf reports listed as true and its catalog
 * entry, fetched from an https api.nuget.org address, has no non-null deprecation; null means none
 * qualified. Every request goes through the local download helper with the caller's HttpClient and
 * cancellation token.
 */
using System.IO.Compression;
using System.Text.Json;

namespace VoiceType.Services;

/// <summary>Walks stable versions newest first; skips unlisted or deprecated catalog leaves.</summary>
internal static class NuGetReleaseLookup
{
    internal static async Task<string?> GetLatestStableAsync(HttpClient client,string packageId,CancellationToken cancellationToken)
    {
        // The flat-container and registration URLs are addressed by lowercase id, so
        // "Newtonsoft.Json" becomes "newtonsoft.json".
        packageId=packageId.ToLowerInvariant();
        using var index=await DownloadJsonAsync("https://api.nuget.org/v3-flatcontainer/"+packageId+"/index.json");
        // Ordering uses Version.Parse rather than string order, so "10.0.0" sorts above "9.0.0".
        var versions=index.RootElement.GetProperty("versions").EnumerateArray().Select(value=>value.GetString())
            .Where(value=>value is not null&&!value.Contains('-')&&Version.TryParse(value,out _)).OrderByDescending(Version.Parse);
        foreach(var version in versions){
            using var registration=await DownloadJsonAsync($"https://api.nuget.org/v3/registration5-gz-semver2/{packageId}/{version}.json");
            // A registration without a listed property is treated as unlisted and skipped.
            if(!registration.RootElement.TryGetProperty("listed",out var listed)||listed.ValueKind!=JsonValueKind.True)continue;
            var catalog=registration.RootElement.GetProperty("catalogEntry").GetString();
            if(!Uri.TryCreate(catalog,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.Host!="api.nuget.org")
                throw new InvalidDataException("Unexpected NuGet catalog address.");
            using var leaf=await DownloadJsonAsync(uri.AbsoluteUri);
            if(leaf.RootElement.TryGetProperty("deprecation",out var deprecated)&&deprecated.ValueKind!=JsonValueKind.Null)continue;
            return version;
        }
        return null;

        async Task<JsonDocument> DownloadJsonAsync(string address){
            using var response=await client.GetAsync(address,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
            response.EnsureSuccessStatusCode();
            await using var stream=await response.Content.ReadAsStreamAsync(cancellationToken);
            // Bodies are decompressed here only when the response declares gzip content encoding;
            // otherwise the raw stream is parsed.
            if(response.Content.Headers.ContentEncoding.Contains("gzip",StringComparer.OrdinalIgnoreCase)){
                // leaveOpen is true because the outer using already disposes the response stream.
                await using var gzip=new GZipStream(stream,CompressionMode.Decompress,true);
                return await JsonDocument.ParseAsync(gzip,cancellationToken:cancellationToken);
            }
            return await JsonDocument.ParseAsync(stream,cancellationToken:cancellationToken);
        }
    }
}
