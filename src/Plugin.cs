/*
 * A BepInEx plugin that makes the game display Arabic text. It uses Harmony patches on TextMeshPro
 * and legacy UGUI Text to shape right-to-left strings into presentation forms and lay them out in
 * visual order. For TMP, a prefix on PopulateTextBackingArray translates and shapes the logical
 * string. A postfix on GenerateTextMesh then shifts each glyph's vertices so lines read right to
 * left. For legacy Text, the text setter swaps in a font by name, and OnPopulateMesh is wrapped so
 * each wrapped line is shaped and reordered only while the mesh is built, then the stored string
 * is put back.
 */
using BepInEx;
using HarmonyLib;
using I2.Loc;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace DalvoNex
{
    [BepInPlugin("com.dalvonex.raft", "DalvoNex Arabic", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned at the start of Awake; every other class logs through it, so nothing may log
        /// before Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Patches are installed before the first font lookup, and the scene hook re-runs Init
        /// because the wanted fonts may only be loaded in a later scene. One try covers all three
        /// steps, so an exception from Apply leaves the font setup and the scene hook unregistered.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            try
            {
                var h = new Harmony("com.dalvonex.raft");
                Patches.Apply(h);
                Fonts.Init();
                SceneManager.sceneLoaded += (s, m) => { Fonts.Init(); DefaultArabic(); };
                Log.LogInfo("DalvoNex Arabic loaded");
            }
            catch (Exception e) { Log.LogError("init: " + e); }
        }

        // first install: Arabic as the default UI language
        static bool defDone;
        /// <summary>
        /// Runs on each scene load, but defDone makes it act once per process. The PlayerPrefs flag
        /// makes the switch happen only on the first run that finds the language.
        /// </summary>
        static void DefaultArabic()
        {
            if (defDone) return;
            // Set before the checks, so if the language is not available on the first scene load
            // there is no further attempt until the game restarts.
            defDone = true;
            try
            {
                if (PlayerPrefs.GetInt("DalvoNex_ArabicDefault", 0) == 1) return;
                // The same escaped name is checked and then assigned; the flag is stored only
                // after the switch succeeds.
                if (LocalizationManager.HasLanguage("\u0627\u0644\u0639\u0631\u0628\u064a\u0629", true, true, true))
                {
                    LocalizationManager.CurrentLanguage = "\u0627\u0644\u0639\u0631\u0628\u064a\u0629";
                    PlayerPrefs.SetInt("DalvoNex_ArabicDefault", 1);
                    PlayerPrefs.Save();
                    Log.LogInfo("language set to Arabic");
                }
            }
            catch (Exception e) { Log.LogError("default language: " + e); }
        }
    }

    /// <summary>
    /// Holds the legacy Font found by name and a TMP SDF asset built from it. Both stay null until
    /// a lookup succeeds.
    /// </summary>
    internal static class Fonts
    {
        public static Font Legacy;
        public static TMP_FontAsset Tmp;
        /// <summary>
        /// Time of the last lookup made through Ensure. Starting at -10 lets the first call go
        /// ahead at once.
        /// </summary>
        static float lastTry = -10f;
        /// <summary>
        /// Set before CreateFontAsset is called, so a failed build is never retried.
        /// </summary>
        static bool tmpDone;
        /// <summary>
        /// Limits the "not found" warning to three log lines however often Init is called.
        /// </summary>
        static int warned;
        static readonly string[] NAMES = {
            "NotoSemiCondensedRussianBold", "NotoSemiCondensedRussianRegular"
        };

        /// <summary>
        /// Cheap guard for the per-text hooks: once Legacy is found it returns at once, and while
        /// it is missing it retries at most once per real-time second.
        /// </summary>
        public static void Ensure()
        {
            if (Legacy != null) return;
            if (Time.realtimeSinceStartup - lastTry < 1f) return;
            lastTry = Time.realtimeSinceStartup;
            Init();
        }

        public static void Init()
        {
            try
            {
                if (Legacy == null)
                {
                    // the I2Languages bundle must be loaded first on a fresh menu
                    try { Resources.Load("I2Languages"); } catch (Exception) { }
                    // Searches every loaded Font object. NAMES is tried in order, so the first
                    // name wins even if a later one appears earlier in the array.
                    var all = Resources.FindObjectsOfTypeAll<Font>();
                    foreach (var want in NAMES)
                    {
                        foreach (var f in all)
                            if (f != null && f.name == want)
                            {
                                Legacy = f;
                                // The logged check uses the same character that the legacy hooks
                                // test to decide whether a font already covers Arabic; it is the
                                // isolated form that FORMS lists for 0x0627.
                                Plugin.Log.LogInfo(want + " has arabic: " + f.HasCharacter('\uFE8D') + " dynamic: " + f.dynamic);
                                break;
                            }
                        if (Legacy != null) { Plugin.Log.LogInfo("arabic font: " + want); break; }
                    }
                    if (Legacy == null)
                    {
                        if (warned++ < 3) Plugin.Log.LogWarning("arabic font not found (" + all.Length + " fonts loaded)");
                        // Returns before the TMP step, so no SDF asset is built until the legacy
                        // font exists.
                        return;
                    }
                }

                // TMP wants an SDF asset; build one from the same font
                if (!tmpDone && Legacy != null)
                {
                    tmpDone = true;
                    // Sampling size 72, padding 6, a 1024x1024 SDF atlas filled on demand, with
                    // multi-atlas enabled so new glyphs can go to extra atlas pages.
                    Tmp = TMP_FontAsset.CreateFontAsset(Legacy, 72, 6,
                        GlyphRenderMode.SDFAA, 1024, 1024,
                        AtlasPopulationMode.Dynamic, true);
                    if (Tmp != null)
                    {
                        Tmp.name = "TareebArabic SDF";
                        UnityEngine.Object.DontDestroyOnLoad(Tmp);
                        var fb = TMP_Settings.fallbackFontAssets;
                        // Inserted at index 0 of the global fallback list, so it is tried before
                        // any other fallback. The Contains check keeps repeated calls from adding
                        // it twice.
                        if (fb != null && !fb.Contains(Tmp)) fb.Insert(0, Tmp);
                        Plugin.Log.LogInfo("TMP arabic fallback ready");
                    }
                    else Plugin.Log.LogWarning("CreateFontAsset failed");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("fonts: " + e); }
        }
    }

    /// <summary>
    /// String replacements applied by both text hooks before shaping. Each replacement depends on
    /// whether the current localization language matches the name checked in Active.
    /// </summary>
    internal static class Extra
    {
        // version string gets the credit note once
        public static string Fix(string s)
        {
            // Returns the same reference when nothing changes. TmpShape relies on this with
            // ReferenceEquals to decide whether to replace the source text.
            if (s == null) return s;
            var ar = Active;
            // The IndexOf check looks for a word that CREDIT itself contains, so a version string
            // that already has the suffix does not get it a second time.
            if (s.StartsWith("Version ") && s.IndexOf("Sahara") < 0 && ar)
                return s + CREDIT;
            string v;
            // Keys are matched against the trimmed text, so surrounding whitespace does not block
            // a match; the returned translation has no such whitespace.
            if (ar && MAP.TryGetValue(s.Trim(), out v)) return v;
            return s;
        }

        public const string CREDIT = "   |   \u062a\u0631\u062c\u0645\u0629 Sahara / \u0627\u0644\u062f\u0633\u0643\u0648\u0631\u062f: SAHARA";

        static readonly Dictionary<string, string> MAP = new Dictionary<string, string>
        {
            { "OPEN DATA PRIVACY PAGE", "فتح صفحة خصوصية البيانات" },
            { "Open data privacy page", "فتح صفحة خصوصية البيانات" }
        };

        // Arabic counts as active while العربية is the current language;
        // setting it has no effect
        public static bool Active
        {
            get
            {
                // Any exception from the localization manager counts as inactive, so Fix leaves
                // text unchanged rather than failing.
                try { return LocalizationManager.CurrentLanguage == "العربية"; }
                catch (Exception) { return false; }
            }
            set { }
        }
    }

    // Logical → visual order for a LEFT-aligned renderer (LTR paragraph):
    // RTL runs as shaped by Arabic.Shape get reversed; LTR runs (brands, % )
    // stay put. Pure LTR strings pass through untouched.
    internal static class Bidi
    {
        /// <summary>
        /// Splits the string into runs. An LTR run starts at an LTR char and takes in neutrals up
        /// to its last LTR char before the next RTL char. All other chars collect into RTL runs.
        /// The runs are emitted in reverse order, with RTL runs also reversed inside. Example, with
        /// a1..a3 as Arabic: "a1a2 AB a3" gives the runs "a1a2 ", "AB", " a3", and the result is
        /// "a3 AB a2a1".
        /// </summary>
        public static string Visual(string s)
        {
            // Strings without RTL chars come back as the same reference. Arabic-Indic digits pass
            // IsRtl, so they alone are enough to start the reordering.
            if (string.IsNullOrEmpty(s) || !Arabic.HasRtl(s)) return s;
            int n = s.Length;
            var runs = new List<string>();
            var isLtr = new List<bool>();
            int i = 0;
            var rtlbuf = new StringBuilder();
            while (i < n)
            {
                // IsLtr is checked first, so Arabic-Indic digits, which satisfy both IsLtr and
                // IsRtl, go into LTR runs and keep their left-to-right order.
                if (Arabic.IsLtr(s[i]))
                {
                    int j = i;                  // extend the run
                    int k = i + 1;
                    while (k < n)
                    {
                        if (Arabic.IsLtr(s[k])) { j = k; k++; }
                        else if (Arabic.IsRtl(s[k])) break;
                        else k++;               // neutral: might be embedded
                    }
                    // keep a trailing percent with the number (42%)
                    if (j + 1 < n && s[j + 1] == '%') j++;
                    // The pending RTL run is flushed first, so the runs list keeps logical order
                    // before the reversal below.
                    if (rtlbuf.Length > 0)
                    {
                        runs.Add(rtlbuf.ToString()); isLtr.Add(false);
                        rtlbuf.Length = 0;
                    }
                    runs.Add(s.Substring(i, j - i + 1));
                    isLtr.Add(true);
                    i = j + 1;
                }
                else
                {
                    rtlbuf.Append(s[i]);
                    i++;
                }
            }
            // Neutrals after the last LTR char stay in rtlbuf and are flushed here as part of the
            // final RTL run.
            if (rtlbuf.Length > 0) { runs.Add(rtlbuf.ToString()); isLtr.Add(false); }

            var sb = new StringBuilder(n);
            for (int r = runs.Count - 1; r >= 0; r--)
            {
                if (isLtr[r]) sb.Append(runs[r]);
                else
                {
                    var arr = runs[r].ToCharArray();
                    Array.Reverse(arr);             // whole RTL segment reversed
                    sb.Append(arr);
                }
            }
            return sb.ToString();
        }

        // the rich text tags of a legacy Text: b, i, size, color, material, and quad, which stands alone
        static readonly Regex TAG = new Regex(@"<(/?)(b|i|size|color|material|quad)\b[^<>]*>");

        // Visual for a rich text line. While the runs are ordered, each tag is one private-use char, a
        // neutral, so it stays whole; a pair that the order turns close-first is swapped back. The
        // tags that earlier lines left open are reopened first and closed at the end; open then
        // holds those that this line leaves open.
        public static string Visual(string s, List<string> open)
        {
            // Each tag becomes the private-use char 0xE000 plus its index in tags. The first
            // indices belong to the tags carried in open, which are reopened as a prefix.
            var tags = new List<string>(open);
            var sb = new StringBuilder();
            for (int k = 0; k < tags.Count; k++) sb.Append((char)(0xE000 + k));
            // A quad tag also becomes one private-use char, but it is left out of the pairing
            // below because it has no close tag.
            sb.Append(TAG.Replace(s, m => { tags.Add(m.Value); return ((char)(0xE000 + tags.Count - 1)).ToString(); }));
            var st = new List<int>();
            var mate = new Dictionary<int, int>();
            // Pairs open and close tags with a stack. A close tag with no matching open tag stays
            // unpaired and keeps its text unchanged.
            for (int k = 0; k < tags.Count; k++)
            {
                var m = TAG.Match(tags[k]);
                if (m.Groups[2].Value == "quad") continue;
                if (m.Groups[1].Length == 0) { st.Add(k); continue; }
                // a close tag ends the last open tag of its name
                int o = st.FindLastIndex(x => TAG.Match(tags[x]).Groups[2].Value == m.Groups[2].Value);
                if (o < 0) continue;
                mate[st[o]] = k;
                st.RemoveAt(o);
            }
            // open is reused as the output: after this it holds exactly the tags this line leaves
            // open, in opening order, for the next line's call.
            open.Clear();
            foreach (int o in st) open.Add(tags[o]);
            // Adds synthetic closers in reverse stack order, so the innermost open tag is closed
            // first. They are appended to tags, so their indices follow the real ones.
            for (int o = st.Count - 1; o >= 0; o--)
            {
                mate[st[o]] = tags.Count;
                sb.Append((char)(0xE000 + tags.Count));
                tags.Add("</" + TAG.Match(tags[st[o]]).Groups[2].Value + ">");
            }
            // The private-use chars are neither IsLtr nor IsRtl, so the plain Visual treats them
            // as neutrals. Each one moves as a single char and never splits a run.
            var v = Visual(sb.ToString());
            var txt = tags.ToArray();
            // Example: "<b>a1a2</b>" becomes P0 a1 a2 P1. Reversal gives P1 a2 a1 P0. The closer
            // now comes first, so the two texts are swapped and the output is "<b>a2a1</b>".
            foreach (var p in mate)
                if (v.IndexOf((char)(0xE000 + p.Value)) < v.IndexOf((char)(0xE000 + p.Key)))
                { txt[p.Key] = tags[p.Value]; txt[p.Value] = tags[p.Key]; }
            var r = new StringBuilder(v.Length);
            foreach (char c in v)
                if (c >= 0xE000 && c < 0xE000 + txt.Length) r.Append(txt[c - 0xE000]); else r.Append(c);
            return r.ToString();
        }
    }

    /// <summary>
    /// The Harmony hooks. Every hook catches its own exceptions and reports them through Err, so a
    /// failure leaves the game's original text behaviour running.
    /// </summary>
    public static class Patches
    {
        // text components of input fields are left alone; the lookup is cached
        static readonly ConditionalWeakTable<object, object> skip =
            new ConditionalWeakTable<object, object>();
        static readonly ConditionalWeakTable<object, object> noskip =
            new ConditionalWeakTable<object, object>();
        /// <summary>
        /// Remembers the font a legacy Text had before it was swapped. Only the first swap is
        /// stored, so repeated Arabic text never overwrites the real original.
        /// </summary>
        static readonly ConditionalWeakTable<Text, Font> origFont =
            new ConditionalWeakTable<Text, Font>();
        static int errors;

        /// <summary>
        /// Logs the first 40 errors across all hooks and then drops the rest, so a hook that fails
        /// every frame cannot flood the log.
        /// </summary>
        static void Err(string w, Exception e) { if (errors++ < 40) Plugin.Log.LogError(w + ": " + e); }

        public static void Apply(Harmony h)
        {
            // The prefix goes on the three-argument overload only. If that overload is missing,
            // Patch throws and the remaining patches in this method are not applied.
            var gen = AccessTools.Method(typeof(TMP_Text), "PopulateTextBackingArray",
                new Type[] { typeof(string), typeof(int), typeof(int) });
            h.Patch(gen, prefix: new HarmonyMethod(typeof(Patches), "TmpShape"));

            // patch the mesh generator of both TMP_Text subclasses
            foreach (var t in new Type[] { typeof(TextMeshProUGUI), typeof(TextMeshPro) })
            {
                // Looked up on each concrete subclass; a missing method is skipped silently rather
                // than failing the other patches.
                var gm = AccessTools.Method(t, "GenerateTextMesh");
                if (gm != null)
                    h.Patch(gm, postfix: new HarmonyMethod(typeof(Patches), "TmpMirror"));
            }

            // Must be set before the OnPopulateMesh hooks run, since LegacyPre and LegacyPost read
            // and write the string through this field rather than the property.
            fText = AccessTools.Field(typeof(Text), "m_Text");
            var set = AccessTools.PropertySetter(typeof(Text), "text");
            h.Patch(set, prefix: new HarmonyMethod(typeof(Patches), "LegacySet"));
            var pop = AccessTools.Method(typeof(Text), "OnPopulateMesh",
                new Type[] { typeof(VertexHelper) });
            h.Patch(pop, prefix: new HarmonyMethod(typeof(Patches), "LegacyPre"),
                postfix: new HarmonyMethod(typeof(Patches), "LegacyPost"));
        }

        static bool Skip(Component c)
        {
            object _;
            if (skip.TryGetValue(c, out _)) return true;
            if (noskip.TryGetValue(c, out _)) return false;
            var tmp = c.GetComponentInParent<TMP_InputField>();
            var ui = c.GetComponentInParent<InputField>();
            // Only the text component that an input field actually renders is skipped. Other Text
            // or TMP components under the same field, such as placeholders, are still processed.
            bool input = (tmp != null && tmp.textComponent == c)
                      || (ui != null && ui.textComponent == c);
            if (input) skip.Add(c, c); else noskip.Add(c, c);
            return input;
        }

        // reshape the logical string before TMP runs its own itemizer/layout
        public static void TmpShape(TMP_Text __instance, ref string sourceText,
                                    ref int start, ref int length)
        {
            try
            {
                // Acts only when the whole string is being populated. Partial ranges are left
                // alone because shaping can change the length.
                if (sourceText == null || start != 0 || length != sourceText.Length) return;
                // text gets replaced / shown: run the translation pass first
                var fixd = Extra.Fix(sourceText);
                // length follows every replacement, because both the translation and Shape's
                // removal of harakaat can change the string's size.
                if (!ReferenceEquals(fixd, sourceText)) { sourceText = fixd; length = fixd.Length; }
                if (!Arabic.HasRtl(sourceText)) return;
                Extra.Active = true;
                // The check comes after Fix, so input-field text is still translated but never
                // shaped.
                if (Skip(__instance)) return;
                Fonts.Ensure();
                var shaped = Arabic.Shape(sourceText);
                if (!ReferenceEquals(shaped, sourceText))
                {
                    sourceText = shaped;
                    length = shaped.Length;
                }
            }
            catch (Exception e) { Err("TmpShape", e); }
        }

        // after TMP laid out the shaped (logical) string, flip each line's
        // vertices so caret 0 paints last and shaped word order reads rtl
        public static void TmpMirror(TMP_Text __instance)
        {
            try
            {
                // Runs after TMP has laid out the shaped string in logical order. A line with no
                // RTL glyph anywhere in the text returns early, so pure LTR text keeps TMP's own
                // positions.
                var ti = __instance.textInfo;
                if (ti == null || ti.characterCount == 0) return;
                var ch = ti.characterInfo;
                bool any = false;
                for (int i = 0; i < ti.characterCount; i++)
                    if (Arabic.IsRtl(ch[i].character)) { any = true; break; }
                if (!any) return;
                if (Skip(__instance)) return;

                bool changed = false;
                int nl = ti.lineCount;
                var idxs = new List<int>[nl];
                var pens = new float[nl][];
                var mirrored = new float[nl][];
                var widths = new float[nl];
                float maxW = float.MinValue;
                int multi = 0;
                for (int li = 0; li < nl; li++)
                {
                    var line = ti.lineInfo[li];
                    var lst = new List<int>();
                    // Only visible characters are gathered; the check against characterCount keeps
                    // stale lineInfo entries from reading past the valid characters.
                    for (int i = line.firstCharacterIndex; i <= line.lastCharacterIndex && i < ti.characterCount; i++)
                        if (ch[i].isVisible) lst.Add(i);
                    int n = lst.Count;
                    if (n == 0) continue;
                    var pen = new float[n];
                    var adv = new float[n];
                    var cch = new char[n];
                    float lw = float.MinValue;
                    // pen = glyph origin, adv = advance width; ink bounds as fallback
                    for (int j = 0; j < n; j++)
                    {
                        var c = ch[lst[j]];
                        float lo = Mathf.Min(c.vertex_BL.position.x, c.vertex_TL.position.x);
                        float hi = Mathf.Max(c.vertex_BR.position.x, c.vertex_TR.position.x);
                        float pn = c.origin, ad = c.xAdvance;
                        if (ad <= pn) { pn = lo; ad = hi; }   // degenerate span fix
                        pen[j] = pn; adv[j] = ad - pn; cch[j] = c.character;
                        // lw holds the line's rightmost advance end rather than its width, so maxW
                        // - lw below is the distance needed to line up right edges.
                        if (ad > lw) lw = ad;
                    }
                    // MirrorLine returns null for a line with no RTL char. Falling back to pen
                    // makes every delta zero there, so such lines keep TMP's layout.
                    float[] mir = Arabic.MirrorLine(pen, adv, cch, n) ?? pen;
                    idxs[li] = lst; pens[li] = pen; mirrored[li] = mir;
                    widths[li] = lw;
                    if (lw > maxW) maxW = lw;
                    // multi counts only lines that have visible glyphs; empty lines do not turn a
                    // single line into a block.
                    multi++;
                }

                // left, justified and flush blocks: push each line to the widest line's right edge
                var g = (int)__instance.alignment & 0xff;
                bool blk = multi > 1 && (g == 1 || g == 8 || g == 16);
                for (int li = 0; li < nl; li++)
                {
                    if (idxs[li] == null) continue;
                    // Example: with a block of lines whose right edges are at 200 and 150, the
                    // shorter line is moved 50 units right on top of its mirror shift.
                    float shift = blk ? maxW - widths[li] : 0f;
                    var lst = idxs[li];
                    for (int j = 0; j < lst.Count; j++)
                    {
                        float d = (mirrored[li][j] - pens[li][j]) + shift;
                        if (d == 0f) continue;
                        var c = ch[lst[j]];
                        var v = ti.meshInfo[c.materialReferenceIndex].vertices;
                        int vi = c.vertexIndex;
                        // Each glyph owns four vertices starting at vertexIndex; the bound check
                        // skips glyphs whose quad is not fully in this mesh's vertex array.
                        if (v == null || vi + 3 >= v.Length) continue;
                        for (int k = 0; k < 4; k++) v[vi + k].x += d;
                        changed = true;
                    }
                }
                // Vertex positions are pushed to the meshes only when some glyph actually moved.
                if (changed)
                    __instance.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
            }
            catch (Exception e) { Err("TmpMirror", e); }
        }

        // swap to a real Arabic font before UGUI renders; remember the original
        // so a later non-Arabic string can restore it
        public static void LegacySet(Text __instance, ref string value)
        {
            try
            {
                // translate legacy UI text too
                value = Extra.Fix(value);
                if (Arabic.HasRtl(value)) Extra.Active = true;
                // Fix runs before the RTL test, so a translation to Arabic already counts as
                // Arabic here.
                bool wantAr = Arabic.HasRtl(value);
                if (wantAr) Fonts.Ensure();
                // The font swap and the restore both need the legacy font. Without it the
                // translated value is still applied, but the font is left as it is.
                if (Fonts.Legacy == null) return;
                if (wantAr)
                {
                    var f = __instance.font;
                    // Fonts that already have the tested Arabic char are kept, as is a null font.
                    if (f != null && f != Fonts.Legacy && !f.HasCharacter('\uFE8D'))
                    {
                        Font o;
                        if (!origFont.TryGetValue(__instance, out o)) origFont.Add(__instance, f);
                        __instance.font = Fonts.Legacy;
                    }
                }
                else
                {
                    Font o;
                    // Restores only a font this hook or LegacyPre swapped. The entry is removed so
                    // a later Arabic string records the font in use at that time.
                    if (origFont.TryGetValue(__instance, out o))
                    {
                        origFont.Remove(__instance);
                        if (o != null) __instance.font = o;
                    }
                }
            }
            catch (Exception e) { Err("LegacySet", e); }
        }

        /// <summary>
        /// Reflection handle to the Text's backing string, assigned in Apply.
        /// </summary>
        static FieldInfo fText;

        // shape this frame's string for OnPopulateMesh, restore after
        public static void LegacyPre(Text __instance, ref string __state)
        {
            __state = null;
            try
            {
                // Reads the stored string directly. Writing it the same way later bypasses the
                // patched text setter, so LegacySet does not run on the reordered string.
                var s = (string)fText.GetValue(__instance);
                if (string.IsNullOrEmpty(s) || !Arabic.HasRtl(s) || Skip(__instance)) return;
                Fonts.Ensure();

                if (Fonts.Legacy != null && __instance.font != Fonts.Legacy
                    && __instance.font != null && !__instance.font.HasCharacter('\uFE8D'))
                {
                    Font o;
                    if (!origFont.TryGetValue(__instance, out o)) origFont.Add(__instance, __instance.font);
                    __instance.font = Fonts.Legacy;
                }

                // shape + BiDi per wrapped line: the renderer lays out left to
                // right, so the string must hold each line's final visual order
                var shaped = Arabic.Shape(s);
                // Lays out the shaped string once with the component's own settings just to learn
                // where it wraps. Each wrapped line is then reordered on its own, because
                // reordering the whole string would move words between lines.
                var sz = __instance.rectTransform.rect.size;
                var gen = __instance.GetGenerationSettings(sz);
                var tg = new TextGenerator();
                tg.Populate(shaped, gen);
                var lines = tg.lines;
                var sb = new StringBuilder(shaped.Length + 8);
                // When the generator returns no lines, the whole shaped string is treated as one
                // line.
                int nl = lines.Count == 0 ? 1 : lines.Count;
                var open = new List<string>();
                for (int i = 0; i < nl; i++)
                {
                    int start = lines.Count == 0 ? 0 : lines[i].startCharIdx;
                    // A line ends where the next one starts. The clamps keep Substring in range if
                    // the generator's indices run past the shaped string.
                    int end = i + 1 < lines.Count ? lines[i + 1].startCharIdx : shaped.Length;
                    if (start > shaped.Length) start = shaped.Length;
                    if (end > shaped.Length) end = shaped.Length;
                    if (end < start) end = start;
                    // The break chars and spaces the wrap left at the end of a segment are
                    // dropped; lines are joined with a single '\n' instead.
                    string seg = shaped.Substring(start, end - start).TrimEnd('\n', '\r', ' ');
                    if (i > 0) sb.Append('\n');
                    // With rich text on, the tags are markup and stay whole; else they are text too.
                    sb.Append(__instance.supportRichText ? Bidi.Visual(seg, open) : Bidi.Visual(seg));
                }

                // __state is set only after the new string is built, so an exception before this
                // leaves LegacyPost with null and nothing to restore.
                __state = s;
                fText.SetValue(__instance, sb.ToString());
            }
            catch (Exception e) { Err("LegacyPre", e); }
        }

        /// <summary>
        /// Writes the logical string back after the mesh is built, so game code reading the field
        /// sees the text as it was set, not the visual order.
        /// </summary>
        public static void LegacyPost(Text __instance, string __state)
        {
            if (__state != null)
            {
                try { fText.SetValue(__instance, __state); }
                catch (Exception e) { Err("LegacyPost", e); }
            }
        }
    }

    /// <summary>
    /// Arabic letter shaping plus character classes and line geometry. Everything here works on
    /// plain strings and arrays, with no Unity state.
    /// </summary>
    internal static class Arabic
    {
        // letter, isolated, final, initial, medial
        static readonly int[,] FORMS = {
            { 0x0621, 0xFE80, 0, 0, 0 }, { 0x0622, 0xFE81, 0xFE82, 0, 0 },
            { 0x0623, 0xFE83, 0xFE84, 0, 0 }, { 0x0624, 0xFE85, 0xFE86, 0, 0 },
            { 0x0625, 0xFE87, 0xFE88, 0, 0 }, { 0x0626, 0xFE89, 0xFE8A, 0xFE8B, 0xFE8C },
            { 0x0627, 0xFE8D, 0xFE8E, 0, 0 },
            { 0x0628, 0xFE8F, 0xFE90, 0xFE91, 0xFE92 }, { 0x0629, 0xFE93, 0xFE94, 0, 0 },
            { 0x062A, 0xFE95, 0xFE96, 0xFE97, 0xFE98 }, { 0x062B, 0xFE99, 0xFE9A, 0xFE9B, 0xFE9C },
            { 0x062C, 0xFE9D, 0xFE9E, 0xFE9F, 0xFEA0 }, { 0x062D, 0xFEA1, 0xFEA2, 0xFEA3, 0xFEA4 },
            { 0x062E, 0xFEA5, 0xFEA6, 0xFEA7, 0xFEA8 }, { 0x062F, 0xFEA9, 0xFEAA, 0, 0 },
            { 0x0630, 0xFEAB, 0xFEAC, 0, 0 }, { 0x0631, 0xFEAD, 0xFEAE, 0, 0 },
            { 0x0632, 0xFEAF, 0xFEB0, 0, 0 }, { 0x0633, 0xFEB1, 0xFEB2, 0xFEB3, 0xFEB4 },
            { 0x0634, 0xFEB5, 0xFEB6, 0xFEB7, 0xFEB8 }, { 0x0635, 0xFEB9, 0xFEBA, 0xFEBB, 0xFEBC },
            { 0x0636, 0xFEBD, 0xFEBE, 0xFEBF, 0xFEC0 }, { 0x0637, 0xFEC1, 0xFEC2, 0xFEC3, 0xFEC4 },
            { 0x0638, 0xFEC5, 0xFEC6, 0xFEC7, 0xFEC8 }, { 0x0639, 0xFEC9, 0xFECA, 0xFECB, 0xFECC },
            { 0x063A, 0xFECD, 0xFECE, 0xFECF, 0xFED0 }, { 0x0641, 0xFED1, 0xFED2, 0xFED3, 0xFED4 },
            { 0x0642, 0xFED5, 0xFED6, 0xFED7, 0xFED8 }, { 0x0643, 0xFED9, 0xFEDA, 0xFEDB, 0xFEDC },
            { 0x0644, 0xFEDD, 0xFEDE, 0xFEDF, 0xFEE0 }, { 0x0645, 0xFEE1, 0xFEE2, 0xFEE3, 0xFEE4 },
            { 0x0646, 0xFEE5, 0xFEE6, 0xFEE7, 0xFEE8 }, { 0x0647, 0xFEE9, 0xFEEA, 0xFEEB, 0xFEEC },
            { 0x0648, 0xFEED, 0xFEEE, 0, 0 }, { 0x0649, 0xFEEF, 0xFEF0, 0, 0 },
            { 0x064A, 0xFEF1, 0xFEF2, 0xFEF3, 0xFEF4 }
        };
        /// <summary>
        /// Maps each base letter in FORMS to its row, so a letter's forms can be found from its
        /// char. It is filled once by the static constructor.
        /// </summary>
        static readonly Dictionary<char, int> idx = new Dictionary<char, int>();
        static Arabic()
        {
            for (int i = 0; i < FORMS.GetLength(0); i++) idx[(char)FORMS[i, 0]] = i;
        }

        /// <summary>
        /// Covers the blocks from 0x0590 to 0x08FF and the presentation-form ranges, so both
        /// logical and already-shaped Arabic count as RTL.
        /// </summary>
        public static bool IsRtl(char c) { return (c >= 0x0590 && c <= 0x08FF) || (c >= 0xFB1D && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFF); }
        /// <summary>
        /// Latin letters and digits, Latin-1 and Latin Extended letters except the multiplication
        /// and division signs, Cyrillic, and both sets of Arabic-Indic digits.
        /// </summary>
        public static bool IsLtr(char c) { return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || (c >= 0xC0 && c <= 0x24F && c != 0xD7 && c != 0xF7) || (c >= 0x0660 && c <= 0x0669) || (c >= 0x06F0 && c <= 0x06F9) || (c >= 0x0400 && c <= 0x04FF); }
        public static bool HasRtl(string s)
        {
            if (s == null) return false;
            for (int i = 0; i < s.Length; i++) if (IsRtl(s[i])) return true;
            return false;
        }

        // true only when the string holds unshaped Arabic letters or harakaat
        static bool NeedsShape(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // The test covers the base letters through 0x0670, which includes the harakaat, so
                // text with only presentation forms is not shaped again.
                if (c >= 0x0621 && c <= 0x0670) return true;
            }
            return false;
        }

        /// <summary>
        /// True if the letter has an initial form, meaning it can connect to the letter after it.
        /// Tatweel counts as joining on both sides.
        /// </summary>
        static bool Dual(char c)
        {
            if (c == 0x0640) return true;
            int i;
            return idx.TryGetValue(c, out i) && FORMS[i, 3] != 0;
        }

        /// <summary>
        /// Read from the final-form column: letters with a zero there, such as the first row of
        /// FORMS, never connect backward.
        /// </summary>
        static bool Joins(char c)             // joins to the letter before it
        {
            if (c == 0x0640) return true;
            int i;
            return idx.TryGetValue(c, out i) && FORMS[i, 2] != 0;
        }

        /// <summary>
        /// These marks are removed before shaping, so they never reach the joining decisions or the
        /// output.
        /// </summary>
        static bool Harakah(char c)
        {
            return (c >= 0x064B && c <= 0x065F) || c == 0x0670;
        }

        /// <summary>
        /// Picks each letter's form from its neighbours: medial when it joins both ways, final when
        /// it joins only the letter before, initial when it joins only the one after, otherwise
        /// isolated. Example: 0x0628 between two more 0x0628 joins both ways and becomes 0xFE92.
        /// Chars outside FORMS are copied, except that brackets may be mirrored.
        /// </summary>
        public static string Shape(string s)
        {
            if (s == null || !NeedsShape(s)) return s;

            var noV = new StringBuilder(s.Length);     // drop harakaat
            // Removing harakaat first makes letters on either side of a mark neighbours, so the
            // mark does not break the join; it also makes the output shorter than the input.
            for (int i = 0; i < s.Length; i++) if (!Harakah(s[i])) noV.Append(s[i]);
            string t = noV.ToString();

            var sb = new StringBuilder(t.Length);
            int count = t.Length;
            for (int i = 0; i < count; i++)
            {
                char c = t[i];
                int f;
                bool known = idx.TryGetValue(c, out f) || c == 0x0640;
                if (!known) { sb.Append(MirrorBracket(t, i)); continue; }   // latin/digits pass through

                char prev = i > 0 ? t[i - 1] : '\0';
                // The previous char must be able to connect forward and this char must accept a
                // connection from behind.
                bool joinPrev = i > 0 && Dual(prev) && Joins(c);

                // lam + alef -> lam-alef ligature
                if (c == 0x0644 && i + 1 < count)
                {
                    char nx = t[i + 1]; int lig = 0;
                    if (nx == 0x0622) lig = 0xFEF5; else if (nx == 0x0623) lig = 0xFEF7;
                    else if (nx == 0x0625) lig = 0xFEF9; else if (nx == 0x0627) lig = 0xFEFB;
                    // Lam followed by an alef variant becomes one ligature, and the alef is
                    // consumed. The connected form is the isolated code plus one, used when the
                    // letter before can connect to the lam; for example, 0xFEFB becomes 0xFEFC.
                    if (lig != 0) { sb.Append((char)(joinPrev ? lig + 1 : lig)); i++; continue; }
                }

                char next = i + 1 < count ? t[i + 1] : '\0';
                bool joinNext = i + 1 < count && Dual(c) && Joins(next);
                // Tatweel counts as known and joining, so it affects its neighbours' forms but is
                // copied as it is.
                if (c == 0x0640) { sb.Append(c); continue; }   // tatweel stays

                int col;
                if (joinPrev && joinNext) col = FORMS[f, 4];
                else if (joinPrev) col = FORMS[f, 2];
                else if (joinNext) col = FORMS[f, 3];
                else col = FORMS[f, 1];
                // A letter lacking the chosen column falls back to isolated.
                if (col == 0) col = FORMS[f, 1];
                sb.Append(col == 0 ? c : (char)col);
            }
            return sb.ToString();
        }

        // mirror a bracket unless it sits among latin text or has no strong neighbour
        static char MirrorBracket(string t, int i)
        {
            char c = t[i];
            char m;
            switch (c)
            {
                case '(': m = ')'; break;
                case ')': m = '('; break;
                case '[': m = ']'; break;
                case ']': m = '['; break;
                case '«': m = '»'; break;
                case '»': m = '«'; break;
                default: return c;
            }
            // nearest following / preceding strong char decides
            int after = 0, before = 0;
            // before and after are 0 for none found, 1 for LTR, 2 for RTL. IsRtl is tested first
            // here, so Arabic-Indic digits count as RTL, unlike in Bidi.
            for (int j = i - 1; j >= 0; j--)
                if (IsRtl(t[j]) || (t[j] >= 0x0621 && t[j] <= 0x064A)) { before = 2; break; } else if (IsLtr(t[j])) { before = 1; break; }
            for (int j = i + 1; j < t.Length; j++)
                if (IsRtl(t[j]) || (t[j] >= 0x0621 && t[j] <= 0x064A)) { after = 2; break; } else if (IsLtr(t[j])) { after = 1; break; }
            // Example: "(x" inside Latin keeps '('; the same bracket with Arabic on either side
            // becomes ')'.
            if (after == 1 && before == 1) return c;     // english paren
            if (after == 0 && before == 0) return c;     // unknown: leave it
            return m;
        }

        // mirror the glyph x positions of ONE shaped (logical) line, then
        // mirror every maximal latin run back so its words read left to right.
        // pen[i] = glyph left edge, adv[i] = glyph width; null without RTL glyphs.
        public static float[] MirrorLine(float[] pen, float[] adv, char[] ch, int n)
        {
            bool any = false;
            for (int i = 0; i < n; i++) if (IsRtl(ch[i])) { any = true; break; }
            // Returns null when the line has no RTL char, and TmpMirror then leaves that line
            // where it is.
            if (!any || n == 0) return null;

            // The line's span runs from the smallest pen to the largest pen + adv, and each glyph
            // is reflected inside that span.
            float minp = float.MaxValue, maxp = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (pen[i] < minp) minp = pen[i];
                if (pen[i] + adv[i] > maxp) maxp = pen[i] + adv[i];
            }
            var mir = new float[n];
            // Example: pens 0, 10, 20 with width 10 span 0..30 and mirror to 20, 10, 0. Glyph
            // order is reversed while the span stays in place.
            for (int i = 0; i < n; i++) mir[i] = minp + maxp - pen[i] - adv[i];

            int k = 0;
            while (k < n)
            {
                // Uses the same run rule as Bidi.Visual: an LTR run reaches its last LTR char
                // before the next RTL char, taking in neutrals between LTR chars.
                if (!IsLtr(ch[k])) { k++; continue; }
                int rend = k;
                int m = k + 1;
                while (m < n)
                {
                    if (IsLtr(ch[m])) { rend = m; m++; continue; }
                    if (IsRtl(ch[m])) break;                 // stop at arabic
                    m++;                                     // neutral: embedded
                }
                if (rend + 1 < n && ch[rend + 1] == '%') rend++;
                float lo = float.MaxValue, hi = float.MinValue;
                for (int j = k; j <= rend; j++)
                {
                    if (mir[j] < lo) lo = mir[j];
                    if (mir[j] + adv[j] > hi) hi = mir[j] + adv[j];
                }
                // The run is reflected again inside its own mirrored span. For example, LTR glyphs
                // at mirrored 10 and 0 with width 10 span 0..20 and go back to 0 and 10, so they
                // read left to right.
                for (int j = k; j <= rend; j++) mir[j] = lo + hi - mir[j] - adv[j];
                k = rend + 1;
            }
            return mir;
        }
    }
}
