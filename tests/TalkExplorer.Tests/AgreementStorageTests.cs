/*
 * Exercises AgreementStorage.Shared, which keeps one JSON file per user in the app folder and
 * swaps its in-memory list when SetCurrentUser changes the user. Guid-suffixed user ids keep each
 * test's files apart from any others in the same folder. Each test ends with ClearCurrentUser, so
 * the shared instance is left without a user.
 */
using TalkExplorer.Models;
using TalkExplorer.Services;
using Xunit;

namespace TalkExplorer.Tests;

public class AgreementStorageTests
{
    /// <summary>
    /// The due date, when given, is written to millisecond precision with a literal Z appended.
    /// Callers must therefore pass a UTC time, or the stored instant is shifted.
    /// </summary>
    private static Agreement Pending(string id, DateTime? due) => new()
    {
        Id = id,
        Content = "Надіслати звіт",
        Status = AgreementStatus.Pending,
        DueDate = due?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        CreatedDate = DateTime.UtcNow,
    };

    [Fact]
    public void EachUserHasOwnFileAndSavedListReloads()
    {
        var storage = AgreementStorage.Shared;
        var alice = "alice_" + Guid.NewGuid().ToString("N");
        var bob = "bob_" + Guid.NewGuid().ToString("N");

        storage.SetCurrentUser(alice);
        storage.AddOrUpdate(Pending("a1", null));
        storage.AddOrUpdate(Pending("a2", null));
        Assert.True(File.Exists(Path.Combine(TestEnvironment.AppFolder, $"agreements_{alice}.json")));

        storage.SetCurrentUser(bob);
        Assert.Empty(storage.Agreements);
        storage.AddOrUpdate(Pending("b1", null));

        storage.SetCurrentUser(alice);
        // Switching back reloads alice's saved list without bob's b1, with the later-added a2
        // ahead of a1.
        Assert.Equal(new[] { "a2", "a1" }, storage.Agreements.Select(a => a.Id));
        storage.ClearCurrentUser();
    }

    [Fact]
    public void PendingItemPastDueCountsAsMissed()
    {
        var storage = AgreementStorage.Shared;
        storage.SetCurrentUser("counts_" + Guid.NewGuid().ToString("N"));
        storage.AddOrUpdate(Pending("late", DateTime.UtcNow.AddMinutes(-5)));
        storage.AddOrUpdate(Pending("later", DateTime.UtcNow.AddHours(2)));
        storage.AddOrUpdate(Pending("open", null));
        storage.AddOrUpdate(new Agreement { Id = "done", Status = AgreementStatus.Done });

        // Of the three pending items, only "late" (due 5 minutes ago) counts as missed. "later"
        // (due in 2 hours) and "open" (no due date) make PendingCount 2, so a missed item leaves
        // the pending count. FindById still shows its stored status as Pending.
        Assert.Equal(1, storage.MissedCount);
        Assert.Equal(2, storage.PendingCount);
        Assert.Equal(1, storage.DoneCount);
        Assert.Equal(AgreementStatus.Pending, storage.FindById("late")!.Status);
        storage.ClearCurrentUser();
    }
}
