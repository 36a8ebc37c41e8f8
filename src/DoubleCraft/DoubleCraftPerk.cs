using BepInEx;
using HarmonyLib;
using SCTCommon;
using SCTPerks;
using UnityEngine;

namespace SCTPerks.DoubleCraft
{
    /// <summary>
    /// Double fabrication : chance de recevoir une seconde fois ce qui est fabriqué.
    /// Gain par rareté : +5/+10/+15/+25 % de chance, cumulés par le système standard des perks.
    /// Plafond par défaut : 0.6 (60%).
    /// </summary>
    [BepInPlugin("sct.perk.doublecraft", "SCT Perk - Double fabrication", "2.1.0")]
    public class DoubleCraftPerk : PerkPlugin
    {
        internal override PerkDefinition CreateDefinition() => new()
        {
            Type = (UpgradeType)114,
            Name = Text.Of("Double fabrication", "Double Craft"),
            IconSource = (UpgradeType)13,
            BaseValue = 0f,
            CommonDelta = 0.05f,
            RareDelta = 0.10f,
            EpicDelta = 0.15f,
            LegendaryDelta = 0.25f,
            DefaultMaxValue = 0.6f,
            FormatHud = value => $"{value * 100f:0}%",
            FormatChoice = choice => $"{choice.baseValue * 100f:0}% -> {choice.resultValue * 100f:0}% {Text.Pick("de craft en double", "double craft chance")}"
        };
    }

    /// <summary>
    /// Pendant un achat du menu de fabrication, le premier GiveBuild est noté ; après l'achat,
    /// il est redonné une fois selon la chance de la perk.
    /// </summary>
    [HarmonyPatch(typeof(CraftMenu), nameof(CraftMenu.TryPurchase))]
    internal static class DoubleCraftScopePatch
    {
        /// <summary>
        /// These statics assume one purchase at a time on the main thread.
        /// </summary>
        internal static bool InPurchase;
        internal static BuildType Given;
        internal static int Quantity;

        private static void Prefix()
        {
            InPurchase = true;
            // Cleared at the start of each purchase so that a previous purchase's item is never
            // doubled.
            Given = BuildType.None;
        }

        private static void Postfix()
        {
            // Cleared before the extra GiveBuild below, so the prefix on GiveBuild will not record
            // the bonus itself.
            InPurchase = false;
            if (Given == BuildType.None || Game.Instance == null)
                return;
            var type = Given;
            var quantity = Quantity;
            Given = BuildType.None;
            Safe.Run("Double fabrication", () =>
            {
                // Random.value is in [0,1]; with a chance of 0.25 the item is given again about
                // one time in four.
                if (Random.value >= PerkPlugin.Definition.GetValue())
                    return;
                Game.Instance.player.GiveBuild(type, quantity);
                AudioManager.Play("ACCEPT", AudioManager.MixerTarget.SFX2D, 0.3f, 1.5f);
            });
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GiveBuild))]
    internal static class DoubleCraftGivePatch
    {
        private static void Prefix(BuildType buildType, int quantity)
        {
            // Only the first GiveBuild of a purchase is kept; later ones and calls outside a
            // purchase are ignored.
            if (!DoubleCraftScopePatch.InPurchase || DoubleCraftScopePatch.Given != BuildType.None)
                return;
            DoubleCraftScopePatch.Given = buildType;
            DoubleCraftScopePatch.Quantity = quantity;
        }
    }
}
