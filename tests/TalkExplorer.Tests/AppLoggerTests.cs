/*
 * AppLogger.Shared sorts each logged line into a category from its text, and FullText(category)
 * returns only the lines of that category.
 */
using TalkExplorer.Services;
using Xunit;

namespace TalkExplorer.Tests;

public class AppLoggerTests
{
    [Fact]
    public void FullTextFiltersByCategory()
    {
        var logger = AppLogger.Shared;
        logger.Clear();
        // The bracketed prefix or leading emoji of each message places it in Auth, Update,
        // Screenshot or Other. All holds all four lines joined by Environment.NewLine, and after
        // Clear it is an empty string.
        logger.Log("[Auth] STATUS: 200");
        logger.Log("🔄 AutoUpdate: checking for updates...");
        logger.Log("📸 Uploaded shot.png");
        logger.Log("🔌 WebSocket connected");

        Assert.EndsWith("[Auth] STATUS: 200", logger.FullText(LogCategory.Auth));
        Assert.EndsWith("🔄 AutoUpdate: checking for updates...", logger.FullText(LogCategory.Update));
        Assert.EndsWith("📸 Uploaded shot.png", logger.FullText(LogCategory.Screenshot));
        Assert.EndsWith("🔌 WebSocket connected", logger.FullText(LogCategory.Other));
        Assert.Equal(4, logger.FullText(LogCategory.All).Split(Environment.NewLine).Length);

        logger.Clear();
        Assert.Equal("", logger.FullText(LogCategory.All));
    }
}
