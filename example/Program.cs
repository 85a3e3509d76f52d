/*
 * The start: does the mod loader's part and the player's part on the stand-ins in stubs/. It sets
 * up a small game, starts the plugin as the loader does, prints the loadout panel, then sends each
 * click named in its arguments ("right 0.2 left 0.2": a button by row.index, right or left) and
 * prints the panel again after each.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.EntitlementManagement;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PickedSkills.Example;

public static class Program
{
    public static void Main(string[] args)
    {
        LoadoutPanelController panel = SetUpGame();
        // As the loader does: the config folder under the working directory, then the plugin.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        panel.Rebuild();
        Print(panel);
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            Console.WriteLine("> " + args[i] + " click on " + args[i + 1]);
            Click(Button(panel, args[i + 1]), Enum.Parse<PointerEventData.InputButton>(args[i], true));
            Print(panel);
        }
    }

    /// <summary>
    /// One body with two skill slots. Pistol and Roll need no unlockable, the profile has earned
    /// Rifle, Lasso and Grapple are locked, and Rift needs a DLC the player does not own.
    /// </summary>
    public static LoadoutPanelController SetUpGame()
    {
        UnlockableDef rifle = Unlockable("Skills.Wanderer.Rifle", "Land 50 shots in a row.");
        UnlockableDef lasso = Unlockable("Skills.Wanderer.Lasso", "Pull 5 enemies at once.");
        UnlockableDef grapple = Unlockable("Skills.Wanderer.Grapple", "Cross a stage without landing.");
        UnlockableDef rift = Unlockable("Skills.Wanderer.Rift", "Step through 3 rifts.");
        rift.requiredExpansions = new[]
        {
            new ExpansionDef { name = "Rifts", requiredEntitlement = new EntitlementDef { name = "RiftsDLC" } },
        };
        SkillCatalog.allSkillFamilies = new[]
        {
            Family("WandererPrimary", ("Pistol", "Fires a pistol.", null), ("Rifle", "Fires a rifle.", rifle),
                ("Lasso", "Pulls an enemy in.", lasso)),
            Family("WandererUtility", ("Roll", "Rolls ahead.", null), ("Grapple", "Swings on a hook.", grapple),
                ("Rift", "Steps through a rift.", rift)),
        };
        Language.strings["LOGBOOK_HOVER_DESCRIPTION_FORMAT"] = "<color=#{2}>{0}</color>\n{1}";
        new GameObject("RoR2Application").AddComponent<RoR2Application>();

        UserProfile profile = new UserProfile();
        profile.unlockables.Add(rifle);
        LoadoutPanelController panel = new GameObject("LoadoutPanel", typeof(RectTransform))
            .AddComponent<LoadoutPanelController>();
        panel.userProfile = profile;
        panel.bodySkillFamilies = SkillCatalog.allSkillFamilies;
        return panel;
    }

    static UnlockableDef Unlockable(string name, string howToUnlock)
    {
        UnlockableDef def = new UnlockableDef { name = name, cachedName = name, getHowToUnlockString = () => howToUnlock };
        UnlockableCatalog.Register(def);
        return def;
    }

    static SkillFamily Family(string name, params (string skill, string description, UnlockableDef def)[] skills)
    {
        foreach ((string skill, string description, _) in skills)
        {
            Language.strings[skill.ToUpperInvariant() + "_NAME"] = skill;
            Language.strings[skill.ToUpperInvariant() + "_DESCRIPTION"] = description;
        }
        return new SkillFamily
        {
            name = name,
            variants = skills.Select(s => new SkillFamily.Variant
            {
                icon = new Sprite { name = s.skill + "Icon" },
                skillNameToken = s.skill.ToUpperInvariant() + "_NAME",
                skillDescriptionToken = s.skill.ToUpperInvariant() + "_DESCRIPTION",
                unlockableDef = s.def,
            }).ToArray(),
        };
    }

    /// <summary>The button by its id, "row.index".</summary>
    public static GameObject Button(LoadoutPanelController panel, string id)
    {
        string[] parts = id.Split('.');
        return panel.transform.GetChild(int.Parse(parts[0])).GetChild(int.Parse(parts[1])).gameObject;
    }

    /// <summary>Sends the click to every IPointerClickHandler on the button, as the engine does.</summary>
    public static void Click(GameObject button, PointerEventData.InputButton which)
    {
        foreach (IPointerClickHandler handler in button.GetComponents<IPointerClickHandler>())
        {
            handler.OnPointerClick(new PointerEventData { button = which });
        }
    }

    /// <summary>Two lines: what the button shows and does, then its tooltip.</summary>
    public static string Describe(GameObject button)
    {
        HGButton hgButton = button.GetComponent<HGButton>();
        TooltipProvider tooltip = button.GetComponent<TooltipProvider>();
        bool lockedIcon = ((Image)hgButton.targetGraphic).sprite == LoadoutPanelController.lockedIcon;
        return tooltip.overrideTitleText + ": "
            + (lockedIcon ? "locked icon, " : "skill icon, ")
            + (hgButton.interactable ? "interactable, " : "not interactable, ")
            + (button.GetComponents<IPointerClickHandler>().Length > 1 ? "right-click, " : "no right-click, ")
            + (button.transform.Find("PickedSkillsBadge") ? "badge, " : "no badge, ")
            + "outline #" + ColorUtility.ToHtmlStringRGBA(button.transform.Find("BaseOutline").GetComponent<Image>().color)
            + "\n      tooltip: " + tooltip.overrideBodyText.Replace("\n", " / ");
    }

    static void Print(LoadoutPanelController panel)
    {
        for (int row = 0; row < panel.transform.childCount; row++)
        {
            for (int index = 0; index < panel.transform.GetChild(row).childCount; index++)
            {
                Console.WriteLine("  " + row + "." + index + " " + Describe(Button(panel, row + "." + index)));
            }
        }
        Loadout.BodyLoadoutManager.BodyLoadout body =
            panel.userProfile.loadout.bodyLoadoutManager.GetBodyLoadout(panel.bodySkillFamilies);
        Console.WriteLine("loadout: " + string.Join(", ", panel.bodySkillFamilies.Select((family, slot) =>
            Language.GetString(family.variants[body.GetSkillVariant(slot)].skillNameToken))));
        Console.WriteLine("config: " + File.ReadAllLines(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"))
            .Last(line => line.StartsWith(Plugin.Name + " =")));
    }
}
