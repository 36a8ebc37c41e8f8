using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SCTCommon;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SCTPerks;

/// <summary>
/// Base commune des plugins de perk SCT.
/// Une perk = une valeur cumulée augmentée chaque fois que le joueur prend la perk (jusqu'à maxValue) :
/// - ajout dans la liste des upgrades (TemporaryUpgradeManager),
/// - icônes embarquées,
/// - ligne de stats du joueur dans le HUD dès que la perk est prise,
/// - gain par rareté et libellé (choix de level up),
/// - désactivée en mode Vanilla.
/// Les classes abstraites ne sont pas chargées par BepInEx : chaque perk ajoute son [BepInPlugin].
/// </summary>
public abstract class PerkPlugin : BasePlugin
{
    /// <summary>
    /// Set once in Load and read by every patch below; with one static field per plugin type, a
    /// second perk deriving from this class would overwrite it.
    /// </summary>
    internal static PerkDefinition Definition;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> MaxValue;
    internal static ConfigEntry<bool> ShowInHud;
    internal static readonly Dictionary<TemporaryUpgradeRarity, ConfigEntry<float>> Deltas = new();

    internal static ConfigFile PerkConfig;
    internal static ManualLogSource PerkLog;

    internal abstract PerkDefinition CreateDefinition();

    public UpgradeType PerkType => Definition.Type;

    public string PerkName => Definition.Name.ToString();

    protected virtual void BindConfig()
    {
    }

    public override void Load()
    {
        Definition = CreateDefinition();
        PerkConfig = Config;
        PerkLog = Log;
        var fr = Definition.Name.Fr;

        Enabled = Config.Bind("Perk", "Enabled", true, $"Ajoute la perk {fr} aux choix de level up.");
        MaxValue = Config.Bind("Perk", "MaxValue", Definition.DefaultMaxValue,
            "Plafond de la valeur cumulée (0 = pas de plafond). Plafond atteint : la perk n'est plus proposée.");
        if (Definition.FormatHud != null)
        {
            ShowInHud = Config.Bind("Perk", "ShowInHud", true,
                "Affiche le bonus cumulé dans la liste des stats (à gauche de l'écran) dès que la perk est prise.");
        }

        // Indexed by (int)rarity, so this array must stay in enum order Common, Rare, Epic,
        // Legendary.
        var deltas = new[] { Definition.CommonDelta, Definition.RareDelta, Definition.EpicDelta, Definition.LegendaryDelta };
        foreach (TemporaryUpgradeRarity rarity in Enum.GetValues(typeof(TemporaryUpgradeRarity)))
        {
            // Rarities below MinRarity get no config entry; GetDelta maps them up to MinRarity
            // instead.
            if (rarity < Definition.MinRarity)
                continue;
            Deltas[rarity] = Config.Bind("Rarete", rarity.ToString(), deltas[(int)rarity], $"Gain par perk {rarity}.");
        }

        BindConfig();
        PerkIcons.Load(GetType().Assembly, Log);
        // Patches only the concrete perk's assembly, so the patch classes must ship in the same
        // assembly as the plugin that loads them.
        new Harmony(Il2CppUtil.Guid(this)).PatchAll(GetType().Assembly);
        Log.LogInfo($"Perk {fr} chargée");
    }

    internal static float GetDelta(TemporaryUpgradeRarity rarity)
    {
        // A rarity below the minimum is read as the minimum, so a low-rarity roll still gives the
        // minimum gain.
        if (rarity < Definition.MinRarity)
            rarity = Definition.MinRarity;
        // Returns 0 when no entry was bound for this rarity.
        return Deltas.TryGetValue(rarity, out var entry) ? entry.Value : 0f;
    }

    internal static float Cap(float value)
    {
        // A cap of 0 or below means no cap. With a cap of 0.6, Cap(0.75) gives 0.6 and Cap(0.4)
        // stays 0.4.
        return MaxValue.Value > 0f ? Mathf.Min(value, MaxValue.Value) : value;
    }

    /// <summary>
    /// The 0.0001 slack lets a float sum such as 0.03 added twenty times (0.5999999) count as reaching 0.6.
    /// </summary>
    internal static bool IsCapped => MaxValue.Value > 0f && Definition.GetValue() >= MaxValue.Value - 0.0001f;
}

/// <summary>
/// Icônes de la perk (PNG embarqués dans le .dll sous icons/), pour chaque rareté,
/// sinon icône neutre (icon.png), sinon icône empruntée au jeu.
/// </summary>
internal static class PerkIcons
{
    private static readonly Dictionary<TemporaryUpgradeRarity, Sprite> Sprites = new();
    private static Sprite _default;

