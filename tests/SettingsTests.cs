/*
 * Tests check that settings map onto comparison options, that saved settings load back from the
 * store, and that each analysis raises a persisted counter.
 */
namespace DOCXCompare.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void ComparisonOptionsFollowTheSettings()
    {
        var options = new AppSettings { IgnoreCapitalization = true, ShowSpaceChanges = false, KeepCommentsInRedline = true }
            .ToComparisonOptions();

        Assert.False(options.CompareCaseChanges);
        Assert.False(options.CompareWhitespace);
        Assert.True(options.KeepComments);
        // Default settings must still compare case changes.
        Assert.True(new AppSettings().ToComparisonOptions().CompareCaseChanges);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        // The nested Markup values must survive the save and load too.
        SettingsStore.Save(new AppSettings { ShowMoves = false, CharacterLevel = true, Markup = new MarkupStyle { Customize = true, DeleteMark = 10 } });

        var loaded = SettingsStore.Load();

        Assert.False(loaded.ShowMoves);
        Assert.True(loaded.CharacterLevel);
        Assert.True(loaded.Markup.Customize);
        Assert.Equal(10, loaded.Markup.DeleteMark);
    }

    [Fact]
    public void EachAnalysisIsCounted()
    {
        // The stored total is read first and only the rise of two is asserted, because the counter
        // keeps earlier counts.
        var before = StatsStore.Load().DocumentsAnalyzed;

        StatsStore.IncrementAnalyzed();
        StatsStore.IncrementAnalyzed();

        Assert.Equal(before + 2, StatsStore.Load().DocumentsAnalyzed);
    }
}
