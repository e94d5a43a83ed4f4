// Plain stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, Screen): nothing is
// rendered; the text each call draws is recorded in draw order and exposed by EngineLoop.GuiText after the frame.
using System;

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
        public static int width = 1920;
        public static int height = 1080;
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public string text;

        public GUIContent()
        {
            text = "";
        }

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

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }

        public static GUIStyle none => new GUIStyle();
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static bool enabled = true;
        public static int depth;

        internal static void ResetState()
        {
            color = Color.white;
            backgroundColor = Color.white;
            contentColor = Color.white;
            enabled = true;
            depth = 0;
        }

        public static void Label(Rect position, string text) => EngineLoop.RecordGui(text);
        public static void Label(Rect position, string text, GUIStyle style) => EngineLoop.RecordGui(text);
        public static void Label(Rect position, GUIContent content) => EngineLoop.RecordGui(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => EngineLoop.RecordGui(content?.text);
        public static void Box(Rect position, string text) => EngineLoop.RecordGui(text);
        public static void Box(Rect position, string text, GUIStyle style) => EngineLoop.RecordGui(text);
        public static void Box(Rect position, GUIContent content) => EngineLoop.RecordGui(content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => EngineLoop.RecordGui(content?.text);

        // No pointer in this stand-in: buttons draw their caption and are never clicked.
        public static bool Button(Rect position, string text)
        {
            EngineLoop.RecordGui(text);
            return false;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => EngineLoop.RecordGui(text);
        public static void Box(string text, params GUILayoutOption[] options) => EngineLoop.RecordGui(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            EngineLoop.RecordGui(text);
            return false;
        }
    }

    public sealed class GUILayoutOption
    {
    }
}
