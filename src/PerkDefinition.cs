using SCTCommon;
using System;

namespace SCTPerks;

/// <summary>
/// Description d'une perk : type d'upgrade, nom, icône empruntée, valeur de base, gain par rareté,
/// plafond par défaut et libellés (HUD, choix de level up).
/// </summary>
public class PerkDefinition
{
    public UpgradeType Type { get; set; }
    public UpgradeType IconSource { get; set; }
    public Text Name { get; set; }
    public float BaseValue { get; set; }
    public float CommonDelta { get; set; }
    public float RareDelta { get; set; }
    public float EpicDelta { get; set; }
    public float LegendaryDelta { get; set; }
    public float DefaultMaxValue { get; set; }
    public TemporaryUpgradeRarity MinRarity { get; set; } = TemporaryUpgradeRarity.Common;

    /// <summary>Texte de la ligne du HUD pour une valeur ; null : pas de ligne.</summary>
    public Func<float, string> FormatHud { get; set; }

    public Func<TemporaryUpgradeChoice, string> FormatChoice { get; set; }

    /// <summary>Valeur actuelle telle que le jeu la lit (passe par PerkValuePatch).</summary>
    public float GetValue() => UpgradeManager.GetValue(Type);
}
