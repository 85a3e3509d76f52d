/* The rules the jobs rest on: the order of the states, the tooltip lines and the pick list. */
using Xunit;

namespace PickedSkills.Tests;

public class RuleTests
{
    /// <summary>
    /// The rows fix the precedence: when not unlockable the result is Untouched even if earned and
    /// picked, Earned wins over a missing DLC, a missing DLC wins over Picked, and Locked holds
    /// only when nothing else does.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, false, SkillButtonState.Untouched)]
    [InlineData(true, true, true, true, SkillButtonState.Earned)]
    [InlineData(true, false, true, true, SkillButtonState.LockedByDlc)]
    [InlineData(true, false, true, false, SkillButtonState.Picked)]
    [InlineData(true, false, false, false, SkillButtonState.Locked)]
    public void ClassifyTakesTheFirstStateThatHolds(
        bool isSkillUnlockable, bool earned, bool picked, bool dlcMissing, SkillButtonState expected)
        => Assert.Equal(expected, PickRules.Classify(isSkillUnlockable, earned, picked, dlcMissing));

    [Fact]
    public void TooltipExtraAddsALineOnlyForLockedPickedAndDlcLocked()
    {
        Assert.Null(PickRules.TooltipExtra(SkillButtonState.Untouched, "How."));
        Assert.Null(PickRules.TooltipExtra(SkillButtonState.Earned, "How."));
        Assert.Contains("Right-click to unlock it", PickRules.TooltipExtra(SkillButtonState.Locked, "How."));
        // For Picked, the given text sits on its own line after a closed colour tag, followed by
        // the relock hint.
        Assert.Contains("</color>\nHow.\n<style=cSub>Right-click to lock it again.",
            PickRules.TooltipExtra(SkillButtonState.Picked, "How."));
        Assert.Contains("Needs a DLC", PickRules.TooltipExtra(SkillButtonState.LockedByDlc, "How."));
    }

    [Fact]
    public void PickListKeepsTrimmedNamesOnceAndTogglesThem()
    {
        Assert.Empty(PickList.Parse(null).Names);
        // Trimming, dropping the empty entry and skipping the second "a" leave "a,b".
        PickList list = PickList.Parse(" a, b,,a ");
        Assert.Equal("a,b", list.Serialize());
        // Toggle returns false when it removes a name.
        Assert.False(list.Toggle("a"));
        Assert.Equal("b", list.Serialize());
        // Re-adding returns true and appends to the end, so the order becomes "b,a".
        Assert.True(list.Toggle("a"));
        Assert.Equal("b,a", list.Serialize());
        Assert.False(list.Contains(""));
    }
}
