using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace SCTCommon;

/// <summary>
/// Texte en français et en anglais ; ToString donne celui de la langue du joueur.
/// </summary>
public sealed record Text(string Fr, string En)
{
    public static Text Of(string fr, string en) => new(fr, en);

    /// <summary>Français si la langue de l'interface est le français, sinon anglais.</summary>
    public static string Pick(string fr, string en) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? fr : en;

    public override string ToString() => Pick(Fr, En);
}

/// <summary>
/// Exécute le code d'un patch sans laisser une exception atteindre le jeu : l'erreur est journalisée.
/// </summary>
public static class Safe
{
    private static readonly ManualLogSource Log = Logger.CreateLogSource("SCT");

    public static void Run(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            Log.LogError($"{what} : erreur {e}");
        }
    }

    /// <summary>Résultat du prefix, ou true (la méthode du jeu s'exécute) s'il lève une exception.</summary>
    public static bool Prefix(string what, Func<bool> prefix)
    {
        try
        {
            return prefix();
        }
        catch (Exception e)
        {
            Log.LogError($"{what} : erreur {e}");
            return true;
        }
    }
}

/// <summary>
/// Aides pour les plugins BepInEx IL2CPP.
/// </summary>
public static class Il2CppUtil
{
    /// <summary>GUID du [BepInPlugin] du plugin.</summary>
    public static string Guid(BasePlugin plugin) => plugin.GetType().GetCustomAttribute<BepInPlugin>().GUID;
}

/// <summary>
/// Mode Vanilla commun aux mods SCT (sct.common.cfg) : les perks ne sont plus proposées et gardent leur valeur de base.
/// </summary>
public static class Vanilla
{
    public static readonly ConfigEntry<bool> Enabled =
        new ConfigFile(Path.Combine(Paths.ConfigPath, "sct.common.cfg"), true).Bind("General", "Vanilla", false,
            "Mode Vanilla : désactive les ajouts des mods SCT.");

    public static bool Active => Enabled.Value;
}
