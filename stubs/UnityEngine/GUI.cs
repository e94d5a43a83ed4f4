// Plain stand-in for the Unity engine's immediate-mode GUI (GUI, GUIStyle, GUIContent, Screen): nothing is
// rendered; the text each call draws is recorded in draw order and exposed by EngineLoop.GuiText after the frame.
namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic,
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 and the fields are writable, whereas Unity reports the
        /// real window size through read-only properties.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
    }

    public static class GUI
    {
        public static Color color = Color.white;

        internal static void ResetState()
        {
            color = Color.white;
        }

        public static void Label(Rect position, string text) => EngineLoop.RecordGui(text);
        public static void Label(Rect position, string text, GUIStyle style) => EngineLoop.RecordGui(text);
        public static void Box(Rect position, string text) => EngineLoop.RecordGui(text);
        public static void Box(Rect position, string text, GUIStyle style) => EngineLoop.RecordGui(text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => EngineLoop.RecordGui(content?.text);

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }
}
