namespace FabricMultiChat.Launcher;

/// <summary>Fetches the signed update manifest and downloads the release it names.</summary>
public sealed class UpdateClient : IDisposable
{
    /// <summary>The update channel; here the stand-in server from stubs/ on this machine.</summary>
    public const string ManifestUrl = "http://localhost:47321/launcher/update.json";
    readonly HttpClient http = new();

    public async Task<VerifiedUpdate> CheckAsync(CancellationToken token) =>
        UpdateTrust.Verify(await http.GetStringAsync(ManifestUrl, token), null);

    /// <summary>
    /// The file keeps its .exe name in dataRoot/updates, since UpdateHandoff starts it as the
    /// helper, and is verified as UpdateHandoff verifies it again.
    /// </summary>
    public async Task<string> DownloadAsync(VerifiedUpdate update, string dataRoot, IProgress<double>? progress, CancellationToken token)
    {
        var release = update.Release;
        using var downloads = new Downloads(Path.Combine(dataRoot, "updates"), http);
        return await downloads.GetAsync(new Transfer(release.Url, release.Sha256, "sha256", release.Size, "actualización"), progress, token);
    }

    public void Dispose() => http.Dispose();
}
