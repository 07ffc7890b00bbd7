/*
 * Builds a cockpit interior entirely at runtime and projects two named anchors to screen
 * rectangles. On Awake it moves itself directly under the camera with an identity local transform.
 * It then creates one shared unit-box mesh and spawns a scaled, rotated child box for each Layout
 * entry, plus an empty transform for each anchor. Materials are created on demand and cached: one
 * per glow colour, and one per body face and facing tier. TryGetRect reads the anchor transforms
 * and the camera, so it only yields a rect after Build has run with a camera present. OnDestroy
 * releases the cached materials and the mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Spacefight.Ship {

    /// <summary>纯运行时生成的驾驶舱内部几何。</summary>
    [DisallowMultipleComponent]
    public class CockpitInterior : MonoBehaviour {

        /// <summary>
        /// The most recently enabled instance. OnDisable clears it only if it still points at this
        /// instance, so a later-enabled instance is not overwritten.
        /// </summary>
        public static CockpitInterior Current { get; private set; }

        public Transform GeometryRoot { get { return _geometryRoot; } }
        /// <summary>
        /// Looks through this object and its ancestors for a Camera and caches it. While nothing is
        /// found, each access repeats the search.
        /// </summary>
        public Camera Cam {
            get {
                if (_camera == null) _camera = GetComponentInParent<Camera>();
                return _camera;
            }
        }

        /// <summary>
        /// Holds one additive material per glow Face, shared by every glowing part of that colour.
        /// </summary>
        private readonly Dictionary<Face, Material> _glowMaterials = new Dictionary<Face, Material>();
        /// <summary>
        /// Body materials, keyed by face and facing tier packed into one int (see GetMaterial).
        /// </summary>
        private readonly Dictionary<int, Material> _facingMaterials = new Dictionary<int, Material>();

        private Transform _geometryRoot;
        /// <summary>
        /// Indexed by (int)AnchorId, and filled in Anchors array order by Build. It stays null if
        /// Build returned early.
        /// </summary>
        private Transform[] _anchorTransforms;
        private Camera _camera;
        /// <summary>
        /// A single mesh shared by every part's MeshFilter. It is a unit cube, so each part's
        /// localScale is its size in metres.
        /// </summary>
        private Mesh _boxMesh;

        public enum AnchorId {
            Dash,
            Canopy
        }

        /// <summary>
        /// Px/Py/Pz is the local position under this transform. W and H are the anchor's width and
        /// height in metres, which TryGetRect projects to pixels.
        /// </summary>
        private struct AnchorSpec {
            public string Name;
            public float Px, Py, Pz;
            public float W, H;
        }

        private enum Face {
            Shell,
            Plate,
            Dark,
            GlowCyan,
            GlowAmber,
            GlowViolet
        }

        private enum Facing {
            Up,
            Side,
            Down
        }

        /// <summary>
        /// Px/Py/Pz is the local position under the geometry root. Sx/Sy/Sz is the box size in
        /// metres, and Ex/Ey/Ez are Euler angles in degrees. FacingTier reads Ex and Py to pick a
        /// shading tier.
        /// </summary>
        private struct Part {
            public string Name;
            public Face Face;
            public float Px, Py, Pz;
            public float Sx, Sy, Sz;
            public float Ex, Ey, Ez;
        }

        /// <summary>
        /// The order of this array must match the AnchorId enum: Dash = 0 and Canopy = 1 index both
        /// this array and _anchorTransforms.
        /// </summary>
        private static readonly AnchorSpec[] Anchors = {
            A("anchor_dash",    0f, -0.285f, 0.695f,  0.91f, 0.19f),
            A("anchor_canopy",  0f,  0.10f,  0.62f,   1.10f, 0.36f),
        };

        /// <summary>把锚点投影到屏幕，返回 GUI 坐标系（左上为原点）下的矩形。</summary>
        public bool TryGetRect(AnchorId id, out Rect rect) {
            // Every early return leaves rect at its default, so callers should test the bool
            // before using it.
            rect = default(Rect);
            Camera cam = Cam;
            if (cam == null) return false;
            // The length check guards _anchorTransforms against a value past its end, and the null
            // checks cover Build never having run.
            int index = (int)id;
            if (_anchorTransforms == null || index >= _anchorTransforms.Length || _anchorTransforms[index] == null) return false;

            Transform anchor = _anchorTransforms[index];
            AnchorSpec spec = Anchors[index];
            Vector3 center = cam.WorldToScreenPoint(anchor.position);
            // A screen z at or below 0.01 means the anchor is at or behind the camera plane, where
            // the projected x/y would not be usable.
            if (center.z <= 0.01f) return false;
            // Projects points half a width along the anchor's right axis and half a height along
            // its up axis. The pixel distance from the centre gives the half-extents, and Abs
            // keeps them positive whichever way the projection flips.
            Vector3 right = cam.WorldToScreenPoint(anchor.position + anchor.right * (spec.W * 0.5f));
            Vector3 top = cam.WorldToScreenPoint(anchor.position + anchor.up * (spec.H * 0.5f));
            float halfW = Mathf.Abs(right.x - center.x);
            float halfH = Mathf.Abs(top.y - center.y);
            // Rejects rects under one pixel in half-width or half-height, such as an anchor seen
            // edge-on or very far away.
            if (halfW < 1f || halfH < 1f) return false;
            // Screen space has its origin at the bottom left, while GUI space has it at the top
            // left. With Screen.height 1080, center.y 200 and halfH 50: guiY = 880 and rect.y =
            // 830.
            float guiY = Screen.height - center.y;
            rect = new Rect(center.x - halfW, guiY - halfH, halfW * 2f, halfH * 2f);
            return true;
        }

        /// <summary>
        /// The reparenting has to happen first, because Build places everything in camera-local
        /// space and does nothing if no camera is found.
        /// </summary>
        private void Awake() {
            EnsureCameraParent();
            Build();
        }

        private void OnEnable() {
            Current = this;
        }

        private void OnDisable() {
            if (Current == this) Current = null;
        }

        /// <summary>
        /// The materials use HideAndDontSave, which Unity does not unload with the scene, so they
        /// and the runtime mesh are destroyed here explicitly.
        /// </summary>
        private void OnDestroy() {
            DestroyMaterials(_glowMaterials);
            DestroyMaterials(_facingMaterials);
            _glowMaterials.Clear();
            _facingMaterials.Clear();
            if (_boxMesh != null) {
                Object.Destroy(_boxMesh);
                _boxMesh = null;
            }
        }

        /// <summary>
        /// Destroys each non-null material value. The caller clears the dictionary afterwards.
        /// </summary>
        private void DestroyMaterials<TKey>(Dictionary<TKey, Material> table) {
            foreach (KeyValuePair<TKey, Material> kv in table) {
                if (kv.Value != null) Object.Destroy(kv.Value);
            }
        }

        /// <summary>把自己停到相机下面；若层级完全不对也要给出兜底，而不是让场景直接炸掉。</summary>
        private void EnsureCameraParent() {
            Camera cam = Cam;
            if (cam == null) {
                Debug.LogWarning("[Cockpit] 场景里找不到相机，座舱几何已跳过构建。", this);
                return;
            }
            // SetParent with worldPositionStays false is used because only the local offset
            // matters. This applies even when the camera is a more distant ancestor rather than
            // the direct parent.
            if (transform.parent != cam.transform) {
                transform.SetParent(cam.transform, false);
            }
            // Resets the local transform so the camera-space coordinates in Layout and Anchors map
            // directly onto the camera.
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
        }

        /// <summary>运行时在本地坐标系里铺内部构件。所有几何都定义在相机局部空间。</summary>
        private void Build() {
            // Returns early if already built or if there is no camera, so a second call never
            // duplicates the geometry.
            if (_geometryRoot != null || Cam == null) return;

            _boxMesh = BuildBoxMesh();

            var root = new GameObject("Geometry");
            _geometryRoot = root.transform;
            _geometryRoot.SetParent(transform, false);

            // All parts share _boxMesh, so it must exist before this loop.
            for (int i = 0; i < Layout.Length; i++) BuildPart(Layout[i]);

            _anchorTransforms = new Transform[Anchors.Length];
            for (int i = 0; i < Anchors.Length; i++) {
                var anchor = new GameObject(Anchors[i].Name);
                // The anchors are parented to this transform rather than the geometry root. They
                // keep the default identity local rotation, so their right and up axes match the
                // camera's.
                anchor.transform.SetParent(transform, false);
                anchor.transform.localPosition = new Vector3(Anchors[i].Px, Anchors[i].Py, Anchors[i].Pz);
                _anchorTransforms[i] = anchor.transform;
            }
        }

        private static Part P(string name, Face face, float px, float py, float pz, float sx, float sy, float sz, float ex, float ey, float ez) {
            return new Part { Name = name, Face = face, Px = px, Py = py, Pz = pz, Sx = sx, Sy = sy, Sz = sz, Ex = ex, Ey = ey, Ez = ez };
        }

        private static AnchorSpec A(string name, float px, float py, float pz, float w, float h) {
            return new AnchorSpec { Name = name, Px = px, Py = py, Pz = pz, W = w, H = h };
        }

        private void BuildPart(Part part) {
            var go = new GameObject(part.Name);
            // The parts take this object's layer, so camera culling and layer-based rendering
            // treat them the same as the cockpit object.
            go.layer = gameObject.layer;
            go.transform.SetParent(_geometryRoot, false);
            go.transform.localPosition = new Vector3(part.Px, part.Py, part.Pz);
            go.transform.localRotation = Quaternion.Euler(part.Ex, part.Ey, part.Ez);
            go.transform.localScale = new Vector3(part.Sx, part.Sy, part.Sz);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _boxMesh;

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetMaterial(part.Face, part);
            // Shadows, light and reflection probes, and motion vectors are all turned off for
            // these camera-attached boxes.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }

        private Material GetMaterial(Face face, Part part) {
            // This depends on enum order: GlowCyan, GlowAmber and GlowViolet are the values from
            // GlowCyan onwards, so any Face added after them would also be treated as a glow.
            if (face >= Face.GlowCyan) {
                Material glow;
                // Unity's == null check also catches a cached material that has been destroyed; in
                // that case the material is recreated and the cache entry replaced.
                if (_glowMaterials.TryGetValue(face, out glow) && glow != null) return glow;
                glow = MakeGlowMaterial(face);
                glow.hideFlags = HideFlags.HideAndDontSave;
                _glowMaterials[face] = glow;
                return glow;
            }

            // Facing takes values 0 to 2, so it fits in the low two bits. For example, Plate (1)
            // with Down (2) gives key (1<<2)|2 = 6, and Shell (0) with Up (0) gives 0.
            int key = ((int)face << 2) | (int)FacingTier(part);
            Material body;
            if (_facingMaterials.TryGetValue(key, out body) && body != null) return body;
            body = MakeBodyMaterial(face, FacingTier(part));
            body.hideFlags = HideFlags.HideAndDontSave;
            _facingMaterials[key] = body;
            return body;
        }

        /// <summary>斜面独立调亮/压暗，降低同一外壳材质上下板、侧墙相接的块状感。</summary>
        private static Facing FacingTier(Part part) {
            // The tilt rule comes first. dash_body (Ex -30, Py -0.447) is Side, not Down.
            // stick_base_L (Ex -12, Py -0.5) is Down, canopy_top (Py 0.425) is Up, and anything
            // between -0.35 and 0.15 is Side.
            if (part.Ex < -20f) return Facing.Side;
            if (part.Py > 0.15f) return Facing.Up;
            if (part.Py < -0.35f) return Facing.Down;
            return Facing.Side;
        }

        private Material MakeBodyMaterial(Face face, Facing facing) {
            Shader lit = Spacefight.Core.RenderShaderUtil.FindLit();
            // Falls back to Unlit/Color when no lit shader is returned. The property setters below
            // skip whatever properties that shader lacks.
            var mat = new Material(lit != null ? lit : Shader.Find("Unlit/Color"));
            mat.name = "Cockpit_" + face + "_" + facing;

            Color color;
            float metallic;
            float smoothness;
            Color glow;
            switch (face) {
                case Face.Plate:
                    color = new Color(0.235f, 0.262f, 0.318f);
                    metallic = 0.30f;
                    smoothness = 0.34f;
                    glow = new Color(0.052f, 0.062f, 0.082f);
                    break;
                case Face.Dark:
                    color = new Color(0.090f, 0.103f, 0.132f);
                    metallic = 0.22f;
                    smoothness = 0.28f;
                    glow = new Color(0.022f, 0.027f, 0.036f);
                    break;
                default:
                    color = new Color(0.155f, 0.180f, 0.228f);
                    metallic = 0.72f;
                    smoothness = 0.52f;
                    glow = new Color(0.038f, 0.048f, 0.064f);
                    break;
            }

            // Up parts get 1.75 times the emission and Down parts 0.45 times. The lerp factor is 1
            // for Up, 0.5 for Side and 0 for Down, which scales the base colour by 1.08, 0.95 and
            // 0.82 respectively.
            float glowScale = facing == Facing.Up ? 1.75f : facing == Facing.Down ? 0.45f : 1f;
            glow *= glowScale;
            color *= Mathf.Lerp(0.82f, 1.08f, 1f - (int)facing * 0.5f);

            // Both common property-name variants are set (_BaseColor/_Color and
            // _Smoothness/_Glossiness), so whichever shader was found receives the values.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", smoothness);
            // _Surface 0 selects the opaque surface type on shaders that expose this property.
            if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f);
            Spacefight.Core.RenderShaderUtil.ConfigureEmission(mat, glow);
            return mat;
        }

        private Material MakeGlowMaterial(Face face) {
            Shader add = Spacefight.Core.RenderShaderUtil.FindAdditiveTransparent();
            // Falls back to Sprites/Default if no additive shader is returned.
            var mat = new Material(add != null ? add : Shader.Find("Sprites/Default"));
            mat.name = "Cockpit_" + face;
            Spacefight.Core.RenderShaderUtil.ConfigureAdditiveBlend(mat);

            Color color;
            switch (face) {
                case Face.GlowAmber:
                    // Components above 1 give colour values above normal display range. With
                    // additive blending, these glows brighten whatever is behind them.
                    color = new Color(1.9f, 1.28f, 0.18f);
                    break;
                case Face.GlowViolet:
                    color = new Color(0.95f, 0.42f, 1.75f);
                    break;
                default:
                    color = new Color(0.28f, 1.62f, 1.90f);
                    break;
            }
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            return mat;
        }

        private static Mesh BuildBoxMesh() {
            Vector3[] axes = {
                Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left
            };
            // Each of the 6 faces gets its own 4 vertices (24 in total) so it can have a flat
            // normal, and 2 triangles (36 indices).
            var vertices = new Vector3[24];
            var normals = new Vector3[24];
            var triangles = new int[36];

            for (int a = 0; a < 6; a++) {
                Vector3 axis = axes[a];
                // Cross(axis, up) would be zero if up were parallel to axis, so the up and down
                // faces use forward as the reference instead.
                Vector3 up = Mathf.Abs(axis.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 side = Vector3.Cross(axis, up).normalized;
                Vector3 topTangent = Vector3.Cross(side, axis).normalized;
                int v = a * 4;
                // Every component is ±0.5, so the box spans -0.5 to 0.5 on each axis, centred at
                // the origin.
                vertices[v] = (axis - side - topTangent) * 0.5f;
                vertices[v + 1] = (axis + side - topTangent) * 0.5f;
                vertices[v + 2] = (axis + side + topTangent) * 0.5f;
                vertices[v + 3] = (axis - side + topTangent) * 0.5f;
                // All four vertices of a face share the face axis as their normal, which gives
                // flat shading with hard edges between faces.
                for (int i = 0; i < 4; i++) normals[v + i] = axis;

                int t = a * 6;
                triangles[t] = v;
                triangles[t + 1] = v + 2;
                triangles[t + 2] = v + 1;
                triangles[t + 3] = v;
                triangles[t + 4] = v + 3;
                triangles[t + 5] = v + 2;
            }

            var mesh = new Mesh {
                name = "CockpitBox",
                vertices = vertices,
                normals = normals,
                triangles = triangles,
            };
            // Bounds are computed from the ±0.5 vertices, giving a unit box that renderers scale
            // by each part's transform.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>驾驶舱坐标：X 右，Y 上，Z 前。单位是米。</summary>
        private static readonly Part[] Layout = {
            // 底部仪表台：接住鼠标拖出画面的视线，同时避免 HUD 飘在真空里。
            P("dash_body",      Face.Shell, 0f, -0.447f, 0.560f, 1.120f, 0.280f, 0.340f, -30f, 0f, 0f),
            P("dash_recess",    Face.Dark,  0f, -0.312f, 0.690f, 0.940f, 0.030f, 0.045f, -8f, 0f, 0f),
            P("dash_face",      Face.Plate, 0f, -0.300f, 0.720f, 1.000f, 0.230f, 0.050f, -8f, 0f, 0f),
            P("dash_trim",      Face.GlowCyan, 0f, -0.181f, 0.676f, 0.980f, 0.014f, 0.030f, -8f, 0f, 0f),
            P("dash_lip",       Face.Dark,  0f, -0.372f, 0.605f, 1.040f, 0.026f, 0.070f, -30f, 0f, 0f),
            P("dash_vent_a",    Face.Dark,  0f, -0.246f, 0.700f, 0.700f, 0.016f, 0.028f, -8f, 0f, 0f),
            P("dash_vent_b",    Face.Dark,  0f, -0.226f, 0.706f, 0.700f, 0.016f, 0.028f, -8f, 0f, 0f),
            P("dash_vent_c",    Face.Dark,  0f, -0.206f, 0.712f, 0.700f, 0.016f, 0.028f, -8f, 0f, 0f),
            P("mid_console",    Face.Plate, 0f, -0.360f, 0.690f, 0.240f, 0.150f, 0.300f, -42f, 0f, 0f),
            P("mid_glow",       Face.GlowAmber, 0f, -0.352f, 0.735f, 0.014f, 0.110f, 0.220f, -42f, 0f, 0f),

            // 两侧控制台与舷窗框。
            P("console_L",      Face.Plate, -0.660f, -0.259f, 0.800f, 0.260f, 0.185f, 0.050f, 0f, 40f, 0f),
            P("console_R",      Face.Plate,  0.660f, -0.259f, 0.800f, 0.260f, 0.185f, 0.050f, 0f, -40f, 0f),
            P("console_side_L", Face.Dark,  -0.741f, -0.221f, 0.720f, 0.052f, 0.155f, 0.230f, -14f, 40f, 0f),
            P("console_side_R", Face.Dark,   0.741f, -0.221f, 0.720f, 0.052f, 0.155f, 0.230f, -14f, -40f, 0f),
            P("console_gl_L",   Face.GlowAmber, -0.639f, -0.334f, 0.825f, 0.240f, 0.012f, 0.020f, 0f, 40f, 0f),
            P("console_gl_R",   Face.GlowAmber,  0.639f, -0.334f, 0.825f, 0.240f, 0.012f, 0.020f, 0f, -40f, 0f),
            P("console_btn_L1", Face.GlowCyan, -0.716f, -0.301f, 0.856f, 0.088f, 0.014f, 0.030f, 0f, 40f, 0f),
            P("console_btn_L2", Face.Dark,     -0.612f, -0.315f, 0.823f, 0.088f, 0.014f, 0.030f, 0f, 40f, 0f),
            P("console_btn_R1", Face.Dark,      0.612f, -0.315f, 0.823f, 0.088f, 0.014f, 0.030f, 0f, -40f, 0f),
            P("console_btn_R2", Face.GlowAmber,  0.716f, -0.301f, 0.856f, 0.088f, 0.014f, 0.030f, 0f, -40f, 0f),
            P("stick_grip_L",   Face.Plate, -0.352f, -0.420f, 0.880f, 0.058f, 0.190f, 0.058f, -18f, 0f, -6f),
            P("stick_base_L",   Face.Shell, -0.358f, -0.500f, 0.870f, 0.140f, 0.060f, 0.140f, -12f, 0f, 0f),
            P("stick_tip_L",    Face.GlowAmber, -0.352f, -0.339f, 0.908f, 0.036f, 0.016f, 0.036f, -18f, 0f, -6f),
            P("stick_grip_R",   Face.Plate,  0.352f, -0.420f, 0.880f, 0.058f, 0.190f, 0.058f, -18f, 0f, 6f),
            P("stick_base_R",   Face.Shell,  0.358f, -0.500f, 0.870f, 0.140f, 0.060f, 0.140f, -12f, 0f, 0f),
            P("stick_tip_R",    Face.GlowCyan,  0.352f, -0.339f, 0.908f, 0.036f, 0.016f, 0.036f, -18f, 0f, 6f),
            P("pedal_L",        Face.Dark, -0.315f, -0.600f, 0.790f, 0.180f, 0.030f, 0.130f, -58f, 0f, 0f),
            P("pedal_R",        Face.Dark,  0.315f, -0.600f, 0.790f, 0.180f, 0.030f, 0.130f, -58f, 0f, 0f),

            // 侧壁与肋骨：把舷窗周围补成连续的驾驶舱。
            P("wall_L",         Face.Shell,  -1.235f, -0.050f, 1.300f, 0.060f, 1.100f, 1.780f, 0f, -43.5f, 0f),
            P("wall_R",         Face.Shell,   1.235f, -0.050f, 1.300f, 0.060f, 1.100f, 1.780f, 0f, 43.5f, 0f),
            P("wall_gl_L",      Face.GlowViolet, -1.196f, -0.050f, 1.320f, 0.012f, 0.060f, 1.500f, 0f, -43.5f, 0f),
            P("wall_gl_R",      Face.GlowViolet,  1.196f, -0.050f, 1.320f, 0.012f, 0.060f, 1.500f, 0f, 43.5f, 0f),
            P("wall_rib_L1",    Face.Shell, -1.140f, -0.050f, 1.380f, 0.030f, 1.060f, 0.045f, 0f, -43.5f, 0f),
            P("wall_rib_R1",    Face.Shell,  1.140f, -0.050f, 1.380f, 0.030f, 1.060f, 0.045f, 0f, 43.5f, 0f),
            P("wall_panel_L1",  Face.Dark, -1.150f, -0.220f, 1.180f, 0.038f, 0.300f, 0.860f, 0f, -43.5f, 0f),
            P("wall_panel_L2",  Face.Dark, -1.150f,  0.300f, 1.560f, 0.038f, 0.300f, 0.860f, 0f, -43.5f, 0f),
            P("wall_panel_R1",  Face.Dark,  1.150f, -0.220f, 1.180f, 0.038f, 0.300f, 0.860f, 0f, 43.5f, 0f),
            P("wall_panel_R2",  Face.Dark,  1.150f,  0.300f, 1.560f, 0.038f, 0.300f, 0.860f, 0f, 43.5f, 0f),

            // 上沿与横梁：不是一圈薄边框，而是有实体的舱体转折。
            P("canopy_top",     Face.Shell, 0f,  0.425f, 0.620f, 1.450f, 0.200f, 0.100f, 0f, 0f, 0f),
            P("canopy_gl",      Face.GlowCyan, 0f,  0.321f, 0.674f, 1.430f, 0.014f, 0.028f, 0f, 0f, 0f),
            P("rib_c",          Face.Dark, 0f,  0.322f, 0.640f, 0.030f, 0.026f, 0.115f, 0f, 0f, 0f),
            P("rib_L",          Face.Dark, -0.430f, 0.322f, 0.640f, 0.030f, 0.026f, 0.115f, 0f, 0f, 0f),
            P("rib_R",          Face.Dark,  0.430f, 0.322f, 0.640f, 0.030f, 0.026f, 0.115f, 0f, 0f, 0f),
            P("pillar_L",       Face.Shell, -0.500f, 0.077f, 0.620f, 0.660f, 0.050f, 0.050f, 0f, 0f, 53f),
            P("pillar_R",       Face.Shell,  0.500f, 0.077f, 0.620f, 0.660f, 0.050f, 0.050f, 0f, 0f, -53f),
            P("pillar_gl_L",    Face.GlowCyan, -0.500f, 0.077f, 0.650f, 0.660f, 0.012f, 0.020f, 0f, 0f, 53f),
            P("pillar_gl_R",    Face.GlowCyan,  0.500f, 0.077f, 0.650f, 0.660f, 0.012f, 0.020f, 0f, 0f, -53f),
            P("pillar_root_L",  Face.Plate, -0.404f, -0.245f, 0.672f, 0.145f, 0.105f, 0.075f, -8f, 0f, 8f),
            P("pillar_root_R",  Face.Plate,  0.404f, -0.245f, 0.672f, 0.145f, 0.105f, 0.075f, -8f, 0f, -8f),

            P("seat_wing_L",    Face.Shell, -0.560f, -0.400f, 0.700f, 0.055f, 0.260f, 0.130f, 0f, 22f, 0f),
            P("seat_wing_R",    Face.Shell,  0.560f, -0.400f, 0.700f, 0.055f, 0.260f, 0.130f, 0f, -22f, 0f),
            P("seat_gl_L",      Face.GlowViolet, -0.548f, -0.400f, 0.710f, 0.014f, 0.200f, 0.020f, 0f, 22f, 0f),
            P("seat_gl_R",      Face.GlowViolet,  0.548f, -0.400f, 0.710f, 0.014f, 0.200f, 0.020f, 0f, -22f, 0f),

            // 头枕与顶栏：给后方贴面 HUD 一个明确、很近的深度支撑。
            P("headrest",       Face.Dark,   0f,  0.150f, -0.180f, 0.300f, 0.420f, 0.110f, 0f, 0f, 0f),
            P("headrest_bar",   Face.GlowAmber, 0f, 0.310f, -0.150f, 0.280f, 0.014f, 0.030f, 0f, 0f, 0f),
        };
    }
}
