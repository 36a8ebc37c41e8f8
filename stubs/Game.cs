// Stand-in for the game's own classes that the patches change or call: upgrades offered at level
// up and their choice line, player stats HUD, craft menu, player, sounds. Not the game itself.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum UpgradeType
{
}

public enum BuildType
{
    None
}

public enum TemporaryUpgradeRarity
{
    Common,
    Rare,
    Epic,
    Legendary
}

public class TemporaryUpgradeScaling
{
    public UpgradeType upgradeType;
    public float commonDelta, rareDelta, epicDelta, legendaryDelta, maxValue;
}

public struct TemporaryUpgradeChoice
{
    public UpgradeType upgradeType;
    public TemporaryUpgradeRarity rarity;
    public float delta, baseValue, resultValue;
}

/// <summary>Upgrades offered at level up, and the choices the player took.</summary>
public class TemporaryUpgradeManager : MonoBehaviour
{
    public static TemporaryUpgradeManager Instance;
    public List<TemporaryUpgradeScaling> _temporaryScalings = new();
    private readonly List<TemporaryUpgradeChoice> _taken = new();

    public void Awake() => Instance = this;

    public float CalculateTemporaryDelta(UpgradeType upgradeType, TemporaryUpgradeRarity rarity)
    {
        var s = _temporaryScalings.Find(t => t.upgradeType == upgradeType);
        return s == null ? 0f : new[] { s.commonDelta, s.rareDelta, s.epicDelta, s.legendaryDelta }[(int)rarity];
    }

    public bool IsTemporaryUpgradeTypeUnlocked(UpgradeType upgradeType) =>
        _temporaryScalings.Exists(s => s.upgradeType == upgradeType);

    public TemporaryUpgradeChoice CreateChoice(UpgradeType upgradeType, TemporaryUpgradeRarity rarity)
    {
        var baseValue = UpgradeManager.GetValue(upgradeType);
        var delta = CalculateTemporaryDelta(upgradeType, rarity);
        return new TemporaryUpgradeChoice
        {
            upgradeType = upgradeType,
            rarity = rarity,
            delta = delta,
            baseValue = baseValue,
            resultValue = baseValue + delta
        };
    }

    /// <summary>The player takes the choice.</summary>
    public void TakeChoice(TemporaryUpgradeChoice choice) => _taken.Add(choice);

    public float ApplyToValue(UpgradeType type, float value)
    {
        foreach (var choice in _taken)
        {
            if (choice.upgradeType == type)
                value += choice.delta;
        }
        return value;
    }
}

/// <summary>Permanent upgrades: none bought here.</summary>
public static class UpgradeManager
{
    public static float GetValue(UpgradeType type) => 0f;
}

public class TemporaryUpgradeChoiceLine : MonoBehaviour
{
    public TemporaryUpgradeChoice choice;
    public TextMeshProUGUI titleText, valueText;
    public Image upgradeIcon;

    public void Init(TemporaryUpgradeChoice choice)
    {
        this.choice = choice;
        upgradeIcon.sprite = SpriteManager.Instance.GetTemporaryUpgradeIcon(choice.upgradeType, choice.rarity);
        RefreshLocalizedTexts();
    }

    public void RefreshLocalizedTexts()
    {
        titleText.text = choice.upgradeType.ToString();
        valueText.text = $"{choice.baseValue} -> {choice.resultValue}";
    }
}

public class SpriteManager
{
    public static SpriteManager Instance;

    public Sprite GetTemporaryUpgradeIcon(UpgradeType type, TemporaryUpgradeRarity rarity) =>
        new() { name = $"{(int)type}_{rarity}" };
}

public class PlayerStatsHUD : MonoBehaviour
{
    public static PlayerStatsHUD Instance;
    public StatLineUI playerStatPrefab;
    public Transform statsContainer;

    public void Refresh()
    {
        // The game's own stat lines are not stood in for.
    }
}

public class StatLineUI : MonoBehaviour
{
    public Sprite icon;
    public string text;
    public bool visible = true;

    public void Set(Sprite sprite, string text)
    {
        icon = sprite;
        this.text = text;
    }

    public void SetVisible(bool visible) => this.visible = visible;
}

public class CraftMenu : MonoBehaviour
{
    public bool TryPurchase(BuildType buildType, int quantity)
    {
        Game.Instance.player.GiveBuild(buildType, quantity);
        return true;
    }
}

public class Player
{
    public readonly Dictionary<BuildType, int> builds = new();

    public void GiveBuild(BuildType buildType, int quantity) =>
        builds[buildType] = builds.GetValueOrDefault(buildType) + quantity;
}

public class Game
{
    public static Game Instance;
    public Player player;
}

/// <summary>Keeps the names of the sounds played, in order.</summary>
public static class AudioManager
{
    public enum MixerTarget
    {
        SFX2D
    }

    public static readonly List<string> Played = new();

    public static void Play(string name, MixerTarget target, float volume, float pitch) => Played.Add(name);
}
