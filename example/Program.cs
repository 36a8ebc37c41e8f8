// The start: does BepInEx's part (create the perk, call Load) and the game's part (the stand-ins
// that the patches touch), then the player takes the perk choices named on the command line
// (Common, Rare, Epic, Legendary) and makes 100 purchases.
using SCTPerks.DoubleCraft;
using System;
using UnityEngine;
using UnityEngine.UI;

var perk = new DoubleCraftPerk();
perk.Load();

var manager = new TemporaryUpgradeManager();
manager.Awake();
SpriteManager.Instance = new SpriteManager();
var stats = new Transform();
PlayerStatsHUD.Instance = new PlayerStatsHUD { playerStatPrefab = new StatLineUI(), statsContainer = stats };
Game.Instance = new Game { player = new Player() };

foreach (var arg in args)
{
    var rarity = Enum.Parse<TemporaryUpgradeRarity>(arg, true);
    if (!manager.IsTemporaryUpgradeTypeUnlocked(perk.PerkType))
    {
        Console.WriteLine($"{rarity}: {perk.PerkName} is not offered");
        continue;
    }
    var choice = manager.CreateChoice(perk.PerkType, rarity);
    var line = new TemporaryUpgradeChoiceLine { titleText = new(), valueText = new(), upgradeIcon = new Image() };
    line.Init(choice);
    var icon = line.upgradeIcon.sprite;
    Console.WriteLine($"{choice.rarity}: \"{line.titleText.text}\" \"{line.valueText.text}\" icon: "
        + (icon.texture != null ? $"the perk's own, {icon.texture.width}x{icon.texture.height}" : $"the game's {icon.name}"));
    manager.TakeChoice(choice);
    PlayerStatsHUD.Instance.Refresh();
    foreach (StatLineUI stat in stats.children)
        Console.WriteLine($"  HUD {stat.name}: {stat.text} ({(stat.visible ? "shown" : "hidden")})");
}

var menu = new CraftMenu();
var item = (BuildType)1;
for (var i = 0; i < 100; i++)
    menu.TryPurchase(item, 1);
Console.WriteLine($"100 purchases of item {item}: the player holds {Game.Instance.player.builds[item]}");
