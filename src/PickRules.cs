/*
 * Works out, from plain flags, what state a loadout skill button is in, whether it may be toggled,
 * whether the game's lock holds and what tooltip line it adds. The plugin supplies these flags
 * from game data. PickList keeps picked unlockable names in first-seen order without repeats, read
 * from one comma-separated string and written back by Serialize.
 */
using System.Collections.Generic;

namespace PickedSkills;

/// <summary>The states a button in the loadout can be in.</summary>
public enum SkillButtonState
{
    /// <summary>Not a skill button (a body or an item).</summary>
    Untouched,

    /// <summary>Really unlocked by the game. Leave it to the game.</summary>
    Earned,

    /// <summary>Unlocked by PickedSkills. Blue badge, right-click to lock again.</summary>
    Picked,

    /// <summary>Locked, right-click to pick it.</summary>
    Locked,

    /// <summary>Locked and the skill needs a DLC you don't own.</summary>
    LockedByDlc,
}

/// <summary>
/// The decisions about skill buttons, kept apart from the game's own types.
/// </summary>
public static class PickRules
{
    /// <summary>
    /// Works out a button's state. An earned skill wins over a pick, and a missing DLC
    /// keeps a skill locked.
    /// </summary>
    public static SkillButtonState Classify(
        bool isSkillUnlockable, bool earned, bool picked, bool dlcMissing)
    {
        // The checks run in order and the first match wins, so earned beats a missing DLC and a
        // missing DLC beats a pick: earned=false, picked=true, dlcMissing=true gives LockedByDlc,
        // and the pick stays listed but does nothing.
        if (!isSkillUnlockable)
        {
            return SkillButtonState.Untouched;
        }
        if (earned)
        {
            return SkillButtonState.Earned;
        }
        if (dlcMissing)
        {
            return SkillButtonState.LockedByDlc;
        }
        return picked ? SkillButtonState.Picked : SkillButtonState.Locked;
    }

    /// <summary>Only a locked skill can be picked, only a picked one dropped.</summary>
    public static bool CanToggle(SkillButtonState state)
        => state == SkillButtonState.Picked || state == SkillButtonState.Locked;

    /// <summary>
    /// Whether the game's answer that a skill is locked stands in the loadout. A picked skill
    /// is let through.
    /// </summary>
    public static bool StaysLockedInLoadout(bool gameSaysLocked, SkillButtonState state)
        => gameSaysLocked && state != SkillButtonState.Picked;

    /// <summary>
    /// What a skill's tooltip adds for its state, or null where there is nothing to add.
    /// </summary>
    public static string TooltipExtra(SkillButtonState state, string howToUnlock)
    {
        // Only the Picked text uses howToUnlock, placed on its own line between the notice and the
        // right-click hint. Untouched and Earned fall to default and give null, which the caller
        // reads as leaving the button alone.
        switch (state)
        {
        case SkillButtonState.Locked:
            return "<style=cSub>Right-click to unlock it with PickedSkills. "
                + "No achievement; the challenge stays open.</style>";
        case SkillButtonState.Picked:
            return "<color=#307FFF>Unlocked by you with PickedSkills, not earned yet.</color>\n"
                + howToUnlock + "\n<style=cSub>Right-click to lock it again.</style>";
        case SkillButtonState.LockedByDlc:
            return "<style=cSub>Needs a DLC you don't own, so PickedSkills can't "
                + "unlock it.</style>";
        default:
            return null;
        }
    }
}

/// <summary>
/// The skills the player unlocked with this mod, as unlockable names. Kept in one
/// comma-separated config entry.
/// </summary>
public sealed class PickList
{
    private readonly List<string> names = new List<string>();

    public IReadOnlyList<string> Names => names;

    /// <summary>
    /// Pieces are trimmed, and empty or repeated ones are dropped: " a, b,,a " gives a and b, which
    /// Serialize writes as "a,b". Null or empty text gives an empty list.
    /// </summary>
    public static PickList Parse(string text)
    {
        PickList list = new PickList();
        if (string.IsNullOrEmpty(text))
        {
            return list;
        }
        foreach (string piece in text.Split(','))
        {
            string name = piece.Trim();
            if (name.Length > 0 && !list.names.Contains(name))
            {
                list.names.Add(name);
            }
        }
        return list;
    }

    public string Serialize() => string.Join(",", names);

    /// <summary>
    /// Null or empty never counts as present, so a button without an unlockable name is never
    /// Picked.
    /// </summary>
    public bool Contains(string name) => !string.IsNullOrEmpty(name) && names.Contains(name);

    /// <summary>Adds the name if it is not there, removes it if it is, and says which.</summary>
    public bool Toggle(string name)
    {
        // Remove is true only if the name was there, so one call both tests and removes. With a
        // and b listed, Toggle("a") leaves b and returns false, and a second Toggle("a") appends a
        // after b and returns true.
        if (names.Remove(name))
        {
            return false;
        }
        names.Add(name);
        return true;
    }
}
