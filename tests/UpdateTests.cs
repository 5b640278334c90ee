using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// Against the stand-in release site that .ci/run starts, serving version 1.0.1.
public class UpdateTests
{
    [Fact]
    public void ManifestRulesRefuseInvalidReleases()
    {
        string sha = new string('a', 64), good = "{\"version\":\"2.1.0\",\"sha256\":\"" + sha + "\",\"bytes\":33554432}";
        Assert.Equal("2.1.0", UpdateClient.Parse(good).version);
        // Each bad manifest changes one field of the good one: a two-part version, zero bytes, one
        // byte over 33554432 (32 MiB), a 63-digit hash, or a hash with the non-hex digit g.
        foreach (string bad in new[] { good.Replace("2.1.0", "2.1"), good.Replace("33554432", "0"), good.Replace("33554432", "33554433"), good.Replace(sha, sha.Substring(1)), good.Replace(sha, "g" + sha.Substring(1)) })
            Assert.Throws<InvalidDataException>(() => UpdateClient.Parse(bad));
    }

    [Fact]
    public async Task DownloadKeepsTheServedInstaller()
    {
        UpdateClient.Release release = await UpdateClient.Latest();
        Assert.Equal("1.0.1", release.version);
        string installer = await UpdateClient.Download(release);
        Assert.Equal(release.bytes, new FileInfo(installer).Length);
        Directory.Delete(Path.GetDirectoryName(installer), true);
    }

    [Fact]
    public async Task DownloadRefusesAnInstallerThatDiffersAndLeavesNothing()
    {
        UpdateClient.Release release = await UpdateClient.Latest();
        // The folders are counted before and after, which shows that neither refused download
        // leaves the folder it made.
        int folders = Directory.GetDirectories(Path.GetTempPath(), "TunaViewerUpdate-*").Length;
        string sha = release.sha256;
        release.sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.Download(release));
        release.sha256 = sha;
        // The hash is put back first, so only the size differs in this attempt.
        release.bytes++;
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.Download(release));
        Assert.Equal(folders, Directory.GetDirectories(Path.GetTempPath(), "TunaViewerUpdate-*").Length);
    }
}
