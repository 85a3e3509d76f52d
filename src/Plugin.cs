/*
 * Hooks the game's loadout so that picked skills count as unlocked and can be toggled with a
 * right-click. Awake resolves game members by reflection and patches three methods only if it
 * finds every one. The lock-check postfix lets picked skills through. The row-building prefix and
 * finalizer keep a depth counter, which AddButtonPostfix reads so it touches only skill-row
 * buttons; there it adds a badge, tooltip text and a PickClick. A right-click calls Toggle, which
 * flips the pick, stores the config entry, may strip the skill from the loadout and rebuilds the
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.EntitlementManagement;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PickedSkills;

/// <summary>
/// Lets you unlock a skill the save file has not unlocked, without an achievement.
///
/// Right-clicking a locked skill in the loadout picks it; right-clicking a picked one locks
/// it again. Picked skills are kept in a config entry, not in the save, and get a blue badge
/// and an extra tooltip line. No achievement is granted. If a game update changes any of
/// what it patches, it logs an error at start and changes nothing.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "fennovex.PickedSkills";
    public const string Name = "PickedSkills";
    public const string Version = "0.1.0";

    /// <summary>Blue for the pick, the colour the game gives a skill it has unlocked.</summary>
    static readonly Color PickedBlue = new Color32(48, 127, 255, 255);

    static readonly Color BadgeFill = new Color32(20, 22, 27, 255);

    static ManualLogSource log;
    static Harmony harmony;
    static ConfigEntry<string> pickedEntry;
    /// <summary>
    /// Loaded from pickedEntry in Awake; Toggle keeps the two in step by writing Serialize back
    /// after every change.
    /// </summary>
    static PickList picks;

    /// <summary>
    /// Null until StateFor first runs, then the cached names of every unlockable that any skill
    /// variant needs; it is never rebuilt.
    /// </summary>
    static HashSet<string> skillUnlockables;

    /// <summary>
    /// Filled in Awake and used by the patches, which are installed only once every one of these
    /// has been found.
    /// </summary>
    static MethodInfo getSkillFamily;
    static MethodInfo getSkillVariant;
    static MethodInfo rebuildPanel;
    static FieldInfo rowUserProfile;
    static FieldInfo rowButtonContainer;
    static FieldInfo lockedIconField;

    /// <summary>
    /// How deep the game is in building a skill row, so only the buttons of skill rows are
    /// touched.
    /// </summary>
    [ThreadStatic]
    static int buildingSkillRow;

    void Awake()
    {
        log = Logger;
        // The empty default means nothing is picked, since Parse gives an empty list for it.
        pickedEntry = Config.Bind("General", Name, "",
            "Unlockable names of the skills you unlocked with this mod, comma-separated. "
            + "Right-click a locked skill in the loadout to add or remove one. These skills "
            + "are not in your save and give no achievement.");
        picks = PickList.Parse(pickedEntry.Value);

        // The game's own classes, since the check and the buttons are theirs. Resolved by
        // name, so a renamed method is seen up front rather than as a crash in the loadout.
        Type loadoutType = AccessTools.Inner(
            AccessTools.Inner(typeof(Loadout), "BodyLoadoutManager"), "BodyLoadout");
        Type rowType = AccessTools.Inner(typeof(LoadoutPanelController), "Row");

        MethodInfo isSkillVariantLocked = AccessTools.Method(
            loadoutType, "IsSkillVariantLocked", new[] { typeof(int), typeof(UserProfile) });
        MethodInfo fromSkillSlot = AccessTools.Method(rowType, "FromSkillSlot");
        MethodInfo addButton = AccessTools.Method(rowType, "AddButton");

        getSkillFamily = AccessTools.Method(loadoutType, "GetSkillFamily", new[] { typeof(int) });
        getSkillVariant = AccessTools.Method(loadoutType, "GetSkillVariant", new[] { typeof(int) });
        rebuildPanel = AccessTools.Method(typeof(LoadoutPanelController), "Rebuild");
        rowUserProfile = AccessTools.Field(rowType, "userProfile");
        rowButtonContainer = AccessTools.Field(rowType, "buttonContainerTransform");
        lockedIconField = AccessTools.Field(typeof(LoadoutPanelController), "lockedIcon");

        // Every member is checked before anything is patched, so each missing one is logged and
        // only a full set of patches is ever applied.
        (string, object)[] found =
        {
            ("BodyLoadout.IsSkillVariantLocked", isSkillVariantLocked),
            ("Row.FromSkillSlot", fromSkillSlot),
            ("Row.AddButton", addButton),
            ("BodyLoadout.GetSkillFamily", getSkillFamily),
            ("BodyLoadout.GetSkillVariant", getSkillVariant),
            ("LoadoutPanelController.Rebuild", rebuildPanel),
            ("Row.userProfile", rowUserProfile),
            ("Row.buttonContainerTransform", rowButtonContainer),
            ("LoadoutPanelController.lockedIcon", lockedIconField),
        };
        bool missing = false;
        foreach ((string name, object member) in found)
        {
            if (member == null)
            {
                Logger.LogError("The game has no " + name + " any more; PickedSkills changes "
                    + "nothing.");
                missing = true;
            }
        }
        if (missing)
        {
            return;
        }

        harmony = new Harmony(Guid);
        harmony.Patch(isSkillVariantLocked,
            postfix: new HarmonyMethod(typeof(Plugin), nameof(IsSkillVariantLockedPostfix)));
        // A finalizer rather than a postfix, so the depth counter drops even when the game's
        // method throws.
        harmony.Patch(fromSkillSlot,
            prefix: new HarmonyMethod(typeof(Plugin), nameof(FromSkillSlotPrefix)),
            finalizer: new HarmonyMethod(typeof(Plugin), nameof(FromSkillSlotFinalizer)));
        harmony.Patch(addButton,
            prefix: new HarmonyMethod(typeof(Plugin), nameof(AddButtonPrefix)),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(AddButtonPostfix)));

        Logger.LogInfo(picks.Names.Count + " picked skill(s) in the list.");
    }

    /// <summary>
    /// Everything PickRules needs to know about a skill button: whether its unlockable belongs
    /// to a skill, whether the profile has earned it, whether it is picked, and whether a
    /// required DLC is missing.
    /// </summary>
    static SkillButtonState StateFor(UnlockableDef def, UserProfile profile, bool isSkillRow)
    {
        // Built on first use and then reused for every button and lock check.
        if (skillUnlockables == null)
        {
            skillUnlockables = new HashSet<string>();
            foreach (SkillFamily family in SkillCatalog.allSkillFamilies)
            {
                if (!family)
                {
                    continue;
                }
                // Collected once: every unlockable that any skill variant needs.
                foreach (SkillFamily.Variant variant in family.variants)
                {
                    if (variant.unlockableDef)
                    {
                        skillUnlockables.Add(variant.unlockableDef.cachedName);
                    }
                }
            }
        }

        string unlockableName = def.cachedName;
        // A button counts as a skill only if the caller says it is in a skill row and its
        // unlockable is one that a skill variant needs; every caller here passes true.
        bool isSkillUnlockable = isSkillRow && skillUnlockables.Contains(unlockableName);

        // True only when the unlockable needs an expansion and the check fails, with each
        // expansion tested by whether any local user has its entitlement; an unlockable needing no
        // expansion is never DLC-locked.
        bool dlcMissing = def.RequiresAnyExpansion()
            && !def.CheckRequiredExpansions(e =>
                EntitlementManager.localUserEntitlementTracker.AnyUserHasEntitlement(
                    e.requiredEntitlement));

        return PickRules.Classify(
            isSkillUnlockable,
            profile.HasUnlockable(def),
            picks.Contains(unlockableName),
            dlcMissing);
    }

    // ------------------------------------------------------------------
    // The check the loadout is built from
    // ------------------------------------------------------------------

    static void IsSkillVariantLockedPostfix(
        object __instance, int skillSlotIndex, UserProfile userProfile, ref bool __result)
    {
        // Only a locked answer is reconsidered, so this patch can turn locked into unlocked but
        // never the reverse.
        if (!__result || userProfile == null)
        {
            return;
        }
        SkillFamily family = (SkillFamily)getSkillFamily.Invoke(__instance, new object[] { skillSlotIndex });
        if (!family)
        {
            return;
        }
        uint variantIndex = (uint)getSkillVariant.Invoke(__instance, new object[] { skillSlotIndex });
        // An out-of-range variant index keeps the game's answer instead of indexing past the
        // array.
        if (variantIndex >= family.variants.Length)
        {
            return;
        }
        UnlockableDef def = family.variants[variantIndex].unlockableDef;
        if (!def)
        {
            return;
        }

        SkillButtonState state = StateFor(def, userProfile, true);
        // Only Picked clears the lock; Locked, LockedByDlc, Untouched and Earned all leave it
        // true.
        __result = PickRules.StaysLockedInLoadout(true, state);
    }

    static void FromSkillSlotPrefix()
    {
        // A counter rather than a flag, so nested row builds stay balanced; AddButtonPostfix acts
        // only while it is above zero.
        buildingSkillRow++;
    }

    static Exception FromSkillSlotFinalizer(Exception __exception)
    {
        // Finalizers run whether or not the method threw, so the count always returns to the value
        // the prefix found.
        buildingSkillRow--;
        // Swallowing nothing: the game's own exception still reaches its caller.
        return __exception;
    }

    // ------------------------------------------------------------------
    // The buttons the loadout panel is made of
    // ------------------------------------------------------------------

    /// <summary>Keeps the icon AddButton was given, for the postfix.</summary>
    static void AddButtonPrefix(Sprite icon, out Sprite __state)
    {
        // Harmony hands __state from the prefix to the postfix of the same call, which is how the
        // postfix gets the icon that was passed to AddButton.
        __state = icon;
    }

    /// <summary>
    /// Gives a picked skill's button a blue badge, the skill's icon and tooltip, and
    /// right-click behaviour; a locked skill's button gets right-click behaviour and an extra
    /// tooltip line. Only buttons added while a skill row is built are touched.
    /// </summary>
    static void AddButtonPostfix(
        object __instance, LoadoutPanelController owner, Sprite __state,
        string titleToken, string bodyToken, Color tooltipColor, UnityAction callback,
        string unlockableName, bool isWIP)
    {
        Sprite icon = __state;
        // Only buttons of a skill row that are tied to an unlockable.
        if (buildingSkillRow <= 0 || isWIP || string.IsNullOrEmpty(unlockableName))
        {
            return;
        }
        // Any failure here is caught and logged, not passed on to the game's panel code.
        try
        {
            UnlockableDef def = UnlockableCatalog.GetUnlockableDef(unlockableName);
            UserProfile profile = rowUserProfile.GetValue(__instance) as UserProfile;
            if (!def || profile == null)
            {
                return;
            }
            SkillButtonState state = StateFor(def, profile, true);

            string extra = PickRules.TooltipExtra(state, def.getHowToUnlockString());
            // Null means Untouched or Earned, which get no right-click, badge or tooltip change.
            if (extra == null)
            {
                return;
            }

            RectTransform container = (RectTransform)rowButtonContainer.GetValue(__instance);
            // The container's last child is taken to be the button that AddButton has just added.
            HGButton button = container.GetChild(container.childCount - 1)
                                       .GetComponent<HGButton>();

            // CanToggle holds for Locked and Picked only, so LockedByDlc buttons get the tooltip
            // line but no right-click.
            if (PickRules.CanToggle(state))
            {
                PickClick click = button.gameObject.AddComponent<PickClick>();
                click.owner = owner;
                click.profile = profile;
                click.unlockableName = unlockableName;
            }

            if (state == SkillButtonState.Picked)
            {
                // ShowAsPicked adds the callback and icon that were passed to AddButton and turns
                // clicking back on, so the button works like an unlocked skill's.
                ShowAsPicked(button, icon, callback);

                // The skill's own title and description, with the extra line below.
                SetTooltip(button, tooltipColor, Language.GetString(titleToken),
                    Language.GetString(bodyToken) + "\n\n" + extra);
            }
            else
            {
                // Other states keep the game's existing tooltip title and body and only append the
                // extra line; without a TooltipProvider nothing changes.
                TooltipProvider tooltip = button.GetComponent<TooltipProvider>();
                if (tooltip)
                {
                    SetTooltip(button, tooltip.titleColor,
                        tooltip.overrideTitleText, tooltip.overrideBodyText + "\n\n" + extra);
                }
            }
        }
        catch (Exception e)
        {
            log.LogError("Could not set up the loadout button for " + unlockableName + ": " + e);
        }
    }

    /// <summary>
    /// Sets the tooltip provider's text and the button's hover text, formatted the way the
    /// game formats them.
    /// </summary>
    static void SetTooltip(HGButton button, Color titleColor, string title, string body)
    {
        TooltipProvider provider = button.GetComponent<TooltipProvider>();
        if (provider)
        {
            provider.titleColor = titleColor;
            provider.overrideTitleText = title;
            provider.overrideBodyText = body;
        }

        // The hover outline is the title colour at alpha 0.2, passed as an RGBA hex string to the
        // game's format together with the title and body.
        Color outline = titleColor;
        outline.a = 0.2f;
        button.hoverToken = Language.GetStringFormatted(
            "LOGBOOK_HOVER_DESCRIPTION_FORMAT",
            title, body, ColorUtility.ToHtmlStringRGBA(outline));
    }

    /// <summary>Makes the button act and look like an unlocked skill's, with the picked badge.</summary>
    static void ShowAsPicked(HGButton button, Sprite icon, UnityAction callback)
    {
        // Added as a listener, so any listeners already on the button stay.
        button.onClick.AddListener(callback);
        button.interactable = true;
        button.disableGamepadClick = false;
        button.disablePointerClick = false;

        if (button.targetGraphic is Image graphic)
        {
            graphic.sprite = icon;
        }

        // If the BaseOutline child or its Image is missing, this step is skipped and the frame
        // keeps its colour.
        Transform outline = button.transform.Find("BaseOutline");
        if (outline && outline.GetComponent<Image>() is Image outlineImage)
        {
            outlineImage.color = PickedBlue;
        }

        AddBadge(button.transform);
    }

    /// <summary>
    /// Marks a skill button as picked by this mod rather than earned: a blue frame with a dark
    /// fill and the game's padlock sprite, over the button's lower right corner.
    /// </summary>
    static void AddBadge(Transform button)
    {
        RectTransform frame = NewImage("PickedSkillsBadge", button, PickedBlue, null);
        // Anchors run from 0.83 to 1.17 across and from -0.19 to 0.19 up, so the badge is 0.34 of
        // the button's size, centred on its lower right corner and reaching past both edges.
        frame.anchorMin = new Vector2(0.83f, -0.19f);
        frame.anchorMax = new Vector2(1.17f, 0.19f);
        frame.offsetMin = frame.offsetMax = Vector2.zero;

        RectTransform fill = NewImage("Fill", frame, BadgeFill, null);
        fill.anchorMin = Vector2.zero;
        fill.anchorMax = Vector2.one;
        // Inset by 2 units on every side, so a 2-unit blue border shows around the dark fill.
        fill.offsetMin = new Vector2(2f, 2f);
        fill.offsetMax = new Vector2(-2f, -2f);

        // lockedIcon is read as a static field; if it is not a Sprite, the padlock Image has no
        // sprite.
        RectTransform padlock = NewImage("Padlock", frame, Color.white,
                                         lockedIconField.GetValue(null) as Sprite);
        padlock.anchorMin = new Vector2(0.18f, 0.14f);
        padlock.anchorMax = new Vector2(0.82f, 0.86f);
        padlock.offsetMin = padlock.offsetMax = Vector2.zero;
        padlock.GetComponent<Image>().preserveAspect = true;
    }

    static RectTransform NewImage(string name, Transform parent, Color color, Sprite sprite)
    {
        GameObject image = new GameObject(name, typeof(RectTransform), typeof(Image));
        image.transform.SetParent(parent, false);
        Image graphic = image.GetComponent<Image>();
        graphic.color = color;
        graphic.sprite = sprite;
        // With raycastTarget off, the badge images don't take clicks meant for the button beneath
        // them, including the right-click.
        graphic.raycastTarget = false;
        return (RectTransform)image.transform;
    }

    // ------------------------------------------------------------------
    // Toggling
    // ------------------------------------------------------------------

    internal static void Toggle(LoadoutPanelController owner, UserProfile profile, string unlockableName)
    {
        // Only a locked or picked skill is toggled; an earned one is left alone.
        UnlockableDef def = UnlockableCatalog.GetUnlockableDef(unlockableName);
        // The state is worked out again at click time, so a skill earned after the button was
        // built is not toggled.
        if (!def || !PickRules.CanToggle(StateFor(def, profile, true)))
        {
            return;
        }

        bool nowPicked = picks.Toggle(unlockableName);
        // Written back at once so the config entry matches the list.
        pickedEntry.Value = picks.Serialize();

        Util.PlaySound(nowPicked ? "Play_UI_artifactSelect" : "Play_UI_artifactDeselect",
                       RoR2Application.instance.gameObject);

        log.LogInfo((nowPicked ? "Picked" : "Locked again") + ": " + unlockableName);

        // The pick list has already changed, so from here on the patched lock check no longer lets
        // this skill through.
        if (!nowPicked)
        {
            // A skill locked again is taken out of the loadout if it was assigned.
            Loadout loadout = new Loadout();
            // The profile's loadout is copied, stripped of skills the profile may not use, and
            // then set back.
            profile.CopyLoadout(loadout);
            loadout.EnforceUnlockables(profile);
            profile.SetLoadout(loadout);
        }

        // Rebuild the panel so the buttons show the new state.
        if (owner)
        {
            // Without an owner, the list and config entry still change but the panel is not
            // redrawn.
            rebuildPanel.Invoke(owner, null);
        }
    }

    /// <summary>Right-click a skill in the loadout to pick it, or to lock it again.</summary>
    sealed class PickClick : MonoBehaviour, IPointerClickHandler
    {
        public LoadoutPanelController owner;
        public UserProfile profile;
        public string unlockableName;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Left clicks are left to the button's own handlers; only the right button toggles.
            if (eventData.button != PointerEventData.InputButton.Right)
            {
                return;
            }
            Toggle(owner, profile, unlockableName);
        }
    }
}
