/*
 * One test a job, through the plugin as the loader starts it and through the panel's own buttons
 * and clicks. The plugin is started once for the process; each test leaves the picks and the
 * loadout as it found them.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PickedSkills.Example;
using RoR2;
using RoR2.EntitlementManagement;
using RoR2.UI;
using UnityEngine;
using Xunit;
using static UnityEngine.EventSystems.PointerEventData.InputButton;

namespace PickedSkills.Tests;

/// <summary>
/// The xUnit class fixture, made once and shared by every test in JobTests, so the plugin and its
/// Harmony patches are set up only once for the process.
/// </summary>
public sealed class StartedGame
{
    public readonly LoadoutPanelController panel;
    public readonly StringWriter output = new StringWriter();
    public readonly string configFile;

    public StartedGame()
    {
        // Set before the plugin is made, because the plugin base class reads the config path in
        // its constructor; this keeps the test's config file beside the test binaries.
        Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        configFile = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        // Clears any file from an earlier run, so that Grapple is the only pick saved; the
        // start-up log then counts exactly one.
        File.Delete(configFile);
        // What an earlier start saved.
        new ConfigFile(configFile).Bind("General", Plugin.Name, "", "").Value = "Skills.Wanderer.Grapple";
        // Redirected before the game and plugin start, so the plugin's start-up log and every
        // later sound and log line can be checked in output.
        Console.SetOut(output);
        panel = Program.SetUpGame();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // Built after the plugin starts, so each button already carries whatever the plugin adds
        // to it.
        panel.Rebuild();
    }
}

public class JobTests : IClassFixture<StartedGame>
{
    readonly StartedGame game;

    public JobTests(StartedGame game) => this.game = game;

    string Describe(string id) => Program.Describe(Program.Button(game.panel, id));

    void Click(string id, UnityEngine.EventSystems.PointerEventData.InputButton which)
        => Program.Click(Program.Button(game.panel, id), which);

    /// <summary>
    /// Adds a body loadout at first variants if no click has stored one yet.
    /// </summary>
    Loadout.BodyLoadoutManager.BodyLoadout Loadout()
        => game.panel.userProfile.loadout.bodyLoadoutManager.GetBodyLoadout(game.panel.bodySkillFamilies);

    [Fact]
    public void StartReadsThePicksAndPatchesThreeMethods()
    {
        Assert.Contains("[Info: PickedSkills] 1 picked skill(s) in the list.", game.output.ToString());
        // Counts patched methods across the whole process, so any other patch applied here would
        // change this number.
        Assert.Equal(3, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void LockCheckLetsOnlyAPickedSkillThrough()
    {
        // Slot 0 at variant 2 is Lasso, which is neither earned nor picked; slot 1 at variant 1 is
        // Grapple, which was picked in the saved config but not earned.
        Loadout.BodyLoadoutManager.BodyLoadout chosen = new Loadout.BodyLoadoutManager.BodyLoadout(
            game.panel.bodySkillFamilies, new uint[] { 2, 1 });
        Assert.True(chosen.IsSkillVariantLocked(0, game.panel.userProfile));
        Assert.False(chosen.IsSkillVariantLocked(1, game.panel.userProfile));

        // Selecting Grapple goes through the panel's callback, whose enforcing of unlockables
        // would reset the slot to 0 if the lock check still reported Grapple as locked.
        Click("1.1", Left);
        Assert.Equal(1u, Loadout().GetSkillVariant(1));
        // Puts Roll back, leaving the loadout as the other tests expect it.
        Click("1.0", Left);
    }

    [Fact]
    public void PanelShowsLockedPickedDlcLockedAndEarnedSkills()
    {
        // "right-click" means the button holds more than the one click handler of the plain
        // Button.
        Assert.StartsWith("Lasso: locked icon, not interactable, right-click, no badge", Describe("0.2"));
        Assert.EndsWith("Pull 5 enemies at once. /  / <style=cSub>Right-click to unlock it with PickedSkills. "
            + "No achievement; the challenge stays open.</style>", Describe("0.2"));
        Assert.Equal("Grapple: skill icon, interactable, right-click, badge, outline #307FFFFF\n      tooltip: "
            + "Swings on a hook. /  / <color=#307FFF>Unlocked by you with PickedSkills, not earned yet.</color> / "
            + "Cross a stage without landing. / <style=cSub>Right-click to lock it again.</style>", Describe("1.1"));
        Assert.StartsWith("Rift: locked icon, not interactable, no right-click, no badge", Describe("1.2"));
        Assert.EndsWith("Needs a DLC you don't own, so PickedSkills can't unlock it.</style>", Describe("1.2"));
        // An earned skill gets no extra handler, no badge and the default white outline.
        Assert.Equal("Rifle: skill icon, interactable, no right-click, no badge, outline #FFFFFFFF\n      tooltip: "
            + "Fires a rifle.", Describe("0.1"));
    }

    [Fact]
    public void DlcLockedSkillGetsARightClickOnceTheDlcIsOwned()
    {
        EntitlementDef dlc = UnlockableCatalog.GetUnlockableDef("Skills.Wanderer.Rift")
            .requiredExpansions[0].requiredEntitlement;
        // Buttons are decided when they are built, so the panel is rebuilt after ownership
        // changes; the finally block removes the DLC again so the tests that share the fixture
        // still see it unowned.
        EntitlementManager.localUserEntitlementTracker.owned.Add(dlc);
        try
        {
            game.panel.Rebuild();
            Assert.StartsWith("Rift: locked icon, not interactable, right-click", Describe("1.2"));
        }
        finally
        {
            EntitlementManager.localUserEntitlementTracker.owned.Remove(dlc);
            game.panel.Rebuild();
        }
    }

    [Fact]
    public void RightClickPicksOrLocksAgainAndSavesPlaysLogsAndRebuilds()
    {
        // The locked Lasso button is not interactable, so a left click changes nothing.
        Click("0.2", Left);
        Assert.Contains("no badge", Describe("0.2"));

        Click("0.2", Right);
        Assert.Contains("badge, outline #307FFFFF", Describe("0.2"));
        // The new pick is appended after Grapple, in the order the picks were made.
        Assert.Contains("PickedSkills = Skills.Wanderer.Grapple,Skills.Wanderer.Lasso", File.ReadAllText(game.configFile));
        Click("0.2", Left);
        // Once picked, Lasso's button accepts a left click and selects variant 2.
        Assert.Equal(2u, Loadout().GetSkillVariant(0));

        Click("0.2", Right);
        Assert.Contains("no badge", Describe("0.2"));
        // Locking the chosen Lasso again puts slot 0 back to Pistol, its first variant.
        Assert.Equal(0u, Loadout().GetSkillVariant(0));
        // The line break right after Grapple checks that Lasso is gone from the list.
        Assert.Contains("PickedSkills = Skills.Wanderer.Grapple" + Environment.NewLine, File.ReadAllText(game.configFile));
        // The sound is printed before the matching log line.
        Assert.Contains("[Sound] Play_UI_artifactSelect" + Environment.NewLine
            + "[Info: PickedSkills] Picked: Skills.Wanderer.Lasso", game.output.ToString());
        Assert.Contains("[Sound] Play_UI_artifactDeselect" + Environment.NewLine
            + "[Info: PickedSkills] Locked again: Skills.Wanderer.Lasso", game.output.ToString());
    }

    [Fact]
    public void WhatOneStartSavesTheNextReadsBack()
    {
        Click("0.2", Right);
        try
        {
            // A fresh ConfigFile reads the saved file just as the next start would.
            ConfigFile nextStart = new ConfigFile(game.configFile);
            Assert.Equal("Skills.Wanderer.Grapple,Skills.Wanderer.Lasso",
                nextStart.Bind("General", Plugin.Name, "", "").Value);
        }
        finally
        {
            // Locks Lasso again even if the assertion failed, since tests run in no fixed order
            // and share one game.
            Click("0.2", Right);
        }
    }
}
