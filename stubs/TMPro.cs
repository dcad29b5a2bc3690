// Stand-in for TextMeshPro (TMPro): a layout with one unit of advance per character and lines at
// '\n' that fills textInfo as TMP does and uploads the glyph quads to the mesh that the host shows.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    // horizontal alignment in the low byte, vertical above it
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public enum TMP_VertexDataUpdateFlags { Vertices }

    public enum AtlasPopulationMode { Dynamic }

    public struct TMP_Vertex
    {
        public Vector3 position;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public float origin, xAdvance;
        public TMP_Vertex vertex_BL, vertex_TL, vertex_TR, vertex_BR;
        public int materialReferenceIndex, vertexIndex;
    }

    public struct TMP_LineInfo
    {
        public int firstCharacterIndex, lastCharacterIndex;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
    }

    public class TMP_TextInfo
    {
        public int characterCount, lineCount;
        public TMP_CharacterInfo[] characterInfo;
        public TMP_LineInfo[] lineInfo;
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        string m_text = "";
        string backing = "";

        /// <summary>
        /// This stub's layout never reads alignment and places every line from x 0, whereas
        /// TextMeshPro offsets each line's vertices by it.
        /// </summary>
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public readonly TMP_TextInfo textInfo = new TMP_TextInfo();
        public readonly Mesh mesh = new Mesh();

        public string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        // TMP's own rebuild
        public void ForceMeshUpdate()
        {
            PopulateTextBackingArray(m_text, 0, m_text.Length);
            GenerateTextMesh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void PopulateTextBackingArray(string sourceText, int start, int length)
        {
            backing = sourceText.Substring(start, length);
        }

        protected abstract void GenerateTextMesh();

        // lays the backing text out, four vertices per visible glyph, then uploads them
        protected void Layout()
        {
            var ti = textInfo;
            var lines = new List<TMP_LineInfo>();
            var vertices = new List<Vector3>();
            ti.characterCount = backing.Length;
            ti.characterInfo = new TMP_CharacterInfo[backing.Length];
            float x = 0f, y = 0f;
            int first = 0;
            for (int i = 0; i < backing.Length; i++)
            {
                char c = backing[i];
                var ci = new TMP_CharacterInfo { character = c, isVisible = !char.IsWhiteSpace(c), origin = x, vertexIndex = vertices.Count };
                if (c == '\n')
                {
                    ci.xAdvance = x;
                    lines.Add(new TMP_LineInfo { firstCharacterIndex = first, lastCharacterIndex = i });
                    first = i + 1;
                    x = 0f;
                    y -= 1f;
                }
                else x = ci.xAdvance = x + 1f;
                if (ci.isVisible)
                {
                    ci.vertex_BL.position = new Vector3(ci.origin, y - 1f, 0f);
                    ci.vertex_TL.position = new Vector3(ci.origin, y, 0f);
                    ci.vertex_TR.position = new Vector3(ci.xAdvance, y, 0f);
                    ci.vertex_BR.position = new Vector3(ci.xAdvance, y - 1f, 0f);
                    vertices.Add(ci.vertex_BL.position);
                    vertices.Add(ci.vertex_TL.position);
                    vertices.Add(ci.vertex_TR.position);
                    vertices.Add(ci.vertex_BR.position);
                }
                ti.characterInfo[i] = ci;
            }
            lines.Add(new TMP_LineInfo { firstCharacterIndex = first, lastCharacterIndex = backing.Length - 1 });
            ti.lineCount = lines.Count;
            ti.lineInfo = lines.ToArray();
            ti.meshInfo[0].vertices = vertices.ToArray();
            UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
        }

        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
            // The flags are ignored: the whole first vertex array is always copied into the mesh.
            mesh.vertices = (Vector3[])textInfo.meshInfo[0].vertices.Clone();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void GenerateTextMesh() { Layout(); }
    }

    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void GenerateTextMesh() { Layout(); }
    }

    public class TMP_InputField : MonoBehaviour
    {
        public TMP_Text textComponent;
    }

    // the SDF atlas is not rendered here
    public class TMP_FontAsset : Object
    {
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight,
            AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
        {
            // Every argument is ignored and an empty asset is returned, whereas TextMeshPro builds
            // an atlas from the font.
            return new TMP_FontAsset();
        }
    }

    public static class TMP_Settings
    {
        public static readonly List<TMP_FontAsset> fallbackFontAssets = new List<TMP_FontAsset>();
    }
}
