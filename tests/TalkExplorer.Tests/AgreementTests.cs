/*
 * Checks Agreement's derived due-date members: DueDateTime parses DueDate into a value of UTC kind
 * and is null when DueDate is unset, and IsOverdue holds only for a pending item whose due time
 * has passed.
 */
using TalkExplorer.Models;
using Xunit;

namespace TalkExplorer.Tests;

public class AgreementTests
{
    [Fact]
    public void DueDateTimeIsUtc()
    {
        var due = new Agreement { DueDate = "2026-03-01T10:00:00.000Z" }.DueDateTime;

        Assert.Equal(DateTimeKind.Utc, due!.Value.Kind);
        Assert.Equal(new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc), due.Value);
        Assert.Null(new Agreement { DueDate = null }.DueDateTime);
    }

    [Fact]
    public void OnlyPendingPastDueIsOverdue()
    {
        // The "O" format of a UTC time ends in Z, so one hour ago parses back as a past UTC
        // instant.
        var past = DateTime.UtcNow.AddHours(-1).ToString("O");
        Assert.True(new Agreement { Status = AgreementStatus.Pending, DueDate = past }.IsOverdue);
        Assert.False(new Agreement { Status = AgreementStatus.Done, DueDate = past }.IsOverdue);
        Assert.False(new Agreement { Status = AgreementStatus.Pending, DueDate = DateTime.UtcNow.AddHours(1).ToString("O") }.IsOverdue);
    }
}
