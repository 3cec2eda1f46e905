/*
 * Checks the per-app secret store on Linux: values persist to a JSON file under a temporary data
 * home, that file is readable and writable by its owner only, two app names keep separate files,
 * and a damaged file reads as empty and is replaced by the next write.
 */
using Xunit;
using Garvora.Core.Support;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Secrets;

namespace Garvora.Tests.Platform;

public sealed class LinuxSecretsTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("garvora-secrets-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    /// <summary>
    /// The environment lookup answers only XDG_DATA_HOME, with the test's temporary directory, so
    /// every store file lands under _home.
    /// </summary>
    private LinuxAppLayout Layout(string app) => LinuxAppPaths.For(app, n => n == "XDG_DATA_HOME" ? _home : null);

    [Fact]
    public void SecretSurvivesRestartInOwnerOnlyFileAndAppsStayApart()
    {
        // The with-copy keeps the paths built for "pos" but renames App, and the store file is
        // named after App, as the search for pos-bridge.json below shows.
        var (store, _) = LinuxSecrets.Open(Layout("pos") with { App = "pos-bridge" }, NullLog.Instance);
        store.Write("bridge-token", "s3cret");
        store.Write("other", "x");
        store.Delete("other");

        var (reopened, _) = LinuxSecrets.Open(Layout("pos") with { App = "pos-bridge" }, NullLog.Instance);
        Assert.Equal("s3cret", reopened.Read("bridge-token"));
        Assert.Null(reopened.Read("other"));

        var file = Directory.GetFiles(_home, "pos-bridge.json", SearchOption.AllDirectories).Single();
        // Owner read and write only, mode 0600.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));

        var (station, _) = LinuxSecrets.Open(Layout("pos") with { App = "pos-station" }, NullLog.Instance);
        Assert.Null(station.Read("bridge-token"));
    }

    [Fact]
    public void DamagedFileReadsAsEmptyAndIsReplacedOnWrite()
    {
        var (store, _) = LinuxSecrets.Open(Layout("pos"), NullLog.Instance);
        store.Write("a", "1");
        var file = Directory.GetFiles(_home, "pos.json", SearchOption.AllDirectories).Single();
        // Overwrites the file behind the open store with text that is not valid JSON.
        File.WriteAllText(file, "{not json");

        Assert.Null(store.Read("a"));
        store.Write("b", "2");
        Assert.Equal("2", store.Read("b"));
    }
}
