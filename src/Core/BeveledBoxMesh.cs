/*
 * Builds chamfered box meshes, optionally tapered along one axis, and hands them out either as
 * shared cached copies or as fresh instances. GetShared resolves the bevel and looks up a MeshKey;
 * on a miss it calls Build, which emits 6 inset face quads, 12 slanted edge strips and 8 corner
 * triangles through a Builder. Build then optionally warps every vertex with a Taper and
 * recomputes per-unit normals, UVs and winding, optionally normalizes UVs per unit, and converts
 * the result to a Mesh. The static cache holds its meshes until ClearCache destroys them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Spacefight.Core
{
    /// <summary>
    /// 程序化「切角方块」网格：玩家 / 敌人 / 建筑共用此处生成的网格，碰撞体与视觉尺寸同源。
    /// <para>
    /// <b>切角宽度默认取「最短维」的比例</b>（<see cref="ComputeAutoBevel"/>），并钳位到
    /// <c>[AutoBevelMin, AutoBevelMax]</c>；也可以直接传入固定值。
    /// </para>
    /// </summary>
    public static class BeveledBoxMesh
    {
        /// <summary>切角宽度传 <c>-1</c> = 按最短维自动算。</summary>
        public const float AutoBevel = -1f;

        /// <summary>一个 UV 周期对应的世界米数；1 = 每米铺一次贴图。</summary>
        public const float DefaultUvScale = 1f;

        /// <summary>切角宽度占「最短维」的比例，结果再钳位到 <c>[AutoBevelMin, AutoBevelMax]</c>。</summary>
        private const float AutoBevelRatio = 0.12f;
        /// <summary>
        /// With ratio 0.12, the minimum applies whenever the shortest side is below about 0.067 m
        /// and the maximum whenever it is above 0.375 m.
        /// </summary>
        private const float AutoBevelMin = 0.008f;
        private const float AutoBevelMax = 0.045f;

        /// <summary>
        /// Keyed by the full parameter set after the bevel is resolved. Entries persist across
        /// calls until ClearCache runs.
        /// </summary>
        private static readonly Dictionary<MeshKey, Mesh> Cache = new Dictionary<MeshKey, Mesh>();

        /// <summary>按箱体<b>最短维</b>自动算切角宽度（clamp 到 <c>[0.008, 0.045]</c>）。</summary>
        public static float ComputeAutoBevel(Vector3 size)
        {
            // Example: size (2, 1, 0.5) gives shortest 0.5, and 0.5 × 0.12 = 0.06 clamps to 0.045.
            // Size (0.1, 0.3, 0.3) gives 0.012, which is inside the range and kept.
            float shortest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
            return Mathf.Clamp(shortest * AutoBevelRatio, AutoBevelMin, AutoBevelMax);
        }

        /// <param name="size">世界尺寸（m）</param>
        /// <param name="bevel">切角宽度；传 <c>-1</c>（默认）按最短维自动算</param>
        /// <param name="uvScale">一个 UV 周期对应的世界米数</param>
        /// <param name="normalizeUv">把每个单元（面 / 斜边 / 角）的 UV 收进 <c>[0,1]</c>，让一张贴图铺满整个单元</param>
        /// <param name="taper">渐细形状；<see cref="Taper.Enabled"/> = <c>false</c> 时是普通箱体</param>
        /// <remarks>
        /// 返回缓存的共享网格，不要原地修改；要一个可自由修改的私有副本用 <see cref="Build"/>。
        /// </remarks>
        public static Mesh GetShared(Vector3 size, float bevel = AutoBevel, float uvScale = DefaultUvScale,
                                     bool normalizeUv = false, Taper taper = default(Taper))
        {
            // The bevel is resolved before the key is built, so passing -1 and passing the equal
            // explicit value hit the same entry. For a unit cube, auto gives 0.045.
            float resolved = ResolveBevel(size, bevel);
            var key = new MeshKey(size, resolved, uvScale, normalizeUv, taper);
            Mesh cached;
            // The != null test uses Unity's object comparison, so a cached mesh that was destroyed
            // elsewhere counts as a miss. It is rebuilt and its slot is overwritten.
            if (Cache.TryGetValue(key, out cached) && cached != null)
                return cached;

            Mesh built = Build(size, resolved, uvScale, normalizeUv, taper);
            // Hides the mesh and keeps it out of saved scenes, which is why ClearCache must
            // destroy these meshes explicitly.
            built.hideFlags = HideFlags.HideAndDontSave;
            Cache[key] = built;
            return built;
        }

        /// <summary>生成一份新的 Mesh（调用方拿到后可自由改）；几何与 <see cref="GetShared"/> 完全一致。</summary>
        public static Mesh Build(Vector3 size, float bevel = AutoBevel, float uvScale = DefaultUvScale,
                                 bool normalizeUv = false, Taper taper = default(Taper))
        {
            // Each dimension is floored at 1 mm before any inset math. The cache key still uses
            // the caller's unclamped size.
            size = new Vector3(Mathf.Max(size.x, 0.001f), Mathf.Max(size.y, 0.001f), Mathf.Max(size.z, 0.001f));
            // uvScale is the divisor in ProjectedUv, so tiny or negative values fall back to 1 m
            // per tile.
            if (uvScale < 0.001f) uvScale = DefaultUvScale;
            float resolved = ResolveBevel(size, bevel);
            float shortest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
            // Capping the bevel at 35% of the shortest side keeps every half-extent minus bevel at
            // least 15% of that side. Example: shortest 0.02 auto-resolves to 0.008, under the
            // 0.007 cap, so it becomes 0.007.
            resolved = Mathf.Clamp(resolved, 0f, shortest * 0.35f);

            var half = size * 0.5f;
            var builder = new Builder(uvScale, normalizeUv);
            // The call order fixes the unit order that Builder records. Taper runs after all
            // geometry exists, and UV normalization runs last because RebuildUnit overwrites UVs
            // during tapering.
            BuildFaces(builder, half, resolved);
            BuildEdges(builder, half, resolved);
            BuildCorners(builder, half, resolved);
            if (taper.Enabled) builder.ApplyTaper(taper, half);
            if (normalizeUv) builder.NormalizeAllUv();
            return builder.ToMesh();
        }

        /// <summary>换场景 / 换主题时清掉共享网格（避免 DontSave 资源跨场景残留）。</summary>
        public static void ClearCache()
        {
            foreach (KeyValuePair<MeshKey, Mesh> pair in Cache)
            {
                if (pair.Value == null) continue;
                if (Application.isPlaying)
                    Object.Destroy(pair.Value);
                else
                    Object.DestroyImmediate(pair.Value);
            }
            Cache.Clear();
        }

        /// <summary><c>bevel &lt; 0</c>（默认 <see cref="AutoBevel"/>）= 按最短维自动算；否则直接用传入的值。</summary>
        private static float ResolveBevel(Vector3 size, float bevel)
            => bevel < 0f ? ComputeAutoBevel(size) : bevel;

        // ---- 几何（6 面 + 12 条斜切边 + 8 个角三角面）----------

        private static void BuildFaces(Builder builder, Vector3 half, float bevel)
        {
            for (int axis = 0; axis < 3; axis++)
            for (int side = 0; side < 2; side++)
            {
                // Side 0 is the positive face of the axis, side 1 the negative face.
                float sign = side == 0 ? 1f : -1f;
                // The in-plane axes are chosen cyclically: X faces use (Y, Z), Y faces use (Z, X),
                // Z faces use (X, Y).
                int uAxis = (axis + 1) % 3;
                int vAxis = (axis + 2) % 3;
                Vector3 normal = Axis(axis) * sign;
                Vector3 faceCenter = Axis(axis) * (Get(half, axis) * sign);
                Vector3 u = Axis(uAxis);
                Vector3 v = Axis(vAxis);
                // Each face is inset by the bevel on both in-plane axes. Example: half 1 and bevel
                // 0.045 make the face span ±0.955.
                float uExtent = Get(half, uAxis) - bevel;
                float vExtent = Get(half, vAxis) - bevel;
                Vector3 p0 = faceCenter - u * uExtent - v * vExtent;
                Vector3 p1 = faceCenter + u * uExtent - v * vExtent;
                Vector3 p2 = faceCenter + u * uExtent + v * vExtent;
                Vector3 p3 = faceCenter - u * uExtent + v * vExtent;
                builder.AddQuad(p0, p1, p2, p3, normal, u, v);
            }
        }

        private static void BuildEdges(Builder builder, Vector3 half, float bevel)
        {
            // With no bevel, the six face quads already meet at the box edges, so no strips or
            // corners are added.
            if (bevel <= 1e-5f) return;
            for (int a = 0; a < 3; a++)
            {
                // Each strip runs parallel to axis c and bridges face a and face b. Three axes
                // times four sign pairs give 12 strips.
                int b = (a + 1) % 3;
                int c = (a + 2) % 3;
                for (int sa = 0; sa < 2; sa++)
                for (int sb = 0; sb < 2; sb++)
                {
                    float signA = sa == 0 ? 1f : -1f;
                    float signB = sb == 0 ? 1f : -1f;
                    Vector3 normal = (Axis(a) * signA + Axis(b) * signB).normalized;
                    float cExtent = Get(half, c) - bevel;
                    // e0 lies on face a's rim, which is full along a and inset along b. e1 lies on
                    // face b's rim. The strip therefore shares its long edges exactly with the two
                    // face quads.
                    Vector3 e0 = Axis(a) * (Get(half, a) * signA) + Axis(b) * ((Get(half, b) - bevel) * signB);
                    Vector3 e1 = Axis(a) * ((Get(half, a) - bevel) * signA) + Axis(b) * (Get(half, b) * signB);
                    Vector3 p0 = e0 - Axis(c) * cExtent;
                    Vector3 p1 = e1 - Axis(c) * cExtent;
                    Vector3 p2 = e1 + Axis(c) * cExtent;
                    Vector3 p3 = e0 + Axis(c) * cExtent;
                    // U runs across the slant, and V runs along the strip's length (axis c).
                    Vector3 uAxis = (e1 - e0).normalized;
                    builder.AddQuad(p0, p1, p2, p3, normal, uAxis, Axis(c));
                }
            }
        }

        private static void BuildCorners(Builder builder, Vector3 half, float bevel)
        {
            if (bevel <= 1e-5f) return;
            for (int ix = 0; ix < 8; ix++)
            {
                // Bits 0, 1 and 2 of ix select the X, Y and Z signs. Example: ix = 5 (binary 101)
                // gives (-, +, -).
                float sx = (ix & 1) == 0 ? 1f : -1f;
                float sy = (ix & 2) == 0 ? 1f : -1f;
                float sz = (ix & 4) == 0 ? 1f : -1f;
                Vector3 normal = new Vector3(sx, sy, sz).normalized;
                // Each vertex sits at a corner of one face quad: p0 on the X face, p1 on the Y
                // face, p2 on the Z face. The triangle closes the hole where three edge strips
                // meet.
                Vector3 p0 = new Vector3(half.x * sx, (half.y - bevel) * sy, (half.z - bevel) * sz);
                Vector3 p1 = new Vector3((half.x - bevel) * sx, half.y * sy, (half.z - bevel) * sz);
                Vector3 p2 = new Vector3((half.x - bevel) * sx, (half.y - bevel) * sy, half.z * sz);
                Vector3 uAxis = (p1 - p0).normalized;
                Vector3 vAxis = Vector3.Cross(normal, uAxis).normalized;
                builder.AddTriangle(p0, p1, p2, normal, uAxis, vAxis);
            }
        }

        // ---- 渐细塑形 ---------------------------------------------------------------------

        /// <summary>沿塑形轴取顶点所在截面的位置（0 = 底，1 = 顶），对另两个轴的坐标按剖面缩放并平移。</summary>
        private static Vector3 Warp(Vector3 p, Vector3 half, Taper taper)
        {
            int axis = (int)taper.Axis;
            int uAxis = (axis + 1) % 3;
            int vAxis = (axis + 2) % 3;
            float extent = Get(half, axis);
            // t maps the vertex from -extent…+extent to 0…1. Example: half 1 and coordinate 0 give
            // t = 0.5. A zero-thickness axis uses the middle profile.
            float t = extent > 1e-6f ? Mathf.Clamp01((Get(p, axis) + extent) / (2f * extent)) : 0.5f;
            Vector2 scale = SampleProfile(taper, t);
            Vector2 shift = SampleShift(taper, t);
            Vector3 warped = p;
            // Scale is applied before shift, so shifts move whole cross-sections. The coordinate
            // along the taper axis is never changed.
            Set(ref warped, uAxis, Get(p, uAxis) * scale.x + shift.x);
            Set(ref warped, vAxis, Get(p, vAxis) * scale.y + shift.y);
            return warped;
        }

        /// <summary>Low→Mid 占前半段、Mid→High 占后半段。</summary>
        private static Vector2 SampleProfile(Taper taper, float t)
        {
            // Example: t = 0.25 gives the value halfway between Low and Mid, and t = 0.75 gives
            // halfway between Mid and High.
            if (t <= 0.5f) return Vector2.Lerp(taper.Low, taper.Mid, t * 2f);
            return Vector2.Lerp(taper.Mid, taper.High, (t - 0.5f) * 2f);
        }

        private static Vector2 SampleShift(Taper taper, float t)
        {
            if (t <= 0.5f) return Vector2.Lerp(taper.LowShift, taper.MidShift, t * 2f);
            return Vector2.Lerp(taper.MidShift, taper.HighShift, (t - 0.5f) * 2f);
        }

        // ---- UV / 轴向工具 ------------------------------------------------------------------

        private static Vector2 ProjectedUv(Vector3 p, Vector3 axisU, Vector3 axisV, float uvScale)
            => new Vector2(Vector3.Dot(p, axisU), Vector3.Dot(p, axisV)) / uvScale;

        /// <summary>把一个单元的 UV 按较长边等比收进 <c>[0,1]</c> 并居中；退化单元全部落在中心。</summary>
        private static void NormalizeUvGroup(List<Vector2> uvs, int start, int count)
        {
            // Example: u spanning 0–2 and v spanning 0–1 give span 2 and centre (1, 0.5). UV (0,
            // 0) becomes (0, 0.25), so v fills only 0.25–0.75.
            float minU = float.MaxValue, maxU = float.MinValue;
            float minV = float.MaxValue, maxV = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                Vector2 uv = uvs[start + i];
                if (uv.x < minU) minU = uv.x;
                if (uv.x > maxU) maxU = uv.x;
                if (uv.y < minV) minV = uv.y;
                if (uv.y > maxV) maxV = uv.y;
            }

            // Dividing by the longer extent keeps the aspect ratio and leaves the shorter axis
            // centred with margins.
            float span = Mathf.Max(maxU - minU, maxV - minV);
            if (span < 1e-6f)
            {
                for (int i = 0; i < count; i++)
                    uvs[start + i] = new Vector2(0.5f, 0.5f);
                return;
            }

            float inv = 1f / span;
            float centerU = (minU + maxU) * 0.5f;
            float centerV = (minV + maxV) * 0.5f;
            for (int i = 0; i < count; i++)
            {
                Vector2 uv = uvs[start + i];
                uvs[start + i] = new Vector2(0.5f + (uv.x - centerU) * inv, 0.5f + (uv.y - centerV) * inv);
            }
        }

        private static Vector3 Axis(int axis)
        {
            // Any value other than 0 or 1 maps to Z, the same as in Get and Set.
            switch (axis)
            {
                case 0: return Vector3.right;
                case 1: return Vector3.up;
                default: return Vector3.forward;
            }
        }

        private static float Get(Vector3 v, int axis)
        {
            switch (axis)
            {
                case 0: return v.x;
                case 1: return v.y;
                default: return v.z;
            }
        }

        private static void Set(ref Vector3 v, int axis, float value)
        {
            if (axis == 0) v.x = value;
            else if (axis == 1) v.y = value;
            else v.z = value;
        }

        /// <summary>
        /// 把方盒沿某一轴塑形：沿该轴从低到高的每个截面上，另两个轴的坐标按 <c>Low / Mid / High</c>
        /// 插值缩放，并按对应的 Shift 平移。沿塑形轴的坐标不动。
        /// </summary>
        public struct Taper : System.IEquatable<Taper>
        {
            /// <summary>
            /// default(Taper) has Enabled false and all vectors zero, which Build treats as an
            /// untapered box.
            /// </summary>
            public bool Enabled;
            public TaperAxis Axis;
            /// <summary>
            /// Multipliers for the two non-taper axes at t = 0, 0.5 and 1. Example: Frustum with
            /// low (1,1) and high (0.5,0.5) gets mid (0.75,0.75) and halves the top section.
            /// </summary>
            public Vector2 Low;
            public Vector2 Mid;
            public Vector2 High;
            /// <summary>每层截面的平移。非 <c>Vector2.zero</c> 时截面主轴会<b>弯曲</b>。</summary>
            public Vector2 LowShift;
            public Vector2 MidShift;
            public Vector2 HighShift;

            /// <summary>直截面收束：Mid 取 Low 与 High 的中点，无平移。</summary>
            public static Taper Frustum(TaperAxis axis, Vector2 low, Vector2 high)
                => new Taper { Enabled = true, Axis = axis, Low = low, High = high, Mid = (low + high) * 0.5f };

            /// <summary>指定中段系数；Low→Mid 前段、Mid→High 后段，无平移。</summary>
            public static Taper Waist(TaperAxis axis, Vector2 low, Vector2 mid, Vector2 high)
                => new Taper { Enabled = true, Axis = axis, Low = low, Mid = mid, High = high };

            /// <summary>返回带每层截面平移的副本 ⇒ 截面主轴<b>弯曲</b>。</summary>
            public Taper Shifted(Vector2 lowShift, Vector2 midShift, Vector2 highShift)
            {
                // The struct copy leaves the receiver unchanged. Only the returned value carries
                // the new shifts.
                Taper copy = this;
                copy.LowShift = lowShift; copy.MidShift = midShift; copy.HighShift = highShift;
                return copy;
            }

            /// <summary>任一层截面有平移时为 <c>true</c>。</summary>
            public bool HasShift
                => LowShift != Vector2.zero || MidShift != Vector2.zero || HighShift != Vector2.zero;

            /// <summary>
            /// Compares every field even when Enabled is false, so disabled tapers with different
            /// leftover values become separate cache keys.
            /// </summary>
            public bool Equals(Taper other)
                => Enabled == other.Enabled && Axis == other.Axis
                   && Low == other.Low && Mid == other.Mid && High == other.High
                   && LowShift == other.LowShift && MidShift == other.MidShift && HighShift == other.HighShift;

            public override bool Equals(object obj) => obj is Taper t && Equals(t);

            public override int GetHashCode()
            {
                // Folds every field compared in Equals with multiplier 31, so equal tapers hash
                // alike.
                int h = unchecked(17 * 31 + (Enabled ? 1 : 0));
                h = h * 31 + (int)Axis;
                h = h * 31 + Low.GetHashCode();
                h = h * 31 + Mid.GetHashCode();
                h = h * 31 + High.GetHashCode();
                h = h * 31 + LowShift.GetHashCode();
                h = h * 31 + MidShift.GetHashCode();
                h = h * 31 + HighShift.GetHashCode();
                return h;
            }
        }

        /// <summary>渐细塑形所沿的轴。</summary>
        public enum TaperAxis { X = 0, Y = 1, Z = 2 }

        // ---- 建模助手 ---------------------------------------------------------------------

        private sealed class Builder
        {
            /// <summary>
            /// Capacities match a fully beveled box: 6 face quads plus 12 strips give 72 vertices
            /// and 108 indices, and 8 corner triangles add 24 vertices and 24 indices, for 96 and
            /// 132.
            /// </summary>
            public readonly List<Vector3> Verts = new List<Vector3>(96);
            public readonly List<Vector3> Norms = new List<Vector3>(96);
            public readonly List<Vector2> Uvs = new List<Vector2>(96);
            public readonly List<int> Tris = new List<int>(132);
            private readonly float _uvScale;
            private readonly bool _normalizeUv;

            // 记下每个单元（一个四边形或一个三角形）的顶点数与投影轴，塑形后据此重建 UV 与法线
            private readonly List<int> _unitSize = new List<int>(26);
            private readonly List<Vector3> _unitAxisU = new List<Vector3>(26);
            private readonly List<Vector3> _unitAxisV = new List<Vector3>(26);

            public Builder(float uvScale, bool normalizeUv)
            {
                _uvScale = uvScale;
                _normalizeUv = normalizeUv;
            }

            public void AddQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal, Vector3 axisU, Vector3 axisV)
            {
                // Base index of this unit's first vertex. Triangle indices are offsets from it.
                int v = Verts.Count;
                Verts.Add(p0); Verts.Add(p1); Verts.Add(p2); Verts.Add(p3);
                Norms.Add(normal); Norms.Add(normal); Norms.Add(normal); Norms.Add(normal);
                Uvs.Add(ProjectedUv(p0, axisU, axisV, _uvScale));
                Uvs.Add(ProjectedUv(p1, axisU, axisV, _uvScale));
                Uvs.Add(ProjectedUv(p2, axisU, axisV, _uvScale));
                Uvs.Add(ProjectedUv(p3, axisU, axisV, _uvScale));
                // Records how many vertices the unit has and its projection axes. ApplyTaper and
                // NormalizeAllUv walk units in this same order.
                _unitSize.Add(4); _unitAxisU.Add(axisU); _unitAxisV.Add(axisV);
                // 绕序按声明的法线方向决定：cross(p1-p0, p2-p0) 与法线反向时翻转
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal) < 0f)
                {
                    // Swapping the last two indices flips the triangle so its cross product points
                    // along the declared normal.
                    Tris.Add(v); Tris.Add(v + 2); Tris.Add(v + 1);
                    Tris.Add(v); Tris.Add(v + 3); Tris.Add(v + 2);
                }
                else
                {
                    Tris.Add(v); Tris.Add(v + 1); Tris.Add(v + 2);
                    Tris.Add(v); Tris.Add(v + 2); Tris.Add(v + 3);
                }
            }

            public void AddTriangle(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 normal, Vector3 axisU, Vector3 axisV)
            {
                int v = Verts.Count;
                Verts.Add(p0); Verts.Add(p1); Verts.Add(p2);
                Norms.Add(normal); Norms.Add(normal); Norms.Add(normal);
                Uvs.Add(ProjectedUv(p0, axisU, axisV, _uvScale));
                Uvs.Add(ProjectedUv(p1, axisU, axisV, _uvScale));
                Uvs.Add(ProjectedUv(p2, axisU, axisV, _uvScale));
                _unitSize.Add(3); _unitAxisU.Add(axisU); _unitAxisV.Add(axisV);
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal) < 0f)
                {
                    Tris.Add(v); Tris.Add(v + 2); Tris.Add(v + 1);
                }
                else
                {
                    Tris.Add(v); Tris.Add(v + 1); Tris.Add(v + 2);
                }
            }

            /// <summary>
            /// 塑形所有顶点后，按每个单元塑形后的实际几何重算 UV 框架与法线，再把三角绕序校一遍。
            /// </summary>
            public void ApplyTaper(Taper taper, Vector3 half)
            {
                // Every vertex is warped before any unit is rebuilt, because RebuildUnit reads the
                // warped positions.
                for (int i = 0; i < Verts.Count; i++)
                    Verts[i] = Warp(Verts[i], half, taper);

                int start = 0;
                for (int u = 0; u < _unitSize.Count; u++)
                {
                    // Units are contiguous in the vertex lists, so a running start index plus each
                    // recorded size locates them.
                    RebuildUnit(start, _unitSize[u], _unitAxisU[u], _unitAxisV[u]);
                    start += _unitSize[u];
                }
                // Runs after RebuildUnit so triangles are checked against the recomputed normals.
                RefixWinding();
            }

            /// <summary>绕序校验与翻转：所有单元都校过一遍。</summary>
            private void RefixWinding()
            {
                // Each unit's vertices share one normal, so the first vertex's normal stands for
                // the whole triangle.
                for (int t = 0; t + 2 < Tris.Count; t += 3)
                {
                    int a = Tris[t], b = Tris[t + 1], c = Tris[t + 2];
                    if (Vector3.Dot(Vector3.Cross(Verts[b] - Verts[a], Verts[c] - Verts[a]), Norms[a]) < 0f)
                    {
                        Tris[t + 1] = c; Tris[t + 2] = b;
                    }
                }
            }

            /// <summary>
            /// 用单元塑形后的实际几何重算 UV 框架与法线：新的 U 轴取单元边方向在平面内的投影，
            /// V 轴由法线与 U 轴叉乘得到，方向都与塑形前的投影轴保持同向。
            /// </summary>
            private void RebuildUnit(int start, int count, Vector3 oldAxisU, Vector3 oldAxisV)
            {
                Vector3 p0 = Verts[start], p1 = Verts[start + 1], p2 = Verts[start + 2];
                Vector3 g1, g2;
                if (count >= 4)
                {
                    Vector3 p3 = Verts[start + 3];
                    // For quads, opposite edges are summed, averaging the two U-direction and two
                    // V-direction edges of a possibly non-planar warped quad.
                    g1 = (p1 - p0) + (p2 - p3);
                    g2 = (p3 - p0) + (p2 - p1);
                }
                else
                {
                    g1 = p1 - p0;
                    g2 = p2 - p0;
                }
                Vector3 n = Vector3.Cross(g1, g2);
                // On a degenerate unit the pre-taper normal and UVs are kept.
                if (n.sqrMagnitude < 1e-14f) return;  // 退化几何保持原有值
                n.Normalize();
                // The recomputed normal is flipped to the same side as the unit's original normal.
                if (Vector3.Dot(n, Norms[start]) < 0f) n = -n;  // 几何法线与塑形前同向
                // Removes the normal component of g1 so U lies in the unit's plane.
                Vector3 uAxis = g1 - n * Vector3.Dot(g1, n);
                if (uAxis.sqrMagnitude < 1e-14f) return;
                uAxis.Normalize();
                // U and V are flipped toward the old projection axes so texture direction matches
                // the untapered mesh.
                if (Vector3.Dot(uAxis, oldAxisU) < 0f) uAxis = -uAxis;
                Vector3 vAxis = Vector3.Cross(n, uAxis).normalized;
                if (Vector3.Dot(vAxis, oldAxisV) < 0f) vAxis = -vAxis;
                for (int i = 0; i < count; i++)
                {
                    int v = start + i;
                    // UVs are reprojected from warped positions, so tapered areas keep metre-based
                    // tiling.
                    Uvs[v] = ProjectedUv(Verts[v], uAxis, vAxis, _uvScale);
                    Norms[v] = n;
                }
            }

            /// <summary>把每个单元的 UV 各自收进 <c>[0,1]</c>（仅在启用 normalizeUv 时）。</summary>
            public void NormalizeAllUv()
            {
                // Build only calls this when normalizeUv is set, so this guard matters only for
                // other callers.
                if (!_normalizeUv) return;
                int start = 0;
                for (int u = 0; u < _unitSize.Count; u++)
                {
                    NormalizeUvGroup(Uvs, start, _unitSize[u]);
                    start += _unitSize[u];
                }
            }

            public Mesh ToMesh()
            {
                // SetTriangles targets submesh 0. Normals come from the Builder lists and are not
                // recalculated here.
                var mesh = new Mesh { name = "BeveledBox" };
                mesh.SetVertices(Verts);
                mesh.SetNormals(Norms);
                mesh.SetUVs(0, Uvs);
                mesh.SetTriangles(Tris, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        private readonly struct MeshKey : System.IEquatable<MeshKey>
        {
            /// <summary>
            /// Stores size components separately. Lookups use exact float equality, so sizes that
            /// differ by rounding get separate meshes.
            /// </summary>
            private readonly float _x, _y, _z, _bevel, _uvScale;
            private readonly bool _normalizeUv;
            private readonly Taper _taper;

            public MeshKey(Vector3 size, float bevel, float uvScale, bool normalizeUv, Taper taper)
            {
                _x = size.x; _y = size.y; _z = size.z;
                _bevel = bevel; _uvScale = uvScale; _normalizeUv = normalizeUv; _taper = taper;
            }

            /// <summary>
            /// Equality covers every Build input after bevel resolution, matching the hash fields
            /// below.
            /// </summary>
            public bool Equals(MeshKey other)
                => _x == other._x && _y == other._y && _z == other._z
                   && _bevel == other._bevel && _uvScale == other._uvScale
                   && _normalizeUv == other._normalizeUv && _taper.Equals(other._taper);

            public override bool Equals(object obj) => obj is MeshKey k && Equals(k);

            public override int GetHashCode()
            {
                int h = unchecked(17 * 31 + _x.GetHashCode());
                h = h * 31 + _y.GetHashCode();
                h = h * 31 + _z.GetHashCode();
                h = h * 31 + _bevel.GetHashCode();
                h = h * 31 + _uvScale.GetHashCode();
                h = h * 31 + (_normalizeUv ? 1 : 0);
                h = h * 31 + _taper.GetHashCode();
                return h;
            }
        }
    }
}