    public static void Load(System.Reflection.Assembly assembly, ManualLogSource log)
    {
        // A broken resource only costs the icons; Get then falls back to the game's icon.
        try
        {
            // A missing resource returns null here instead of throwing, so every image is
            // optional.
            _default = LoadSprite(assembly, "icons/icon.png");
            foreach (TemporaryUpgradeRarity rarity in Enum.GetValues(typeof(TemporaryUpgradeRarity)))
            {
                var sprite = LoadSprite(assembly, $"icons/icon_{rarity.ToString().ToLowerInvariant()}.png");
                if (sprite != null)
                    Sprites[rarity] = sprite;
            }
        }
        catch (Exception e)
        {
            log.LogWarning($"Icônes de perk non chargées ({e.Message}) : icône empruntée utilisée");
        }
    }

    public static Sprite Get(TemporaryUpgradeRarity rarity)
    {
        if (Sprites.TryGetValue(rarity, out var sprite))
            return sprite;
        // Icône neutre embarquée, sinon icône empruntée de même rareté.
        if (_default != null)
            return _default;
        // Final fallback: the game icon of IconSource at the same rarity, or null before
        // SpriteManager exists.
        return SpriteManager.Instance != null
            ? SpriteManager.Instance.GetTemporaryUpgradeIcon(PerkPlugin.Definition.IconSource, rarity)
            : null;
    }

    private static Sprite LoadSprite(System.Reflection.Assembly assembly, string resource)
    {
        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream == null)
            return null;
        var data = new byte[stream.Length];
        // A single Read is trusted to fill the whole buffer.
        stream.Read(data, 0, data.Length);
        var texture = PngLoader.LoadTexture(data);
        // HideAndDontSave keeps the texture and sprite alive across scene loads, since they are
        // built once at plugin load.
        texture.hideFlags = HideFlags.HideAndDontSave;
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}

/// <summary>
/// Ligne de stats du joueur : copie du prefab de ligne du HUD, placée dans le conteneur des stats,
/// avec l'icône et la valeur de la perk. Recréée quand l'objet HUD change.
/// </summary>
[HarmonyPatch(typeof(PlayerStatsHUD), nameof(PlayerStatsHUD.Refresh))]
internal static class PerkHudPatch
{
    private static StatLineUI _line;
    private static int _hudId;

    /// <summary>
    /// Safe.Run keeps an exception in this postfix from breaking the game's own HUD refresh.
    /// </summary>
    private static void Postfix(PlayerStatsHUD __instance)
    {
        Safe.Run($"Perk {PerkPlugin.Definition.Name.Fr} stats", () => Refresh(__instance));
    }

    /// <summary>Rafraîchit la ligne du HUD courant.</summary>
    internal static void Refresh()
    {
        if (PlayerStatsHUD.Instance != null)
            Safe.Run($"Perk {PerkPlugin.Definition.Name.Fr} stats", () => Refresh(PlayerStatsHUD.Instance));
    }

    private static void Refresh(PlayerStatsHUD hud)
    {
        var def = PerkPlugin.Definition;
        if (def.FormatHud == null || hud.playerStatPrefab == null)
            return;
        var value = def.GetValue();
        // The line shows only once the value rises above the base, so an untaken perk adds no
        // line; 0.0001 absorbs float noise.
        var visible = PerkPlugin.Enabled.Value && PerkPlugin.ShowInHud.Value && value > def.BaseValue + 0.0001f;

        // Recréer la ligne quand l'objet HUD change.
        var hudId = hud.GetInstanceID();
        // A new HUD object (for example after a scene change) leaves _line pointing at a destroyed
        // copy, so it is rebuilt.
        if (_line == null || _hudId != hudId)
        {
            // Nothing is instantiated until there is something to show.
            if (!visible)
                return;
            var parent = hud.statsContainer != null ? hud.statsContainer : hud.transform;
            _line = UnityEngine.Object.Instantiate(hud.playerStatPrefab, parent);
            // The name holds the perk type number so that several perks' lines stay distinct.
            _line.name = $"PlayerStat_SCT_{(int)def.Type}";
            _hudId = hudId;
        }

        if (visible)
            _line.Set(PerkIcons.Get(def.MinRarity), def.FormatHud(value));
        _line.SetVisible(visible);
    }
}

/// <summary>
/// Ajoute la perk aux scalings de TemporaryUpgradeManager à son réveil (une seule fois).
/// </summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.Awake))]
internal static class PerkRegisterPatch
{
    private static void Postfix(TemporaryUpgradeManager __instance)
    {
        Safe.Run($"Perk {PerkPlugin.Definition.Name.Fr} ajout", () => Register(__instance));
    }

    private static void Register(TemporaryUpgradeManager manager)
    {
        var scalings = manager._temporaryScalings;
        // Awake may run more than once; the scan keeps the perk from being added twice.
        for (var i = 0; i < scalings.Count; i++)
        {
            if (scalings[i].upgradeType == PerkPlugin.Definition.Type)
                return;
        }
        scalings.Add(new TemporaryUpgradeScaling
        {
            upgradeType = PerkPlugin.Definition.Type,
            commonDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Common),
            rareDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Rare),
            epicDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Epic),
            legendaryDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Legendary),
            maxValue = PerkPlugin.MaxValue.Value
        });
    }
}

