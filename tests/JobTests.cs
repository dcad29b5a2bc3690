/*
 * Drives the DalvoNex plugin end to end through the shared Host fixture: each test sets text on a
 * main menu component, then reads back TMP's backing characters, the glyph columns of its mesh, or
 * the lines a legacy Text draws. The fixture, its menu, the plugin's patches and the current
 * language are shared by every test in the collection. Any test that switches the language to
 * English, or changes a font or an alignment, puts it back in a finally block or at its end so
 * that other tests still see Arabic.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DalvoNex;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// One test a job, through the plugin as the host loads it.
[Collection("host")]
public class JobTests
{
    const string Privacy = "\u0641\u062a\u062d \u0635\u0641\u062d\u0629 \u062e\u0635\u0648\u0635\u064a\u0629 \u0627\u0644\u0628\u064a\u0627\u0646\u0627\u062a";
    readonly Host host;
    readonly Menu menu;

    public JobTests(Host host)
    {
        this.host = host;
        menu = host.Menu;
    }

    /// <summary>
    /// Forces a rebuild so the text is copied into the backing array and laid out, then returns the
    /// characters TMP would render, which is where the plugin's shaping shows.
    /// </summary>
    static string Backing(TMP_Text t)
    {
        t.ForceMeshUpdate();
        return new string(t.textInfo.characterInfo.Select(c => c.character).ToArray());
    }

    [Fact]
    public void Load_LogsAndPatches()
    {
        // The load message is in the console output the host captured. Setting a label's text then
        // has to come out shaped: four input letters become three backing characters.
        Assert.Contains("[Info:DalvoNex Arabic] DalvoNex Arabic loaded", host.Log);
        menu.Label.text = "\u0633\u0644\u0627\u0645";
        Assert.Equal("\uFEB3\uFEFC\uFEE1", Backing(menu.Label));
    }

    [Fact]
    public void FirstStart_SetsArabicOnce()
    {
        Assert.Equal(Host.ArabicName, LocalizationManager.CurrentLanguage);
        Assert.Contains("DalvoNex_ArabicDefault\t1", File.ReadAllText(Host.Prefs));
        LocalizationManager.CurrentLanguage = "English";
        try
        {
            // The prefs file was deleted before the host started, so the saved flag marks this
            // run's first start. A later scene load must not force Arabic again, so a choice of
            // English survives.
            SceneManager.LoadScene("MainMenu");
            Assert.Equal("English", LocalizationManager.CurrentLanguage);
        }
        finally { LocalizationManager.CurrentLanguage = Host.ArabicName; }
    }

    [Fact]
    public void ArabicFont_FoundOnALaterScene_FallbackFirstOnce()
    {
        // The host loads MainMenu four times before the Arabic font exists, yet exactly three
        // warnings are expected. The font is reported once it has been created.
        Assert.Equal(3, Regex.Matches(host.Log, @"\[Warning:DalvoNex Arabic\] arabic font not found").Count);
        Assert.Contains("arabic font: NotoSemiCondensedRussianBold", host.Log);
        // The Arabic fallback must sit ahead of the game's own fallback and be listed once,
        // although more scenes loaded after it was found.
        Assert.Equal(new[] { "TareebArabic SDF", "Game SDF" }, TMP_Settings.fallbackFontAssets.Select(f => f.name));
    }

    [Fact]
    public void ExtraStrings_OnlyWhileArabic()
    {
        // While Arabic is current, the uppercase string is replaced by its Arabic text on the
        // legacy Text, and the TMP label's mixed-case form is translated and shaped.
        menu.Legacy.text = "OPEN DATA PRIVACY PAGE";
        Assert.Equal(Privacy, menu.Legacy.text);
        menu.Label.text = "Open data privacy page";
        Assert.Equal(Arabic.Shape(Privacy), Backing(menu.Label));
        menu.Legacy.text = "Version 1.0";
        // The value read back is written again, and the credit must still appear only once.
        menu.Legacy.text = menu.Legacy.text;
        Assert.Equal("Version 1.0" + Extra.CREDIT, menu.Legacy.text);
        LocalizationManager.CurrentLanguage = "English";
        try
        {
            menu.Legacy.text = "OPEN DATA PRIVACY PAGE";
            Assert.Equal("OPEN DATA PRIVACY PAGE", menu.Legacy.text);
            menu.Legacy.text = "Version 1.0";
            Assert.Equal("Version 1.0", menu.Legacy.text);
        }
        finally { LocalizationManager.CurrentLanguage = Host.ArabicName; }
    }

    [Fact]
    public void TmpShaping_FormsLigaturesMarksBrackets()
    {
        // لا بلا مَعَ (نص) A (B) C
        menu.Label.text = "\u0644\u0627 \u0628\u0644\u0627 \u0645\u064e\u0639\u064e (\u0646\u0635) A (B) C";
        Assert.Equal("\uFEFB \uFE91\uFEFC \uFEE3\uFECA )\uFEE7\uFEBA( A (B) C", Backing(menu.Label));
        string s = "\u0645\u0631\u062d\u0628\u0627";
        int start = 1, length = 4;
        // Called directly on only part of the string, with start 1 and length 4, the shaper must
        // leave s unchanged.
        Patches.TmpShape(menu.Label, ref s, ref start, ref length);
        Assert.Equal("\u0645\u0631\u062d\u0628\u0627", s);
    }

    [Fact]
    public void TmpLines_RightToLeft_BlockPushedRight()
    {
        // مرحبا Ocean 42%
        menu.Label.text = "\u0645\u0631\u062d\u0628\u0627 Ocean 42%";
        // The Latin run and the percentage keep their order on the left, and the Arabic word is
        // placed to their right.
        Assert.Equal(new[] { "Ocean 42% \uFE8E\uFE92\uFEA3\uFEAE\uFEE3" }, Menu.Screen(menu.Label));
        // مرحبا بكم / شكرا / OK
        menu.Label.text = "\u0645\u0631\u062d\u0628\u0627 \u0628\u0643\u0645\n\u0634\u0643\u0631\u0627\nOK";
        var welcome = "\uFEE2\uFEDC\uFE91 \uFE8E\uFE92\uFEA3\uFEAE\uFEE3";
        // With left alignment, shorter lines are padded so that each ends at the right edge of the
        // widest, which is nine columns. The second line starts at column 5 and OK at column 7.
        Assert.Equal(new[] { welcome, "     \uFE8D\uFEAE\uFEDC\uFEB7", "       OK" }, Menu.Screen(menu.Label));
        menu.Label.alignment = TextAlignmentOptions.Center;
        // Under centre alignment no padding is expected, so in this layout every line starts at
        // column 0.
        try { Assert.Equal(new[] { welcome, "\uFE8D\uFEAE\uFEDC\uFEB7", "OK" }, Menu.Screen(menu.Label)); }
        finally { menu.Label.alignment = TextAlignmentOptions.TopLeft; }
    }

    [Fact]
    public void LegacyFont_SwappedForArabicAndBack()
    {
        var text = menu.Legacy;
        // Arabic text moves the Text to the Arabic font and Latin text restores the font it had. A
        // font that already holds the Arabic forms is kept.
        text.text = "\u0645\u0631\u062d\u0628\u0627";
        Assert.Equal("NotoSemiCondensedRussianBold", text.font.name);
        text.text = "Hello";
        Assert.Same(host.Plain, text.font);
        var forms = new Font("Forms", Menu.ArabicForms, true);
        text.font = forms;
        text.text = "\u0645\u0631\u062d\u0628\u0627";
        Assert.Same(forms, text.font);
        text.font = host.Plain;
    }

    [Fact]
    public void LegacyLines_EachShapedInVisualOrder()
    {
        // مرحبا Ocean 42% فتح صفحة, wrapped after فتح
        var logical = "\u0645\u0631\u062d\u0628\u0627 Ocean 42% \u0641\u062a\u062d \u0635\u0641\u062d\u0629";
        menu.Legacy.text = logical;
        // With the width of 20, the 24-character text wraps at index 20, after the space at 19.
        // Each drawn line is shaped and reordered on its own, while the text property still
        // returns the logical string.
        Assert.Equal(new[] { "\uFEA2\uFE98\uFED3 Ocean 42% \uFE8E\uFE92\uFEA3\uFEAE\uFEE3", "\uFE94\uFEA4\uFED4\uFEBB", "[NotoSemiCondensedRussianBold]" },
            Menu.Drawn(menu.Legacy));
        Assert.Equal(logical, menu.Legacy.text);
        // اضغط هنا in colour, wrapped after اضغط: the tags stay whole, each line in colour
        menu.Legacy.text = "<color=#FFD700>\u0627\u0636\u063a\u0637 \u0647\u0646\u0627</color>";
        // The colour tags stay whole, and each wrapped line gets its own opening and closing tag.
        Assert.Equal(new[] { "<color=#FFD700>\uFEC2\uFED0\uFEBF\uFE8D</color>", "<color=#FFD700>\uFE8E\uFEE8\uFEEB</color>", "[NotoSemiCondensedRussianBold]" },
            Menu.Drawn(menu.Legacy));
    }

    [Fact]
    public void InputFields_ShowTextAsTyped()
    {
        var typed = "\u0645\u0631\u062d\u0628\u0627 Ocean";
        menu.TmpInput.textComponent.text = typed;
        // Text in input fields must reach the screen unshaped and in typing order, unlike the
        // labels.
        Assert.Equal(new[] { typed }, Menu.Screen(menu.TmpInput.textComponent));
        menu.Input.textComponent.text = typed;
        Assert.Equal(typed, Menu.Drawn(menu.Input.textComponent)[0]);
    }
}
