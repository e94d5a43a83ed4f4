/*
 * Draws a top-centred progress panel while Plugin reports a terrain download or bake, using one
 * overlay object that survives scene loads. Show and ShowBake create that object only if none
 * exists and store it in a shared static, so either Hide method can remove an overlay opened by
 * either Show method. Each Hide method refuses while its own Plugin flag is still set. OnGUI reads
 * Plugin's static counters and stopwatches every frame, shows the download state whenever it is
 * active, and otherwise shows the bake state.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ProceduralTerrain
{
    public class BakeProgressUI : MonoBehaviour
    {
        static BakeProgressUI _instance;

        static GUIStyle _boxStyle, _textStyle, _captionStyle;
        static bool     _stylesInit  = false;
        static Texture2D _bgTex, _barBgTex, _barFillTex;

        public static void Show()
        {
            if (_instance != null) return;
            var go = new GameObject("PTBakeProgressUI");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<BakeProgressUI>();
        }

        public static void Hide()
        {
            if (_instance == null) return;
            // Hide leaves the overlay up while a bake is running; HideBake below checks the
            // download flag instead.
            if (Plugin._bakeInProgress) return;
            Destroy(_instance.gameObject);
            _instance = null;
        }

        public static void ShowBake()
        {
            if (_instance != null) return;
            var go = new GameObject("PTBakeProgressUI");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<BakeProgressUI>();
        }

        public static void HideBake()
        {
            if (_instance == null) return;
            if (Plugin._bakeDownloadActive) return;
            Destroy(_instance.gameObject);
            _instance = null;
        }

        void OnGUI()
        {
            bool downloading = Plugin._bakeDownloadActive;
            bool baking      = Plugin._bakeInProgress;
            // With both flags clear the component stays alive but draws nothing, so an overlay
            // whose Hide was refused becomes invisible once work ends.
            if (!downloading && !baking) return;

            // Styles and textures are static and built on the first frame that has something to
            // draw. They outlive a destroyed instance and are reused by later ones.
            if (!_stylesInit)
            {
                _stylesInit = true;

                // Each texture is a single pixel that GUI stretches into a solid colour fill.
                _bgTex    = new Texture2D(1,1); _bgTex   .SetPixel(0,0,new Color(0.08f,0.07f,0.05f,0.92f)); _bgTex.Apply();
                _barBgTex = new Texture2D(1,1); _barBgTex.SetPixel(0,0,new Color(0.20f,0.18f,0.12f,1.0f)); _barBgTex.Apply();
                _barFillTex = new Texture2D(1,1);
                _barFillTex.SetPixel(0,0,new Color(0.85f,0.65f,0.20f,1.0f)); _barFillTex.Apply();

                _boxStyle  = new GUIStyle { normal = { background = _bgTex } };
                _textStyle = new GUIStyle
                {
                    normal    = { textColor = new Color(0.95f,0.80f,0.45f) },
                    fontStyle = FontStyle.Bold,
                    fontSize  = 16,
                    alignment = TextAnchor.MiddleCenter,
                };
                _captionStyle = new GUIStyle
                {
                    normal    = { textColor = new Color(0.60f,0.55f,0.40f) },
                    fontStyle = FontStyle.Italic,
                    fontSize  = 11,
                    alignment = TextAnchor.MiddleCenter,
                };
            }

            float  t;
            string mainLine, subLine;

            if (downloading)
            {
                // Fraction done, in 0..1 while received does not exceed expected; zero expected
                // chunks gives 0 rather than dividing by zero.
                t = Plugin._bakeChunksExpected > 0
                    ? (float)Plugin._bakeChunksReceived / Plugin._bakeChunksExpected : 0f;
                // Whole seconds by integer division; a null stopwatch counts as 0.
                long   elapsed = (Plugin._bakeDownloadTimer?.ElapsedMilliseconds ?? 0) / 1000;
                // Linear extrapolation of remaining time, elapsed × (1 − t) / t. For example, 30 s
                // at t = 0.25 gives 30 / 0.25 × 0.75 = 90 s. Below 1% done, or with 0 s elapsed,
                // eta stays 0 and the sub-line shows a waiting message.
                float  eta     = t > 0.01f ? (elapsed / t * (1f - t)) : 0f;
                mainLine = $"Downloading world terrain…  {t * 100f:F0}%";
                subLine  = eta > 0f ? $"ETA {Plugin.FmtMMSS(eta)}  ·  {Plugin.FmtMMSS(elapsed)} elapsed" : "Connecting…";
            }
            else
            {
                // The bake branch uses the same fraction and ETA formula, over zones done out of
                // zones total.
                t = Plugin._bakeProgressTotal > 0
                    ? (float)Plugin._bakeProgressDone / Plugin._bakeProgressTotal : 0f;
                long   elapsed = (Plugin._bakeProgressTimer?.ElapsedMilliseconds ?? 0) / 1000;
                float  eta     = t > 0.01f ? (elapsed / t * (1f - t)) : 0f;
                mainLine = $"Baking terrain…  {t * 100f:F0}%";
                subLine  = eta > 0f
                    ? $"ETA {Plugin.FmtMMSS(eta)}  ·  {Plugin.FmtMMSS(elapsed)} elapsed  ({Plugin._bakeProgressDone}/{Plugin._bakeProgressTotal} zones)"
                    : "Starting…";
            }

            // ---- panel dims
            float panelW = 420f;
            float panelH = 90f;
            // The panel is 420 px wide, centred horizontally, and fixed 20 px below the top edge.
            float panelX = (Screen.width  - panelW) * 0.5f;
            float panelY = 20f;

            GUI.Box(new Rect(panelX, panelY, panelW, panelH), GUIContent.none, _boxStyle);
            GUI.Label(new Rect(panelX, panelY + 6f,  panelW, 18f), "ProceduralTerrain", _captionStyle);
            GUI.Label(new Rect(panelX, panelY + 24f, panelW, 26f), mainLine, _textStyle);
            GUI.Label(new Rect(panelX, panelY + 50f, panelW, 22f), subLine,  _textStyle);

            // ---- progress bar
            float barX = panelX + 16f;
            float barW = panelW - 32f;
            // The bar spans the panel width minus 16 px on each side and runs from 76 to 84 px
            // down, inside the 90 px panel.
            float barY = panelY + 76f;
            float barH = 8f;

            GUI.DrawTexture(new Rect(barX, barY, barW,        barH), _barBgTex);
            // Fill width is the bar width times t; nothing is drawn at zero progress.
            if (t > 0f) GUI.DrawTexture(new Rect(barX, barY, barW * t, barH), _barFillTex);
        }
    }
}