/// <summary>
/// Valeur du gain par rareté prise dans la perk.
/// </summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.CalculateTemporaryDelta))]
internal static class PerkDeltaPatch
{
    private static bool Prefix(UpgradeType upgradeType, TemporaryUpgradeRarity rarity, ref float __result)
    {
        if (upgradeType != PerkPlugin.Definition.Type)
            return true;
        var delta = 0f;
        // The lambda returns false and so does the result when it runs cleanly, which skips the
        // original method; if it throws, the original runs.
        var ok = Safe.Prefix($"Perk {PerkPlugin.Definition.Name.Fr} valeur", () =>
        {
            delta = PerkPlugin.GetDelta(rarity);
            return false;
        });
        // __result is only set when the original is skipped.
        if (!ok)
            __result = delta;
        return ok;
    }
}

/// <summary>
/// Débloque la perk pour les choix de level up (activée, non plafonnée, hors mode Vanilla).
/// </summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.IsTemporaryUpgradeTypeUnlocked))]
internal static class PerkUnlockPatch
{
    private static void Postfix(UpgradeType upgradeType, ref bool __result)
    {
        if (upgradeType == PerkPlugin.Definition.Type)
            __result = PerkPlugin.Enabled.Value && !PerkPlugin.IsCapped && !Vanilla.Active;
    }
}

/// <summary>
/// Force la rareté minimum d'un choix de level up et recalcule la valeur finale cumulée en conséquence,
/// plafonnée à maxValue cumulé.
/// </summary>
[HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.CreateChoice))]
internal static class PerkMinRarityPatch
{
    private static void Postfix(ref TemporaryUpgradeChoice __result)
    {
        // Only choices of this perk below the minimum rarity are rewritten.
        if (__result.upgradeType != PerkPlugin.Definition.Type || __result.rarity >= PerkPlugin.Definition.MinRarity)
            return;
        __result.rarity = PerkPlugin.Definition.MinRarity;
        __result.delta = PerkPlugin.GetDelta(__result.rarity);
        // baseValue 0.55 plus a 0.10 Rare gain gives 0.65, capped to 0.6.
        __result.resultValue = PerkPlugin.Cap(__result.baseValue + __result.delta);
    }
}

/// <summary>
/// Valeur cumulée lue = valeur de base + gains des choix pris, plafonnée.
/// </summary>
[HarmonyPatch(typeof(UpgradeManager), nameof(UpgradeManager.GetValue))]
internal static class PerkValuePatch
{
    private static void Postfix(UpgradeType type, ref float __result)
    {
        if (type != PerkPlugin.Definition.Type)
            return;
        // In vanilla mode the taken gains are ignored and the base value is reported.
        if (Vanilla.Active)
        {
            __result = PerkPlugin.Definition.BaseValue;
            return;
        }
        var cumulative = 0f;
        if (TemporaryUpgradeManager.Instance != null)
        {
            // Applying to 0 returns only the sum of the gains taken; negatives are clamped.
            cumulative = Mathf.Max(0f, TemporaryUpgradeManager.Instance.ApplyToValue(type, 0f));
            // A residue of 0.01 or less is counted as none.
            if (cumulative <= 0.01f)
                cumulative = 0f;
        }
        __result = PerkPlugin.Cap(PerkPlugin.Definition.BaseValue + cumulative);
    }
}

/// <summary>
/// Titre de la perk traduit et valeur du choix, plafonnée.
/// </summary>
[HarmonyPatch(typeof(TemporaryUpgradeChoiceLine), nameof(TemporaryUpgradeChoiceLine.RefreshLocalizedTexts))]
internal static class PerkTitlePatch
{
    private static void Postfix(TemporaryUpgradeChoiceLine __instance)
    {
        var choice = __instance.choice;
        if (choice.upgradeType != PerkPlugin.Definition.Type)
            return;
        if (__instance.titleText != null)
            __instance.titleText.text = PerkPlugin.Definition.Name.ToString();
        if (__instance.valueText != null)
            __instance.valueText.text = FormatCapped(choice);
    }

    internal static string FormatCapped(TemporaryUpgradeChoice choice)
    {
        // This caps a local copy of the choice for display only.
        choice.resultValue = PerkPlugin.Cap(choice.resultValue);
        return PerkPlugin.Definition.FormatChoice(choice);
    }
}

/// <summary>
/// Icône de la perk selon la rareté et valeur plafonnée dans la ligne de choix de level up.
/// </summary>
[HarmonyPatch(typeof(TemporaryUpgradeChoiceLine), nameof(TemporaryUpgradeChoiceLine.Init))]
internal static class PerkLinePatch
{
    private static void Postfix(TemporaryUpgradeChoiceLine __instance)
    {
        var choice = __instance.choice;
        if (choice.upgradeType != PerkPlugin.Definition.Type)
            return;
        if (__instance.upgradeIcon != null)
            __instance.upgradeIcon.sprite = PerkIcons.Get(choice.rarity);
        if (__instance.valueText != null)
            __instance.valueText.text = PerkTitlePatch.FormatCapped(choice);
    }
}
