using System.Collections.Generic;
using UnityEngine;

namespace ProceduralTerrain
{
    /// <summary>
    /// Developer debug visualization: LineRenderer overlays, one root GameObject per zone,
    /// rebuilt when the zone's snapshot version changes. Lines are drawn on the renderer's own
    /// GameObjects only.
    /// </summary>
    internal class DebugVizRenderer : MonoBehaviour
    {
        /// <summary>
        /// One root per zone key. A rebuild overwrites the entry, so each zone keeps at most one
        /// root.
        /// </summary>
        private readonly Dictionary<(int x, int z), GameObject> _go = new Dictionary<(int x, int z), GameObject>();
        /// <summary>
        /// Holds the version each zone was last built at. SnapshotChanged compares against it, so a
        /// zone is rebuilt only after its version moves.
        /// </summary>
        private readonly Dictionary<(int x, int z), int> _built = new Dictionary<(int x, int z), int>();

        private static Material _mat;
        /// <summary>
        /// Created once and shared by every line, so the ZTest change in Update reaches all
        /// overlays at the same time.
        /// </summary>
        private static Material Mat()
        {
            if (_mat != null) return _mat;
            var mat = new Material(Shader.Find("Hidden/Internal-Colored"));   // vertex-colored line shader
            mat.hideFlags = HideFlags.HideAndDontSave;
            _mat = mat;
            // Transparent, always-on-top by default; "Occlude" switches the same material's
            // ZTest to LessEqual so buried lines clip like normal world geometry.
            _mat.SetInt("_SrcBlend", 5); _mat.SetInt("_DstBlend", 10); _mat.SetInt("_Cull", 0); _mat.SetInt("_ZWrite", 0);
            _mat.SetInt("_ZTest", 8);   // CompareFunction.Always
            _mat.renderQueue = 5000;
            return _mat;
        }

        private void Update()
        {
            if (!DebugViz.Enabled) return;
            // Set every frame on the shared material, so toggling Occlude needs no rebuild.
            Mat().SetInt("_ZTest", DebugViz.Occlude ? 4 /* LessEqual */ : 8 /* Always */);
            // Only zones whose version changed since the last build come back from the snapshot.
            var snap = DebugViz.SnapshotChanged(_built);
            foreach (var (key, version, polys) in snap)
            {
                // Destroy is deferred to the end of the frame, and the new root takes its place in
                // _go below.
                if (_go.TryGetValue(key, out GameObject old) && old != null) Destroy(old);
                var root = new GameObject(string.Format("PTViz_{0}_{1}", key.x, key.z));
                root.transform.position = Vector3.zero;   // polys are absolute world coords
                int li = 0;
                foreach (var p in polys)
                {
                    var line = new GameObject("l" + (li++));
                    line.transform.SetParent(root.transform, false);
                    var lr = line.AddComponent<LineRenderer>();
                    lr.material = Mat();
                    lr.useWorldSpace = true; lr.widthMultiplier = p.width; lr.numCapVertices = 2;
                    lr.startColor = lr.endColor = p.col;
                    lr.positionCount = p.pts.Length; lr.SetPositions(p.pts);
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
                }
                _go[key] = root; _built[key] = version;
            }
            // Radius-gate visibility per line child (positions are absolute).
            if (DebugViz.Radius > 0f)
            {
                Camera cam = Utils.GetMainCamera();
                if (cam != null)
                {
                    Vector3 camPos = cam.transform.position;
                    // Comparing squared distances avoids a square root per vertex: a Radius of 50
                    // gives 2500.
                    float R2 = DebugViz.Radius * DebugViz.Radius;
                    foreach (var kv in _go)
                    {
                        if (kv.Value == null) continue;
                        var root = kv.Value.transform;
                        int n = root.childCount;
                        for (int i = 0; i < n; i++)
                        {
                            var child = root.GetChild(i);
                            var lr = child.GetComponent<LineRenderer>();
                            if (lr == null || lr.positionCount == 0) continue;
                            bool near = false;
                            // A line shows if any vertex is inside the radius. A long segment that
                            // passes near the camera with both ends far away stays hidden.
                            for (int v = 0; v < lr.positionCount; v++)
                                if ((lr.GetPosition(v) - camPos).sqrMagnitude <= R2) { near = true; break; }
                            // SetActive is called only when the state actually differs.
                            if (child.gameObject.activeSelf != near) child.gameObject.SetActive(near);
                        }
                    }
                }
            }
        }
    }
}
