using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The game's start, once per test process (Harmony patches are process-wide): as the example plays
// it, but with a fallback of the game's own and the Arabic font loaded only after a few scenes.
public class Host
{
    public const string ArabicName = "\u0627\u0644\u0639\u0631\u0628\u064a\u0629";
    public static readonly string Prefs = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
    public readonly string Log;
    public readonly Font Plain;
    public readonly Menu Menu;

    public Host()
    {
        File.Delete(Prefs);
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        Plain = new Font("Arial", Menu.Latin, true);
        TMP_Settings.fallbackFontAssets.Add(new TMP_FontAsset { name = "Game SDF" });
        LocalizationManager.Languages.Add("English");
        LocalizationManager.Languages.Add(ArabicName);
        Chainloader.LoadPlugins(Assembly.Load("DalvoNex"));
        for (int i = 0; i < 4; i++) SceneManager.LoadScene("MainMenu");
        new Font("NotoSemiCondensedRussianBold", Menu.ArabicForms, true);
        SceneManager.LoadScene("World");
        SceneManager.LoadScene("MainMenu");
        Console.SetOut(console);
        Log = log.ToString();
        Menu = new Menu(Plain);
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<Host> { }
