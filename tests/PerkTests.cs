/*
 * Exercises the double-craft perk against the stubs. A static constructor loads the plug-in once
 * into a fresh temporary config folder and keeps what it logged. Each test gets a new instance
 * whose constructor resets the shared settings and makes a new manager, HUD and player the game's
 * instances. Tests then drive the game stubs (CreateChoice, TakeChoice, Refresh, TryPurchase,
 * GiveBuild) and read the outcome from the player's builds, the HUD container's children, a stub
 * choice line and captured console text. Tests run one at a time because patches and statics are
 * shared.
 */
using BepInEx;
using HarmonyLib;
using SCTCommon;
using SCTPerks;
using SCTPerks.DoubleCraft;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Xunit;
using static TemporaryUpgradeRarity;

// Harmony patches and the perk's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The perk is loaded once as BepInEx does, in a temporary config folder; each test plays a new game.
public class PerkTests
{
    private const UpgradeType Perk = (UpgradeType)114;
    private const BuildType Item = (BuildType)1;
    /// <summary>
    /// A new folder for each run, so the first Load finds no .cfg and writes the defaults that the
    /// first test reads back.
    /// </summary>
    private static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "sct-tests-" + Guid.NewGuid());
    private static readonly string PerkConfig = Path.Combine(ConfigFolder, "sct.perk.doublecraft.cfg");
    /// <summary>
    /// Console text written while the plug-in loaded, kept for the first test.
    /// </summary>
    private static readonly string LoadLog;

    private readonly TemporaryUpgradeManager _manager = new();
    private readonly Transform _stats = new();
    private readonly Player _player = new();

    /// <summary>
    /// Runs once before any test; ConfigPath must point at the temporary folder before Load,
    /// because the BasePlugin stub opens the plug-in's .cfg in its constructor.
    /// </summary>
    static PerkTests()
    {
        Paths.ConfigPath = ConfigFolder;
        LoadLog = Logged(() => new DoubleCraftPerk().Load());
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so this resets every static a test may change
    /// (settings, MinRarity, the purchase flag) and makes this test's manager, HUD and player the
    /// game's instances; Awake sets TemporaryUpgradeManager.Instance.
    /// </summary>
    public PerkTests()
    {
        PerkPlugin.Enabled.Value = true;
        PerkPlugin.MaxValue.Value = 0.6f;
        PerkPlugin.ShowInHud.Value = true;
        PerkPlugin.Definition.MinRarity = Common;
        Vanilla.Enabled.Value = false;
        DoubleCraftScopePatch.InPurchase = false;
        _manager.Awake();
        SpriteManager.Instance = new SpriteManager();
        PlayerStatsHUD.Instance = new PlayerStatsHUD { playerStatPrefab = new StatLineUI(), statsContainer = _stats };
        Game.Instance = new Game { player = _player };
    }

    [Fact]
    public void Load_BindsTheConfigAndRegistersThePerkOnAwake()
    {
        Assert.Contains("Perk Double fabrication chargée", LoadLog);
        var config = File.ReadAllText(PerkConfig);
        foreach (var line in new[] { "Enabled = True", "MaxValue = 0.6", "ShowInHud = True", "Common = 0.05", "Rare = 0.1", "Epic = 0.15", "Legendary = 0.25" })
            Assert.Contains(line, config);
        // The stub's Awake only sets Instance, so this scaling comes from the perk; the five
        // values are the config defaults checked above.
        var s = Assert.Single(_manager._temporaryScalings, s => s.upgradeType == Perk);
        Assert.Equal((0.05f, 0.1f, 0.15f, 0.25f, 0.6f), (s.commonDelta, s.rareDelta, s.epicDelta, s.legendaryDelta, s.maxValue));
    }

    [Fact]
    public void Offered_OnceAndWithTheGainOfItsRarity()
    {
        // A second Awake on the same manager must not add a second scaling.
        _manager.Awake();
        Assert.Single(_manager._temporaryScalings);
        Assert.True(Offered);
        Assert.Equal(0.15f, _manager.CreateChoice(Perk, Epic).delta);
    }

    [Fact]
    public void ChoiceLine_ShowsTitleAndValueInThePlayersLanguageAndThePerksIcon()
    {
        // The texts follow CurrentUICulture: en-US gives the English pair, fr-FR the French one.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        var line = ChoiceLine(Rare);
        Assert.Equal(("Double Craft", "0% -> 10% double craft chance"), (line.titleText.text, line.valueText.text));
        // A stub sprite has a texture only when made by Sprite.Create, so a width of 32 shows the
        // perk's own icon and not the game's.
        Assert.Equal(32, line.upgradeIcon.sprite.texture.width);
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("fr-FR");
        line = ChoiceLine(Rare);
        Assert.Equal(("Double fabrication", "0% -> 10% de craft en double"), (line.titleText.text, line.valueText.text));
    }

    [Fact]
    public void Value_IsTheGainsTakenCapped()
    {
        Take(Rare);
        Take(Legendary);
        // Rare 0.1 plus Legendary 0.25 gives 0.35, compared to five decimals because of float
        // sums; two more Legendary gains make 0.85, read back as the 0.6 cap.
        Assert.Equal(0.35f, Value, 5);
        Take(Legendary);
        Take(Legendary);
        Assert.Equal(0.6f, Value);
    }

    [Fact]
    public void Hud_LineFollowsTheValueAndHidesWhenDisabled()
    {
        Take(Rare);
        RefreshHud();
        // Later refreshes must update this same line object rather than add another.
        var line = Assert.IsType<StatLineUI>(Assert.Single(_stats.children));
        Assert.Equal(("10%", true), (line.text, line.visible));
        Take(Legendary);
        RefreshHud();
        Assert.Equal("35%", line.text);
        PerkPlugin.Enabled.Value = false;
        RefreshHud();
        Assert.False(line.visible);
    }

    [Fact]
    public void DoubleCraft_GivesThePurchaseAgainWithTheAcceptSound()
    {
        // MaxValue 0 means no cap (see the cap test), so a gain of 1 makes the double certain: 2
        // bought, 4 held, and one accept sound.
        PerkPlugin.MaxValue.Value = 0f;
        TakeGain(1f);
        AudioManager.Played.Clear();
        new CraftMenu().TryPurchase(Item, 2);
        Assert.Equal(4, _player.builds[Item]);
        Assert.Equal(new[] { "ACCEPT" }, AudioManager.Played);
    }

    [Fact]
    public void Vanilla_StopsOfferingAndReadsTheBase()
    {
        Take(Rare);
        Vanilla.Enabled.Value = true;
        Assert.False(Offered);
        // With Vanilla on, the taken Rare gain no longer counts and the value is the permanent
        // base, which is 0 in the UpgradeManager stub.
        Assert.Equal(0f, Value);
    }

    [Fact]
    public void Settings_WrittenInTheCfgAreWhatTheNextLoadGives()
    {
        try
        {
            // Hand-set values in the two sections the plug-in writes; Reload is needed because the
            // ConfigFile stub reads values only when it is created.
            File.WriteAllText(PerkConfig, "[Perk]\nEnabled = false\nMaxValue = 0.3\nShowInHud = false\n\n[Rarete]\nRare = 0.2\n");
            Reload();
            var manager = new TemporaryUpgradeManager();
            manager.Awake();
            var scaling = manager._temporaryScalings[0];
            Assert.Equal((false, false, 0.2f, 0.3f), (manager.IsTemporaryUpgradeTypeUnlocked(Perk), PerkPlugin.ShowInHud.Value, scaling.rareDelta, scaling.maxValue));
        }
        finally
        {
            // Deleting the file and loading again restores the default settings for the other
            // tests.
            File.Delete(PerkConfig);
            Reload();
        }
    }

    [Fact]
    public void MinRarity_ReadsLowerRaritiesAsItAndRaisesAChoiceCapped()
    {
        // With MinRarity Epic, a Common delta reads as Epic's 0.15; after a 0.55 gain, a Rare
        // choice becomes Epic, and 0.55 + 0.15 = 0.70 is capped to 0.6.
        PerkPlugin.Definition.MinRarity = Epic;
        Assert.Equal(0.15f, _manager.CalculateTemporaryDelta(Perk, Common));
        TakeGain(0.55f);
        var choice = _manager.CreateChoice(Perk, Rare);
        Assert.Equal((Epic, 0.15f, 0.6f), (choice.rarity, choice.delta, choice.resultValue));
    }

    [Fact]
    public void Cap_ReachedByAFloatSumJustBelowStopsTheOfferAndZeroMeansNone()
    {
        // Twenty gains of 0.03 add up to 0.5999999 in float.
        for (var i = 0; i < 20; i++)
            TakeGain(0.03f);
        // 0.5999999 counts as the 0.6 cap reached, so the perk is no longer offered and the line
        // shows 60% on both sides.
        Assert.False(Offered);
        Assert.StartsWith("60% -> 60% ", ChoiceLine(Rare).valueText.text);
        // With MaxValue 0 nothing caps: 0.5999999 + 0.25 reads as 0.85.
        PerkPlugin.MaxValue.Value = 0f;
        Take(Legendary);
        Assert.Equal(0.85f, Value, 5);
    }

    [Fact]
    public void Value_CountsAResidueOfACentOrLessAsNone()
    {
        // A total of 0.01 reads back as 0.
        TakeGain(0.01f);
        Assert.Equal(0f, Value);
    }

    [Fact]
    public void Errors_AreLoggedAndTheGameGoesOn()
    {
        // Keeps the shared delta, definition and HUD formatter so the finally block can put them
        // back for later tests.
        var rare = PerkPlugin.Deltas[Rare];
        var definition = PerkPlugin.Definition;
        var formatHud = definition.FormatHud;
        try
        {
            // A gain that can't be read lets the game's own method answer from the scalings.
            _manager._temporaryScalings[0].rareDelta = 0.42f;
            PerkPlugin.Deltas[Rare] = null;
            Assert.Equal(0.42f, _manager.CalculateTemporaryDelta(Perk, Rare));

            TakeGain(0.5f);
            // A throwing formatter and then a null Definition make the HUD step and the purchase
            // step fail; both errors must reach the log, and the purchase still gives exactly one
            // item despite the 0.5 gain.
            definition.FormatHud = _ => throw new InvalidOperationException();
            var log = Logged(RefreshHud);
            PerkPlugin.Definition = null;
            log += Logged(() => new CraftMenu().TryPurchase(Item, 1));
            Assert.Contains("Perk Double fabrication stats : erreur", log);
            Assert.Contains("Double fabrication : erreur", log);
            Assert.Equal(1, _player.builds[Item]);
        }
        finally
        {
            PerkPlugin.Deltas[Rare] = rare;
            PerkPlugin.Definition = definition;
            definition.FormatHud = formatHud;
        }
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void PngLoader_UndoesEachRowFilterBottomRowFirst(int channels)
    {
        // Rows of three pixels: filter type, then each pixel's value, the same in every channel.
        byte[][] filtered = [[0, 10, 20, 30], [1, 5, 7, 250], [2, 2, 2, 1], [3, 3, 4, 5], [4, 14, 249, 3]];
        // The Paeth row takes its predictor from above, then from the left, then from above left.
        byte[][] decoded = [[10, 20, 30], [5, 12, 6], [7, 14, 7], [6, 14, 15], [20, 13, 17]];
        // The IDAT payload is each row's filter byte followed by each value repeated once per
        // channel, zlib-compressed; in the Sub row, 5, then 7+5 = 12, then 250+12 = 262, which
        // wraps to 6.
        var idat = new MemoryStream();
        using (var zlib = new ZLibStream(idat, CompressionLevel.Fastest, true))
            zlib.Write(filtered.SelectMany(r => r.Take(1).Concat(r.Skip(1).SelectMany(v => Enumerable.Repeat(v, channels)))).ToArray());

        // Signature, then IHDR for width 3, height 5, depth 8 and colour type 6 (RGBA) or 2 (RGB),
        // then IDAT and an empty IEND.
        var texture = PngLoader.LoadTexture([137, 80, 78, 71, 13, 10, 26, 10,
            .. Chunk("IHDR", [0, 0, 0, 3, 0, 0, 0, 5, 8, (byte)(channels == 4 ? 6 : 2), 0, 0, 0]), .. Chunk("IDAT", idat.ToArray()), .. Chunk("IEND", [])]);

        Assert.Equal((3, 5), (texture.width, texture.height));
        // Expected pixels are the decoded rows bottom first, grey in RGB, with alpha equal to the
        // value for RGBA and 255 for RGB; the last Paeth pixel has a=13, b=15, c=14, so p=14, c is
        // nearest, and 3+14 = 17.
        Assert.Equal(decoded.Reverse().SelectMany(r => r.SelectMany(v => new[] { v, v, v, channels == 4 ? v : (byte)255 })),
            texture.GetRawTextureData());
    }

    [Fact]
    public void Icons_NotPngThrowsAndTheLineTakesTheGamesIcon()
    {
        try
        {
            // The test assembly is passed where the perk's assembly is expected; the load must log
            // the loader's invalid-PNG message instead of throwing.
            var log = Logged(() => PerkIcons.Load(typeof(PerkTests).Assembly, PerkPlugin.PerkLog));
            Assert.Contains("Icônes de perk non chargées (PNG invalide)", log);
            // The stub names a sprite after the type number and rarity it was asked for, so this
            // name shows that the game's icon lookup answered.
            Assert.Equal("13_Rare", ChoiceLine(Rare).upgradeIcon.sprite.name);
        }
        finally
        {
            // Loads the perk's own icons again so later tests see them.
            PerkIcons.Load(typeof(DoubleCraftPerk).Assembly, PerkPlugin.PerkLog);
        }
    }

    [Fact]
    public void Hud_NoLineBeforeTheTakeHiddenWhenOffAndOnePerHud()
    {
        // No stat line is made before any gain is taken.
        RefreshHud();
        Assert.Empty(_stats.children);
        Take(Rare);
        RefreshHud();
        PerkPlugin.ShowInHud.Value = false;
        RefreshHud();
        Assert.False(Assert.IsType<StatLineUI>(Assert.Single(_stats.children)).visible);
        PerkPlugin.ShowInHud.Value = true;
        var stats = new Transform();
        // A second HUD with its own container gets its own line.
        new PlayerStatsHUD { playerStatPrefab = new StatLineUI(), statsContainer = stats }.Refresh();
        Assert.Single(stats.children);
    }

    [Fact]
    public void DoubleCraft_NeverAtChanceZeroAndOnlyTheFirstItemOfAPurchase()
    {
        // With no gain taken the chance is zero, so fifty purchases give exactly fifty items.
        for (var i = 0; i < 50; i++)
            new CraftMenu().TryPurchase(Item, 1);
        Assert.Equal(50, _player.builds[Item]);
        // Outside a purchase, GiveBuild leaves Given unset.
        _player.GiveBuild(Item, 1);
        Assert.Equal(BuildType.None, DoubleCraftScopePatch.Given);
        DoubleCraftScopePatch.InPurchase = true;
        // Inside a purchase, the first GiveBuild is recorded, and the later one for another item
        // does not replace it.
        _player.GiveBuild(Item, 2);
        _player.GiveBuild((BuildType)2, 3);
        Assert.Equal((Item, 2), (DoubleCraftScopePatch.Given, DoubleCraftScopePatch.Quantity));
    }

    private static float Value => PerkPlugin.Definition.GetValue();

    private bool Offered => _manager.IsTemporaryUpgradeTypeUnlocked(Perk);

    private static void RefreshHud() => PlayerStatsHUD.Instance.Refresh();

    private void Take(TemporaryUpgradeRarity rarity) => _manager.TakeChoice(_manager.CreateChoice(Perk, rarity));

    /// <summary>
    /// A choice with only the type and delta set, used to reach exact totals that no rarity gives.
    /// </summary>
    private void TakeGain(float delta) => _manager.TakeChoice(new TemporaryUpgradeChoice { upgradeType = Perk, delta = delta });

    private TemporaryUpgradeChoiceLine ChoiceLine(TemporaryUpgradeRarity rarity)
    {
        var line = new TemporaryUpgradeChoiceLine { titleText = new(), valueText = new(), upgradeIcon = new() };
        line.Init(_manager.CreateChoice(Perk, rarity));
        return line;
    }

    private static void Reload()
    {
        // Removes every patch made under this Harmony id, then loads again; the new plug-in's
        // ConfigFile reads the .cfg anew.
        new Harmony("sct.perk.doublecraft").UnpatchAll("sct.perk.doublecraft");
        new DoubleCraftPerk().Load();
    }

    /// <summary>
    /// Sends console output, where the logging stub writes, to a string and returns what the action
    /// wrote.
    /// </summary>
    private static string Logged(Action action)
    {
        var log = new StringWriter();
        Console.SetOut(log);
        action();
        return log.ToString();
    }

    // The CRC is left at zero: the loader does not check it.
    private static byte[] Chunk(string type, byte[] data) => [0, 0, 0, (byte)data.Length, .. type.Select(c => (byte)c), .. data, 0, 0, 0, 0];
}
