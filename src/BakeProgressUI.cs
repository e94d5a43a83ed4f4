/*
 * Draws an IMGUI overlay on a persistent GameObject and reads progress state from Plugin and
 * RollingBake on every GUI pass. Show and ShowBake create the single instance. Hide and HideBake
 * destroy it unless their respective bake flag is still set. Update keeps a once-per-second
 * frame-rate sample in static fields. OnGUI lazily builds shared textures and styles, then draws a
 * centred progress box during a download or bake, and a bottom-right stats panel while a rolling
 * bake runs with its HUD enabled.
 */
using System;
using BepInEx;
using UnityEngine;
using HarmonyLib;

namespace ProceduralTerrain {
    // ----------------------------------------------------------------
    //  BakeProgressUI -- Unity-side IMGUI overlay for RollingBake.
    //  Shows the bake / download progress box and, when enabled, the rolling bake HUD.

    public class BakeProgressUI : MonoBehaviour {
        /// <summary>
        /// Singleton guard: the Show methods return early while it is set, and the Hide methods
        /// clear it after destroying the object.
        /// </summary>
        private static BakeProgressUI _instance;

        // Cached style/color state. None of it is expensive to build, but the overlay is drawn
        // every OnGUI frame and never changes, so memoise once via _stylesInit (see OnGUI).
        private static GUIStyle _boxStyle, _textStyle, _captionStyle, _hudStyle, _fileStyle;
        private static bool _stylesInit;
        // Backing textures for the Box/label backgrounds and the bake progress bar, created once
        // and reused. 1x1 pixels, never recreated.
        private static Texture2D _bgTex, _barBgTex, _barFillTex;

        /// <summary>
        /// The FPS state is static, so a partly filled window carries over if the overlay is
        /// destroyed and recreated. _fps keeps the last completed sample until the next window
        /// closes.
        /// </summary>
        private static float _fps;
        private static float _fpsAccumTime;
        private static int   _fpsFrames;
        private const  float _fpsWindow = 1f;   // ~1 sample/sec

        // ---- public API ----

        public static void Show() {
            if (_instance != null) return;
            GameObject go = new GameObject("PTBakeProgressUI");
            // The overlay survives scene loads, so it stays until Hide or HideBake destroys it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<BakeProgressUI>();
        }

