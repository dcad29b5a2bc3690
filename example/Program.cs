// The start: plays the game and BepInEx over the stand-ins of stubs/, then shows each line of
// standard input (the two characters \n break it) on the main menu's text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

var plain = new Font("Arial", Menu.Latin, true);
new Font("NotoSemiCondensedRussianBold", Menu.ArabicForms, true);
LocalizationManager.Languages.Add("English");
LocalizationManager.Languages.Add("العربية");
Chainloader.LoadPlugins(Assembly.Load("DalvoNex"));
SceneManager.LoadScene("MainMenu");
var menu = new Menu(plain);
Console.WriteLine("language: " + LocalizationManager.CurrentLanguage);
for (string line; (line = Console.ReadLine()) != null;)
{
    Console.WriteLine("> " + line);
    foreach (var shown in menu.Show(line.Replace("\\n", "\n"))) Console.WriteLine(shown);
}

// The main menu: a left-aligned TMP label, a legacy Text label that wraps long lines, and two input
// fields with their text components on a child object.
public class Menu
{
    public static readonly string Latin = Chars(0x20, 0x7E);
    public static readonly string ArabicForms = Latin + Chars(0xFB50, 0xFDFF) + Chars(0xFE70, 0xFEFF);

    public readonly TextMeshProUGUI Label;
    public readonly Text Legacy;
    public readonly TMP_InputField TmpInput;
    public readonly InputField Input;

    public Menu(Font font)
    {
        var root = new GameObject("MainMenu");
        Label = new GameObject("Label", root).AddComponent<TextMeshProUGUI>();
        Legacy = new GameObject("LegacyLabel", root).AddComponent<Text>();
        Legacy.font = font;
        Legacy.rectTransform.rect = new Rect { width = 20, height = 10 };
        TmpInput = new GameObject("TmpInput", root).AddComponent<TMP_InputField>();
        TmpInput.textComponent = new GameObject("Text", TmpInput.gameObject).AddComponent<TextMeshProUGUI>();
        Input = new GameObject("Input", root).AddComponent<InputField>();
        Input.textComponent = new GameObject("Text", Input.gameObject).AddComponent<Text>();
        Input.textComponent.font = font;
        Input.textComponent.rectTransform.rect = new Rect { width = 80, height = 1 };
    }

    // sets the text on the four components, rebuilds them as the canvas would, and tells what each shows
    public IEnumerable<string> Show(string text)
    {
        Label.text = Legacy.text = TmpInput.textComponent.text = Input.textComponent.text = text;
        return Rows("TMP label", Screen(Label))
            .Concat(Rows("Text label", Drawn(Legacy)))
            .Concat(Rows("TMP input", Screen(TmpInput.textComponent)))
            .Concat(Rows("Input", Drawn(Input.textComponent)));
    }

    // the glyphs by the x of their mesh vertices, one column per advance, a row per line
    public static List<string> Screen(TMP_Text t)
    {
        t.ForceMeshUpdate();
        var rows = new List<char[]>();
        var ti = t.textInfo;
        for (int i = 0; i < ti.characterCount; i++)
        {
            if (!ti.characterInfo[i].isVisible) continue;
            var bl = t.mesh.vertices[ti.characterInfo[i].vertexIndex];
            int row = -(int)bl.y - 1, col = (int)bl.x;
            while (rows.Count <= row) rows.Add(new char[0]);
            var r = rows[row];
            if (r.Length <= col) Array.Resize(ref r, col + 1);
            r[col] = ti.characterInfo[i].character;
            rows[row] = r;
        }
        return rows.Select(r => new string(r).Replace('\0', ' ')).ToList();
    }

    // the lines drawn into the VertexHelper, and the font
    public static List<string> Drawn(Text t)
    {
        return t.Rebuild().lines.Append("[" + t.font.name + "]").ToList();
    }

    static IEnumerable<string> Rows(string what, List<string> rows)
    {
        return rows.Select((r, i) => (i == 0 ? what : "").PadRight(12) + "| " + r);
    }

    static string Chars(int first, int last)
    {
        return new string(Enumerable.Range(first, last - first + 1).Select(c => (char)c).ToArray());
    }
}
