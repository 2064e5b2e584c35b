/*
 * Tests the update path: the signed manifest on the local server yields release 0.2.46 and its
 * download, UpdateTrust.Verify refuses a changed payload, a foreign signature, another schema and
 * non-JSON, and UpdateHandoff.ReplaceAsync swaps the launcher while keeping a backup, but only
 * while the target still has the expected hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using FabricMultiChat.Launcher;

namespace FabricMultiChatLauncher.Tests;

[Collection("server")]
public sealed class UpdateTests
{
    [Fact]
    public async Task CheckFindsTheSignedReleaseAndDownloadsIt()
    {
        using var client = new UpdateClient();
        var update = await client.CheckAsync(default);
        Assert.Equal("0.2.46", update.Release.Version);
        Assert.True(update.IsNewerThan("0.2.45"));
        Assert.False(update.IsNewerThan("0.2.46"));
        Assert.NotEmpty(update.Release.Notes);

        var root = StandInServer.NewStorage().Root;
        var file = await client.DownloadAsync(update, root, null, default);
        Assert.Equal(Path.Combine(root, "updates", "CalvitroLauncher-0.2.46.exe"), file);
        // The downloaded file is checked against the release's hash and size through the same
        // validation the download cache uses.
        Assert.True(await Downloads.ValidAsync(file, new Transfer(update.Release.Url, update.Release.Sha256, "sha256", update.Release.Size, "actualización"), default));
    }

    [Fact]
    public async Task ChangedOrForeignManifestsAreRefused()
    {
        using var http = new HttpClient();
        var manifest = JsonNode.Parse(await http.GetStringAsync(UpdateClient.ManifestUrl))!.AsObject();
        var payload = manifest["payload"]!.GetValue<string>();

        // Editing the version inside the payload breaks the signature, so Verify throws
        // CryptographicException.
        manifest["payload"] = payload.Replace("0.2.46", "0.2.99");
        Assert.Throws<CryptographicException>(() => UpdateTrust.Verify(manifest.ToJsonString(), null));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        manifest["payload"] = payload;
        // A valid P-256 signature from another key is refused when no key is passed, but accepted
        // once that key's SubjectPublicKeyInfo is given.
        manifest["signature"] = Convert.ToBase64String(other.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));
        Assert.Throws<CryptographicException>(() => UpdateTrust.Verify(manifest.ToJsonString(), null));
        Assert.Equal("0.2.46", UpdateTrust.Verify(manifest.ToJsonString(), Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())).Release.Version);

        // A schema of 2 is refused even with an accepted signature, so the schema field is checked
        // apart from the signed payload.
        manifest["schema"] = 2;
        Assert.Throws<CryptographicException>(() => UpdateTrust.Verify(manifest.ToJsonString(), Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));
        Assert.Throws<CryptographicException>(() => UpdateTrust.Verify("not json", null));
    }

    [Fact]
    public async Task ReplaceKeepsTheOldLauncherAndRefusesAChangedTarget()
    {
        var root = StandInServer.NewStorage().Root;
        var target = Path.Combine(root, "CalvitroLauncher.exe");
        var source = Path.Combine(root, "updates", "CalvitroLauncher-0.2.46.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.WriteAllText(target, "0.2.45");
        File.WriteAllText(source, "0.2.46");
        // ReplaceAsync takes both expected hashes and returns the backup path, named after the
        // target with a .previous- suffix.
        var backup = await UpdateHandoff.ReplaceAsync(source, target, AtomicFile.Sha256(target), AtomicFile.Sha256(source), default);
        Assert.Equal("0.2.46", File.ReadAllText(target));
        Assert.StartsWith(target + ".previous-", backup);
        Assert.Equal("0.2.45", File.ReadAllText(backup));

        var expected = AtomicFile.Sha256(target);
        // Once the target changes, its hash no longer matches the expected one: ReplaceAsync
        // throws IOException and leaves the changed file as it is.
        File.WriteAllText(target, "changed");
        await Assert.ThrowsAsync<IOException>(() => UpdateHandoff.ReplaceAsync(source, target, expected, AtomicFile.Sha256(source), default));
        Assert.Equal("changed", File.ReadAllText(target));
    }
}