        public static void Hide() {
            if (_instance == null) return;
            // The call is simply ignored while a bake runs, so the overlay only goes away if Hide
            // is called again after the flag clears.
            if (Plugin._bakeInProgress) return;   // never hide while bake active
            UnityEngine.Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        public static void ShowBake() {
            if (_instance != null) return;
            GameObject go = new GameObject("PTBakeProgressUI");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<BakeProgressUI>();
        }

        public static void HideBake() {
            if (_instance == null) return;
            if (Plugin._bakeDownloadActive) return;   // never hide while a download is still active
            UnityEngine.Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        // ---- Unity lifecycle ----

        private void Update() {
            // FPS lives on Update() (per-frame), NOT OnGUI(): OnGUI can run more than once per frame
            // (Layout + Repaint are separate calls) so an FPS counter accumulated there would overcount.
            float dt = Time.unscaledDeltaTime;
            // Zero or negative deltas are skipped so they add no frame to the count.
            if (dt <= 0f) return;
            _fpsAccumTime += dt;
            _fpsFrames    += 1;
            if (_fpsAccumTime >= _fpsWindow) {
                // Real FPS over the 1s window -- no clamp.
                _fps          = _fpsFrames / _fpsAccumTime;
                _fpsAccumTime = 0f;
                _fpsFrames    = 0;
            }
        }

        private void OnGUI() {
            // Show whenever a bake is running OR (if RollingBake.ShowHud) a rolling bake is live.
            bool rollingHudOwner = RollingBake.ShowHud && RollingBake.IsRunning;
            // OnGUI runs on every GUI event, and with no download, no bake and no live HUD there
            // is nothing to draw even though the object stays alive.
            if (!Plugin._bakeDownloadActive && !Plugin._bakeInProgress && !rollingHudOwner) return;

            // _stylesInit is static, so textures and styles are built once per process and shared
            // by later instances. The 1x1 textures are stretched to fill whatever rect they are
            // drawn into.
            if (!_stylesInit) {
                _stylesInit = true;
                _bgTex = new Texture2D(1, 1);
                _bgTex.SetPixel(0, 0, new Color(0.08f, 0.07f, 0.05f, 0.92f));
                _bgTex.Apply();

                _barBgTex = new Texture2D(1, 1);
                _barBgTex.SetPixel(0, 0, new Color(0.20f, 0.18f, 0.12f, 1f));
                _barBgTex.Apply();

                _barFillTex = new Texture2D(1, 1);
                _barFillTex.SetPixel(0, 0, new Color(0.85f, 0.65f, 0.20f, 1f));
                _barFillTex.Apply();

                _boxStyle = new GUIStyle { normal = { background = _bgTex } };
                _textStyle = new GUIStyle {
                    normal    = { textColor = new Color(0.95f, 0.80f, 0.45f) },
                    fontStyle = FontStyle.Bold, fontSize = 16, alignment = TextAnchor.MiddleCenter
                };
                _captionStyle = new GUIStyle {
                    normal    = { textColor = new Color(0.60f, 0.55f, 0.40f) },
                    fontStyle = FontStyle.Italic, fontSize = 11, alignment = TextAnchor.MiddleCenter
                };
                _fileStyle = new GUIStyle {
                    normal    = { textColor = new Color(0.98f, 0.86f, 0.55f) },
                    fontStyle = FontStyle.Bold, fontSize = 15, alignment = TextAnchor.MiddleRight
                };
                _hudStyle = new GUIStyle {
                    normal    = { textColor = new Color(0.98f, 0.86f, 0.55f) },
                    fontStyle = FontStyle.Bold, fontSize = 15, alignment = TextAnchor.MiddleLeft
                };
            }

            if (Plugin._bakeDownloadActive || Plugin._bakeInProgress) {
                float fraction;
                string mainLabel, subLabel;

                // Download takes precedence: when both flags are set, the box shows download
                // progress rather than bake progress.
                if (Plugin._bakeDownloadActive) {
                    // A zero expected count yields 0% and an empty bar instead of a division by
                    // zero.
                    fraction = Plugin._bakeChunksExpected > 0
                        ? (float)Plugin._bakeChunksReceived / Plugin._bakeChunksExpected
                        : 0f;
                    long et = Plugin._bakeDownloadTimer?.ElapsedMilliseconds ?? 0L;
                    // Elapsed is truncated to whole seconds, so the ETA stays 0 and the label
                    // reads "Connecting…" during the first second.
                    long elapsed = et / 1000L;
                    // Linear extrapolation: remaining = elapsed / fraction × (1 − fraction).
                    // Example: 30 s at 25% gives 30 / 0.25 × 0.75 = 90 s. At or below 1% the
                    // estimate is left at 0.
                    float eta     = fraction > 0.01f ? elapsed / fraction * (1f - fraction) : 0f;

                    mainLabel = $"Downloading world terrain…  {fraction * 100f:F0}%";
                    subLabel  = eta > 0f
                        ? $"ETA {Plugin.FmtMMSS(eta)}  ·  {Plugin.FmtMMSS(elapsed)} elapsed"
                        : "Connecting…";
                } else {
                    // Local / server bake in progress
                    fraction = Plugin._bakeProgressTotal > 0
                        ? (float)Plugin._bakeProgressDone / Plugin._bakeProgressTotal
                        : 0f;
                    long te = Plugin._bakeProgressTimer?.ElapsedMilliseconds ?? 0L;
                    long elapsed = te / 1000L;
                    float eta     = fraction > 0.01f ? elapsed / fraction * (1f - fraction) : 0f;

                    mainLabel = $"Baking terrain…  {fraction * 100f:F0}%";
                    subLabel  = eta > 0f
                        ? $"ETA {Plugin.FmtMMSS(eta)}  ·  {Plugin.FmtMMSS(elapsed)} elapsed  " +
                          $"({Plugin._bakeProgressDone}/{Plugin._bakeProgressTotal} zones)"
                        : "Starting…";
                }

                float boxW = 420f;
                float boxH = 90f;
                // The box is centred horizontally; on a 1920-wide screen boxX = (1920 − 420) / 2 =
                // 750.
                float boxX = (Screen.width  - boxW) / 2f;
                float boxY = 20f;

                GUI.Box(new Rect(boxX, boxY, boxW, boxH), GUIContent.none, _boxStyle);

                GUI.Label(new Rect(boxX, boxY + 6,  boxW, 18), "ProceduralTerrain", _captionStyle);
                GUI.Label(new Rect(boxX, boxY + 24, boxW, 26), mainLabel, _textStyle);
                GUI.Label(new Rect(boxX, boxY + 50, boxW, 22), subLabel,  _textStyle);

                float barY = boxY + 76;
                // The bar is inset 16 px on each side, so it is 388 px wide and the fill spans 388
                // × fraction. The fill is skipped at 0%.
                float barW = boxW - 32f;
                float barH = 8f;
                float barX = boxX + 16f;
                GUI.DrawTexture(new Rect(barX, barY, barW, barH), _barBgTex);
                if (fraction > 0f)
                    GUI.DrawTexture(new Rect(barX, barY, barW * fraction, barH), _barFillTex);
            }

            // ---- rolling bake HUD (world-wide stats) ----
            if (rollingHudOwner) {
                double elapsed = RollingBake.ElapsedSec;
                // The rate is suppressed for the first tenth of a second so a tiny elapsed time
                // cannot produce a huge z/s figure.
                double carvedPerSec = elapsed > 0.1 ? RollingBake.Carved / elapsed : 0;
                int queueDepth = RollingBake.QueueDepth;
                // Entries from both _bakeData and _bakeIndex are counted, and either one counts as
                // zero when null.
                int saved = (Plugin._bakeData?.Count ?? 0) + (Plugin._bakeIndex?.Count ?? 0);
                // Example: 7670 saved shows as 100 × 7670 / 76700 = 10.00%.
                float pctWorld = 100f * saved / 76700f;

                bool haveCur = false;
                bool curFull = false;
                Player lp = Player.m_localPlayer;
                if (lp != null) {
                    Vector3 p = lp.transform.position;
                    // The player's position is mapped to its zone origin at the active scale, and
                    // that origin is what IsZoneBaked checks.
                    var (ox, oz) = Plugin.ZoneOriginFromWorld(p.x, p.z, Plugin.ActiveScale());
                    curFull = Plugin.IsZoneBaked(ox, oz);
                    haveCur = true;
                }

                // Status window — one line per stat, at the bottom-right of the screen.
                const float bw   = 420f;
                const float lineH = 20f;
                const float pad  = 14f;
                float bx = Screen.width  - bw - 12f;
                // Example: on a 1920×1080 screen the panel spans x 1488–1908 and y 866–990,
                // leaving 90 px below it.
                float by = Screen.height - 124f - 90f;      // above the bottom edge
                float bh = 124f;
                GUI.Box(new Rect(bx, by, bw, bh), GUIContent.none, _boxStyle);
                GUI.Label(new Rect(bx + pad, by + 6,         bw - pad, lineH),
                          $"PT rolling bake  ·  {RollingBake.Workers} worker(s)  ·  {_fps:F0} fps",
                          _hudStyle);
                // This sits on the same row as the header but is right-aligned, so the hotkey ends
                // at bx + bw − pad while the header text starts at the left.
                GUI.Label(new Rect(bx, by + 6, bw - pad, lineH), $"[{Plugin.RollingHudKey}]", _fileStyle);
                GUI.Label(new Rect(bx + pad, by + 28, bw - pad, lineH + 2),
                    $"queue {queueDepth}   carving {RollingBake.ActiveCount} (oldest {RollingBake.OldestActiveSec:F0}s)   {carvedPerSec:F1} z/s",
                    _hudStyle);
                GUI.Label(new Rect(bx + pad, by + 50, bw - pad, lineH + 2),
                          $"saved {saved} zones   (~{pctWorld:F2}% of world)", _hudStyle);
                if (haveCur) {
                    // GUI.color is global IMGUI state, so it is restored after the tinted line and
                    // the following file-name label is drawn untinted.
                    Color old = GUI.color;
                    GUI.color = curFull ? new Color(0.45f, 0.95f, 0.45f) : new Color(0.98f, 0.7f, 0.3f);
                    GUI.Label(new Rect(bx + pad, by + 72, bw - pad, lineH + 2),
                              curFull ? "current zone: FULL-RES (baked)" : "current zone: coarse (live)", _hudStyle);
                    GUI.color = old;
                }
                GUI.Label(new Rect(bx + pad, by + 96, bw - pad, lineH),
                          Plugin.CurrentBakeFileName(), _hudStyle);
            }
        }
    }
}
