// Stand-in for Unity's UI package (UnityEngine.UI): the legacy Text with its TextGenerator, drawn
// line by line into a VertexHelper, and InputField. One unit of width per character.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        // the plugin reads and writes this field by name
        string m_Text = "";

        public Font font;
        // on, as on a new Text
        public bool supportRichText = true;
        public readonly RectTransform rectTransform = new RectTransform();

        public virtual string text
        {
            get { return m_Text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_Text = value ?? ""; }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings { generationExtents = extents };
        }

        // lays m_Text out and draws each generated line, left to right
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnPopulateMesh(VertexHelper toFill)
        {
            var gen = new TextGenerator();
            gen.Populate(m_Text, GetGenerationSettings(rectTransform.rect.size));
            for (int i = 0; i < gen.lines.Count; i++)
            {
                int start = gen.lines[i].startCharIdx;
                int end = i + 1 < gen.lines.Count ? gen.lines[i + 1].startCharIdx : m_Text.Length;
                toFill.lines.Add(m_Text.Substring(start, end - start).TrimEnd('\n', ' '));
            }
        }

        // the canvas rebuild of the host: what the text draws now
        public VertexHelper Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            return vh;
        }
    }

    // the lines a Text has drawn
    public class VertexHelper
    {
        public readonly List<string> lines = new List<string>();
    }

    public struct TextGenerationSettings
    {
        public Vector2 generationExtents;
    }

    public struct UILineInfo
    {
        public int startCharIdx;
    }

    public class TextGenerator
    {
        readonly List<UILineInfo> found = new List<UILineInfo>();

        public IList<UILineInfo> lines { get { return found; } }

        // breaks at '\n', and wraps after the last space when a word would pass the width
        public void Populate(string str, TextGenerationSettings settings)
        {
            found.Clear();
            found.Add(new UILineInfo());
            int start = 0, space = -1;
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '\n') start = i + 1;
                else if (str[i] == ' ') { space = i; continue; }
                else if (i - start >= settings.generationExtents.x && space > start) start = space + 1;
                else continue;
                space = -1;
                found.Add(new UILineInfo { startCharIdx = start });
            }
        }
    }

    public class InputField : MonoBehaviour
    {
        public Text textComponent;
    }
}
