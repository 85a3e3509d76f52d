/*
 * Stand-in for the game (the RoR2 namespaces), which can't be had here: unlockables and skill
 * families in their catalogs, a profile with its earned unlockables and loadout, the lock check
 * that the loadout is enforced with, DLC ownership, text, sound, and the loadout panel that builds
 * one row of skill buttons per skill slot. It holds what the plugin uses, and the few members that
 * the start and the tests set the game up with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoR2
{
    public class UnlockableDef : UnityEngine.Object
    {
        public string cachedName;
        public Func<string> getHowToUnlockString = () => "";
        public ExpansionDef[] requiredExpansions = new ExpansionDef[0];

        public bool RequiresAnyExpansion() => requiredExpansions.Length > 0;

        /// <summary>True when every expansion this needs passes the check.</summary>
        public bool CheckRequiredExpansions(Func<ExpansionDef, bool> check) => requiredExpansions.All(check);
    }

    public static class UnlockableCatalog
    {
        static readonly Dictionary<string, UnlockableDef> defs = new Dictionary<string, UnlockableDef>();

        public static void Register(UnlockableDef def) => defs[def.cachedName] = def;

        public static UnlockableDef GetUnlockableDef(string name)
            => name != null && defs.TryGetValue(name, out UnlockableDef def) ? def : null;
    }

    public class UserProfile
    {
        public readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();
        public readonly Loadout loadout = new Loadout();

        public bool HasUnlockable(UnlockableDef unlockableDef) => unlockables.Contains(unlockableDef);

        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);

        public void SetLoadout(Loadout newLoadout) => newLoadout.Copy(loadout);
    }

    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public void Copy(Loadout dest)
        {
            dest.bodyLoadoutManager.bodyLoadouts.Clear();
            dest.bodyLoadoutManager.bodyLoadouts.AddRange(bodyLoadoutManager.bodyLoadouts.Select(
                body => new BodyLoadoutManager.BodyLoadout(body.skillFamilies, (uint[])body.skillVariants.Clone())));
        }

        /// <summary>Puts every skill slot whose chosen variant is locked back to its first variant.</summary>
        public void EnforceUnlockables(UserProfile userProfile)
        {
            foreach (BodyLoadoutManager.BodyLoadout body in bodyLoadoutManager.bodyLoadouts)
            {
                for (int i = 0; i < body.skillVariants.Length; i++)
                {
                    if (body.IsSkillVariantLocked(i, userProfile))
                    {
                        body.skillVariants[i] = 0;
                    }
                }
            }
        }

        public class BodyLoadoutManager
        {
            public readonly List<BodyLoadout> bodyLoadouts = new List<BodyLoadout>();

            /// <summary>The loadout of the body with these skill slots, added at first variants.</summary>
            public BodyLoadout GetBodyLoadout(SkillFamily[] skillFamilies)
            {
                BodyLoadout body = bodyLoadouts.FirstOrDefault(b => b.skillFamilies == skillFamilies);
                if (body == null)
                {
                    body = new BodyLoadout(skillFamilies, new uint[skillFamilies.Length]);
                    bodyLoadouts.Add(body);
                }
                return body;
            }

            public class BodyLoadout
            {
                public readonly SkillFamily[] skillFamilies;
                public readonly uint[] skillVariants;

                public BodyLoadout(SkillFamily[] skillFamilies, uint[] skillVariants)
                {
                    this.skillFamilies = skillFamilies;
                    this.skillVariants = skillVariants;
                }

                /// <summary>
                /// True when the slot's chosen variant needs an unlockable the profile lacks. Kept
                /// from inlining, so a patch of it is reached from every caller.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public bool IsSkillVariantLocked(int skillSlotIndex, UserProfile userProfile)
                {
                    UnlockableDef def = GetSkillFamily(skillSlotIndex).variants[GetSkillVariant(skillSlotIndex)].unlockableDef;
                    return def && !userProfile.HasUnlockable(def);
                }

                public SkillFamily GetSkillFamily(int skillSlotIndex) => skillFamilies[skillSlotIndex];

                public uint GetSkillVariant(int skillSlotIndex) => skillVariants[skillSlotIndex];
            }
        }
    }

    public static class Language
    {
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) => strings.TryGetValue(token, out string text) ? text : token;

        public static string GetStringFormatted(string token, params object[] args)
            => string.Format(GetString(token), args);
    }

    public static class Util
    {
        /// <summary>No audio here: prints the sound's name.</summary>
        public static void PlaySound(string soundString, GameObject gameObject)
            => Console.WriteLine("[Sound] " + soundString);
    }

    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance;

        void Awake() => instance = this;
    }
}

namespace RoR2.Skills
{
    public static class SkillCatalog
    {
        public static SkillFamily[] allSkillFamilies = new SkillFamily[0];
    }

    public class SkillFamily : UnityEngine.Object
    {
        public Variant[] variants;

        public struct Variant
        {
            public Sprite icon;
            public string skillNameToken, skillDescriptionToken;
            public UnlockableDef unlockableDef;
        }
    }
}

namespace RoR2.EntitlementManagement
{
    public class EntitlementDef : UnityEngine.Object { }

    public class EntitlementTracker
    {
        /// <summary>DLC ownership is a purchase: none is owned, and only the tests add one.</summary>
        internal readonly HashSet<EntitlementDef> owned = new HashSet<EntitlementDef>();

        public bool AnyUserHasEntitlement(EntitlementDef entitlementDef) => owned.Contains(entitlementDef);
    }

    public static class EntitlementManager
    {
        public static readonly EntitlementTracker localUserEntitlementTracker = new EntitlementTracker();
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : UnityEngine.Object
    {
        public RoR2.EntitlementManagement.EntitlementDef requiredEntitlement;
    }
}

namespace RoR2.UI
{
    public class HGButton : Button
    {
        public string hoverToken;
        public bool disableGamepadClick, disablePointerClick;
    }

    public class TooltipProvider : MonoBehaviour
    {
        public Color titleColor;
        public string overrideTitleText, overrideBodyText;
    }

    public class LoadoutPanelController : MonoBehaviour
    {
        /// <summary>A blank placeholder for the padlock art.</summary>
        public static Sprite lockedIcon = new Sprite { name = "lockedIcon" };

        public UserProfile userProfile;
        /// <summary>The body shown: one skill family per skill slot.</summary>
        public SkillFamily[] bodySkillFamilies;
        readonly List<Row> rows = new List<Row>();

        /// <summary>Clears the old rows and builds one per skill slot of the body shown.</summary>
        public void Rebuild()
        {
            foreach (Row row in rows)
            {
                Destroy(row.buttonContainerTransform.gameObject);
            }
            rows.Clear();
            for (int i = 0; i < bodySkillFamilies.Length; i++)
            {
                rows.Add(Row.FromSkillSlot(this, i));
            }
        }

        public class Row
        {
            public UserProfile userProfile;
            public RectTransform buttonContainerTransform;

            /// <summary>
            /// One button per variant; its callback selects the variant, enforces the unlockables
            /// and rebuilds the panel.
            /// </summary>
            public static Row FromSkillSlot(LoadoutPanelController owner, int skillSlotIndex)
            {
                SkillFamily family = owner.bodySkillFamilies[skillSlotIndex];
                Row row = new Row
                {
                    userProfile = owner.userProfile,
                    buttonContainerTransform = (RectTransform)new GameObject(family.name, typeof(RectTransform)).transform,
                };
                row.buttonContainerTransform.SetParent(owner.transform, false);
                for (uint i = 0; i < family.variants.Length; i++)
                {
                    SkillFamily.Variant variant = family.variants[i];
                    uint variantIndex = i;
                    row.AddButton(owner, variant.icon, variant.skillNameToken, variant.skillDescriptionToken, Color.white,
                        () =>
                        {
                            Loadout loadout = new Loadout();
                            row.userProfile.CopyLoadout(loadout);
                            loadout.bodyLoadoutManager.GetBodyLoadout(owner.bodySkillFamilies)
                                .skillVariants[skillSlotIndex] = variantIndex;
                            loadout.EnforceUnlockables(row.userProfile);
                            row.userProfile.SetLoadout(loadout);
                            owner.Rebuild();
                        },
                        variant.unlockableDef ? variant.unlockableDef.cachedName : "", false);
                }
                return row;
            }

            /// <summary>
            /// Adds the button as the last child of the container: the skill's icon, callback and
            /// tooltip if the profile has its unlockable (or none is needed), else the locked button.
            /// </summary>
            public void AddButton(LoadoutPanelController owner, Sprite icon, string titleToken, string bodyToken,
                Color tooltipColor, UnityAction callback, string unlockableName, bool isWIP)
            {
                GameObject buttonObject = new GameObject(titleToken,
                    typeof(RectTransform), typeof(Image), typeof(HGButton), typeof(TooltipProvider));
                buttonObject.transform.SetParent(buttonContainerTransform, false);
                new GameObject("BaseOutline", typeof(RectTransform), typeof(Image))
                    .transform.SetParent(buttonObject.transform, false);
                HGButton button = buttonObject.GetComponent<HGButton>();
                Image image = buttonObject.GetComponent<Image>();
                TooltipProvider tooltip = buttonObject.GetComponent<TooltipProvider>();
                button.targetGraphic = image;
                tooltip.titleColor = tooltipColor;
                tooltip.overrideTitleText = Language.GetString(titleToken);

                UnlockableDef def = UnlockableCatalog.GetUnlockableDef(unlockableName);
                if (!def || userProfile.HasUnlockable(def))
                {
                    image.sprite = icon;
                    button.onClick.AddListener(callback);
                    tooltip.overrideBodyText = Language.GetString(bodyToken);
                }
                else
                {
                    image.sprite = lockedIcon;
                    button.interactable = false;
                    tooltip.overrideBodyText = def.getHowToUnlockString();
                }
            }
        }
    }
}
