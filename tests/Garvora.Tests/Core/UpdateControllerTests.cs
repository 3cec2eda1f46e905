/*
 * Tests UpdateController against a scripted IUpdateSource whose check and install return the set
 * values or fail with Fail. The stage moves from Idle to Available and then to Ready, Manual or
 * Error. Visibility depends on whether the caller reports the device free. An attempt note file in
 * the temp directory records an install, so the next start can compare versions. A matching target
 * ends Idle with the note removed, and starting on the old version gives Error.
 */
using Garvora.Core.Update;
using Xunit;

namespace Garvora.Tests.Core;

public sealed class UpdateControllerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garvora-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Offer, Fail and Result are read at each call, so tests change them between steps.
    /// </summary>
    private sealed class Source : IUpdateSource
    {
        public UpdateOffer? Offer;
        public Exception? Fail;
        public UpdateInstallResult Result = new(true);
        public bool Enabled => true;

        public Task<UpdateOffer?> CheckAsync(string currentVersion, CancellationToken ct)
            => Fail is null ? Task.FromResult(Offer) : Task.FromException<UpdateOffer?>(Fail);

        public Task<UpdateInstallResult> InstallAsync(UpdateOffer offer, IProgress<double>? progress, CancellationToken ct)
        {
            // Reports full progress before completing or failing.
            progress?.Report(1);
            return Fail is null ? Task.FromResult(Result) : Task.FromException<UpdateInstallResult>(Fail);
        }
    }

    /// <summary>
    /// Each call makes a new note object over the same file, as a restart would.
    /// </summary>
    private UpdateAttemptNote Note() => new(Path.Combine(_dir, "update-attempt.json"));

    [Fact]
    public async Task OfferIsShownOnlyWhenFreeInstallsOnlyWhenFreeAndRestartChecksTheVersion()
    {
        var source = new Source { Offer = new UpdateOffer("1.1.0", new Uri("http://127.0.0.1/p.tar.gz"), null, 10) };
        var updates = new UpdateController(source, "1.0.0", Note(), NullLog.Instance);

        // Not free: the stage is Available but stays hidden until Reconcile(true).
        await updates.CheckNowAsync(free: false);
        Assert.Equal(UpdateStage.Available, updates.State.Stage);
        Assert.Equal(UpdateRowStage.Available, updates.Row.Stage);
        Assert.False(updates.State.Visible);
        updates.Reconcile(true);
        Assert.True(updates.State.Visible);
        // Later hides the offer without dropping its stage.
        updates.Later();
        Assert.False(updates.State.Visible);

        // The delegate tells whether the device is free at install time. When it is false, the
        // stage stays Available.
        await updates.InstallAsync(() => false);
        Assert.Equal(UpdateStage.Available, updates.State.Stage);
        await updates.InstallAsync(() => true);
        Assert.Equal(UpdateStage.Ready, updates.State.Stage);
        Assert.True(updates.State.Visible);

        // Back on the new version the install took and the note is gone; back on the old one it did not.
        Assert.Equal(UpdateStage.Idle, new UpdateController(new Source(), "1.1.0", Note(), NullLog.Instance).State.Stage);
        Assert.Null(Note().Read());
        // A note for 1.0.0 to 1.1.0 read by a controller still on 1.0.0 means the install did not
        // take.
        Note().Write(new UpdateAttemptNote.Attempt("1.0.0", "1.1.0", DateTimeOffset.UtcNow));
        Assert.Equal(UpdateStage.Error, new UpdateController(new Source(), "1.0.0", Note(), NullLog.Instance).State.Stage);
    }

    [Fact]
    public async Task FailuresAndPackageInstallsEndInErrorOrManual()
    {
        var source = new Source { Fail = new HttpRequestException("down") };
        var updates = new UpdateController(source, "1.0.0", Note(), NullLog.Instance);
        // A failed check shows on Row as Failed, while State stays Idle.
        await updates.CheckNowAsync(true);
        Assert.Equal(UpdateRowStage.Failed, updates.Row.Stage);
        Assert.Equal(UpdateStage.Idle, updates.State.Stage);

        source.Fail = null;
        source.Offer = new UpdateOffer("1.1.0", new Uri("http://127.0.0.1/p"), null, null);
        // A result that is not a success but carries a command leads to the Manual stage, which
        // shows that command.
        source.Result = new UpdateInstallResult(false, "sudo apt-get install --only-upgrade garvora-pos");
        await updates.CheckNowAsync(true);
        await updates.InstallAsync(() => true);
        Assert.Equal(UpdateStage.Manual, updates.State.Stage);
        Assert.Equal(source.Result.Command, updates.State.Command);
        updates.Dismiss();
        Assert.False(updates.State.Visible);
        // The manual path leaves no attempt note.
        Assert.Null(Note().Read());

        source.Fail = new IOException("disk full");
        var failing = new UpdateController(source, "1.0.0", Note(), NullLog.Instance);
        // Fail is cleared for the check and set again for the install, so only the install fails.
        source.Fail = null;
        await failing.CheckNowAsync(true);
        source.Fail = new IOException("disk full");
        await failing.InstallAsync(() => true);
        Assert.Equal(UpdateStage.Error, failing.State.Stage);
        // A failed install leaves no attempt note.
        Assert.Null(Note().Read());
    }
}
