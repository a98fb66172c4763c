/*
 * Runs UpdateService against three stub server fixtures whose settings publish a feed one minor
 * version ahead, the current version, or two minor versions ahead flagged WrongHash. The tests
 * check the Available, UpToDate and Failed outcomes. They also check that a downloaded installer
 * hashes to the feed's SHA-256, and that a mismatched installer is refused with
 * InvalidDataException and left absent.
 */
using System.Security.Cryptography;
using Sordle.Tests.Support;
using Sordle.Updates;

namespace Sordle.Tests;

/// <summary>The update check and installer download against the update feed stand-in.</summary>
public sealed class UpdateServiceTests(
    UpdateServiceTests.NewerFeed newer, UpdateServiceTests.SameFeed same, UpdateServiceTests.WrongHashFeed wrongHash)
    : IClassFixture<UpdateServiceTests.NewerFeed>, IClassFixture<UpdateServiceTests.SameFeed>,
      IClassFixture<UpdateServiceTests.WrongHashFeed>
{
    /// <summary>The version the check compares with: that of the assembly UpdateService is compiled into.</summary>
    private static readonly Version Current = new UpdateService().CurrentVersion;

    /// <summary>The offered versions' build number: installers go to the shared temp folder under
    /// their version, so another test run on this machine must not download to the same file.</summary>
    private static readonly int Build = Environment.ProcessId;

    public sealed class NewerFeed : StubServerFixture
    {
        /// <summary>
        /// With Current at 1.4 and process id 5120, the feed offers 1.5.5120, newer whatever the
        /// build number.
        /// </summary>
        protected override string[] Settings => [$"--Updates:Version={Current.Major}.{Current.Minor + 1}.{Build}"];
    }

    public sealed class SameFeed : StubServerFixture
    {
        /// <summary>
        /// Offers the current version in the form Display writes, so the check finds nothing newer.
        /// </summary>
        protected override string[] Settings => [$"--Updates:Version={UpdateService.Display(Current)}"];
    }

    public sealed class WrongHashFeed : StubServerFixture
    {
        /// <summary>
        /// Minor plus two keeps this version, and so its installer file name, apart from
        /// NewerFeed's.
        /// </summary>
        protected override string[] Settings =>
            [$"--Updates:Version={Current.Major}.{Current.Minor + 2}.{Build}", "--Updates:WrongHash=true"];
    }

    /// <summary>
    /// Each service reads latest.json from its own fixture's base URL.
    /// </summary>
    private static UpdateService Service(StubServerFixture server) => new(server.BaseUrl + "/updates/latest.json");

    [Fact]
    public async Task NewerFeedIsAvailableAndItsInstallerIsKept()
    {
        var service = Service(newer);

        var result = await service.CheckAsync();

        Assert.Equal(UpdateCheckOutcome.Available, result.Outcome);
        Assert.Equal(new Version(Current.Major, Current.Minor + 1, Build), result.Update!.Version);
        // Available keeps the very instance the check returned.
        Assert.Same(result.Update, service.Available);

        // No progress reporter is passed; the finally block removes the installer from the shared
        // temp folder.
        var path = await service.DownloadAsync(result.Update, null, CancellationToken.None);
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            Assert.Equal(result.Update.Sha256, Convert.ToHexString(SHA256.HashData(bytes)), ignoreCase: true);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task SameVersionIsUpToDate()
    {
        var result = await Service(same).CheckAsync();

        Assert.Equal(UpdateCheckOutcome.UpToDate, result.Outcome);
        Assert.Null(result.Update);
    }

    [Fact]
    public async Task UnreadableFeedFails()
    {
        // A path the server does not serve makes the feed unreadable, so Failed comes with an
        // error and no update.
        var result = await new UpdateService(newer.BaseUrl + "/updates/missing.json").CheckAsync();

        Assert.Equal(UpdateCheckOutcome.Failed, result.Outcome);
        Assert.Null(result.Update);
        Assert.NotNull(result.Error);
    }

    [Fact]
    public async Task InstallerNotMatchingItsHashIsDeletedAndRefused()
    {
        var service = Service(wrongHash);
        var update = (await service.CheckAsync()).Update!;
        // The file name the test expects the download to have written to.
        var path = Path.Combine(Path.GetTempPath(), "Sordle-Setup-" + UpdateService.Display(update.Version) + ".exe");

        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(update, null, CancellationToken.None));
        // The refused installer must not be left on disk.
        Assert.False(File.Exists(path));
    }
}
