/*
 * Builds the thruster flame's textures, materials and meshes on first request and caches each in a
 * static field, so later callers share one instance. Each public getter checks its field and calls
 * the matching Build method only when that field is null. The material getters read the texture
 * getters, so asking for a material first also builds its mask. The masks are white RGBA32 images
 * whose alpha holds the shape, computed from an integer hash through tiled value noise and fractal
 * sums. The plume mesh revolves the RingT/RingR profile, and the quad is a fixed four-vertex
 * square.
 */
using UnityEngine;
using UnityEngine.Rendering;

using Spacefight.Core;

namespace Spacefight.Effects
{
    // Procedural, runtime-built resources shared by the thruster flame.
    //
    //   * Plume mesh  -- surface of revolution along -Z, built from the RingT (axial position)
    //     and RingR (radius) profile.
    //   * Its UVs are u = angle around the axis (repeating) and v = the ring's RingT value.
    //   * Masks: a 64 x 256 soft plume mask (axis 0..1), a 128 x 128 radial glow, and a
    //     unit quad for billboarded use.
    //
    // Noise is deterministic value noise without random state, so every run builds identical maps.
    internal static class FlameAssets
    {
        /// <summary>
        /// Mask sizes in pixels. In the plume mask the width runs around the axis and the height
        /// runs along it; the glow mask is square.
        /// </summary>
        public const int PlumeWidth = 64;
        public const int PlumeHeight = 256;
        public const int GlowSize = 128;
        /// <summary>
        /// Each ring has 16 segments, 22.5 degrees apart. The seam vertex is duplicated (u = 1), so
        /// the last quad of a ring does not run its UVs back across the whole mask.
        /// </summary>
        public const int RadialSegments = 16;

        // Axial positions of the plume mesh rings (also used as their v coordinate).
        public static readonly float[] RingT = { 0f, 0.12f, 0.30f, 0.52f, 0.76f, 1f };
        // Ring radii matching RingT.
        public static readonly float[] RingR = { 1f, 0.995f, 0.90f, 0.70f, 0.40f, 0.06f };

        /// <summary>
        /// These property IDs are looked up once so BuildMaterial can test for and set the mask by
        /// integer ID.
        /// </summary>
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        /// <summary>
        /// Cache fields, filled lazily by the getters below.
        /// </summary>
        private static Texture2D _plumeTexture;
        private static Texture2D _glowTexture;
        private static Material _plumeMaterial;
        private static Material _glowMaterial;
        private static Mesh _plumeMesh;
        private static Mesh _quadMesh;

        public static Texture2D PlumeTexture
        {
            // The null test uses Unity's object equality, so a texture that has been destroyed
            // also reads as null and is rebuilt here.
            get { if (_plumeTexture == null) _plumeTexture = BuildPlumeTexture(); return _plumeTexture; }
        }

        public static Texture2D GlowTexture
        {
            get { if (_glowTexture == null) _glowTexture = BuildGlowTexture(); return _glowTexture; }
        }

        public static Material PlumeMaterial
        {
            get
            {
                // BuildMaterial returns null when neither shader is found. The field then stays
                // null and the next read tries again. Reading PlumeTexture here builds the mask
                // first if needed.
                if (_plumeMaterial == null)
                    _plumeMaterial = BuildMaterial("Spacefight_FlamePlume", PlumeTexture);
                return _plumeMaterial;
            }
        }

        public static Material GlowMaterial
        {
            get
            {
                if (_glowMaterial == null)
                    _glowMaterial = BuildMaterial("Spacefight_FlameGlow", GlowTexture);
                return _glowMaterial;
            }
        }

        public static Mesh PlumeMesh
        {
            get { if (_plumeMesh == null) _plumeMesh = BuildPlumeMesh(); return _plumeMesh; }
        }

        public static Mesh QuadMesh
        {
            get { if (_quadMesh == null) _quadMesh = BuildQuadMesh(); return _quadMesh; }
        }

        private static Material BuildMaterial(string name, Texture2D mask)
        {
            // The additive transparent shader is preferred, with the unlit transparent one as
            // fallback; without either, no material is made.
            var shader = RenderShaderUtil.FindAdditiveTransparent();
            if (shader == null) shader = RenderShaderUtil.FindUnlitTransparent();
            if (shader == null) return null;
            var material = new Material(shader);
            material.name = name;
            // HideAndDontSave keeps the material out of the hierarchy and saved scenes, and out of
            // unused-asset unloading, so it lives until destroyed explicitly.
            material.hideFlags = HideFlags.HideAndDontSave;
            RenderShaderUtil.ConfigureAdditiveBlend(material);
            // The mask is bound under whichever of the two texture names the shader exposes, or
            // under both.
            if (material.HasProperty(BaseMapId)) material.SetTexture(BaseMapId, mask);
            if (material.HasProperty(MainTexId)) material.SetTexture(MainTexId, mask);
            return material;
        }

        // ---- noise (pure, deterministic) ------------------

        private static float Hash01(int x, int y)
        {
            unchecked
            {
                // Mixes the two coordinates into one integer. unchecked lets every multiply wrap
                // instead of throwing, and the uint casts make the shifts logical so the sign bit
                // is not copied down.
                int h = x * 73856093 ^ y * 19349663;
                h = (h ^ (int)((uint)h >> 16)) * 0x7feb352d;
                h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x846ca68b);
                h = h ^ (int)((uint)h >> 16);
                // Divides the unsigned 32-bit result by 2^32, giving a value in the 0..1 range
                // that depends only on (x, y).
                return (uint)h / 4294967296f;
            }
        }

        private static int Mod(int value, int modulus)
        {
            // A non-positive modulus yields 0 rather than dividing by zero.
            if (modulus <= 0) return 0;
            var r = value % modulus;
            // C# % keeps the sign of the dividend, so a negative remainder is shifted up: Mod(-1,
            // 12) is 11 and Mod(12, 12) is 0.
            return r < 0 ? r + modulus : r;
        }

        private static float Smooth(float t)
        {
            // This is the Hermite curve 3t^2 - 2t^3. It gives 0 at t = 0, 0.5 at 0.5 and 1 at 1,
            // with zero slope at both ends so cell edges show no crease.
            return t * t * (3f - 2f * t);
        }

        // Value noise tiling seamlessly in u over 0..1 with `cells` grid cells per unit.
        private static float TiledNoise(float u, float v, int cells)
        {
            if (cells < 1) cells = 1;
            var gx = u * cells;
            var gy = v * cells;
            int x0 = Mathf.FloorToInt(gx), y0 = Mathf.FloorToInt(gy);
            float fx = gx - x0, fy = gy - y0;
            // Only x is wrapped, which makes the noise tile in u. With cells = 12 and u = 0.99, gx
            // = 11.88, x0 = 11 and bx = Mod(12, 12) = 0, so the right edge reads the same hashes
            // as u = 0. y is not wrapped, so v does not tile.
            int ax = Mod(x0, cells), bx = Mod(x0 + 1, cells);
            float a = Hash01(ax, y0);
            float b = Hash01(bx, y0);
            float c = Hash01(ax, y0 + 1);
            float d = Hash01(bx, y0 + 1);
            float sx = Smooth(fx), sy = Smooth(fy);
            // Bilinear blend of the four corner hashes with smoothed weights, so the result stays
            // between the smallest and largest corner value.
            return Mathf.Lerp(Mathf.Lerp(a, b, sx), Mathf.Lerp(c, d, sx), sy);
        }

        private static float TiledFbm(float u, float v, int baseCells, int octaves)
        {
            // amp halves and freq doubles each octave. With baseCells 12 and 3 octaves the grids
            // are 12, 24 and 48 cells, weighted 0.5, 0.25 and 0.125.
            float sum = 0f, amp = 0.5f, norm = 0f;
            int freq = Mathf.Max(1, baseCells);
            for (int o = 0; o < octaves; o++)
            {
                // Offset each octave so cells do not align across octaves.
                float ou = Hash01(o, 11), ov = Hash01(o, 23);
                // Because freq stays an integer and TiledNoise wraps x, each octave still tiles in
                // u after its offset is added.
                sum += TiledNoise(u + ou, v + ov, freq) * amp;
                norm += amp;
                freq *= 2;
                amp *= 0.5f;
            }
            // Dividing by the summed weights (0.875 in the example) gives the weighted average,
            // keeping the result in 0..1. Zero octaves give 0.
            return norm > 0f ? sum / norm : 0f;
        }

        private static Texture2D BuildPlumeTexture()
        {
            int w = PlumeWidth, h = PlumeHeight;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // Rows run from axis 0 at y = 0 to exactly 1 at the last row, matching the mesh's
                // v range of 0..1.
                float axis = y / (float)(h - 1);

                // Plume envelope: bright near the nozzle (v = 0), tapering toward the tip.
                float envelope = AxialProfile(axis);
                // Finer break-up blends in toward the tip.
                float tipGrain = axis * axis;
                for (int x = 0; x < w; x++)
                {
                    // u stops one step short of 1, so the last column sits just before the first.
                    // With Repeat wrapping and noise that tiles in u, the seam matches.
                    float u = x / (float)w;
                    // Scaling the axis by 0.16 stretches the coarse noise along the plume.
                    float radial = TiledFbm(u, axis * 0.16f, 12, 3);
                    float grain = TiledNoise(u, 0.37f + axis * 2.4f, 22);
                    // Near the nozzle tipGrain is 0, so only the first term counts, ranging
                    // 0.38..1.16. Toward the tip that term is multiplied by a grain factor of
                    // 0.45..1.35. At axis 0.5 the grain share is 0.25.
                    float along = Mathf.Lerp(0.38f + 0.78f * radial, (0.45f + 0.9f * grain) * (0.38f + 0.78f * radial), tipGrain);
                    float alpha = Mathf.Clamp01(envelope * along);
                    // Only alpha carries the mask; the colour channels stay white.
                    byte a = (byte)Mathf.Clamp(Mathf.RoundToInt(alpha * 255f), 0, 255);
                    pixels[y * w + x] = new Color32(255, 255, 255, a);
                }
            }

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                name = "Spacefight_FlamePlumeMask",
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.wrapModeU = TextureWrapMode.Repeat; // tile around the revolved axis
            tex.wrapModeV = TextureWrapMode.Clamp;  // not along the plume
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            // Apply(true) uploads the pixels and regenerates the mip chain requested in the
            // constructor.
            tex.Apply(true);
            return tex;
        }

        // v = 0 (nozzle) .. 1 (tip). Bright near the nozzle, long taper.
        private static float AxialProfile(float v)
        {
            // SmoothStep clamps its input, so taper is 1 up to v = 0.2 and falls to 0 at v = 1,
            // while emergence rises from 0 to 1 over the first 0.1. The profile is 0.86 at v = 0,
            // 1 at v = 0.1 and 0.5 at v = 0.6.
            var taper = 1f - Mathf.SmoothStep(0f, 1f, (v - 0.20f) / 0.80f);
            var emergence = Mathf.SmoothStep(0f, 1f, v / 0.10f);
            return Mathf.Clamp01(taper * (0.86f + 0.14f * emergence));
        }

        private static Texture2D BuildGlowTexture()
        {
            int size = GlowSize;
            var pixels = new Color32[size * size];
            float center = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map to about -1..1 around the middle, so r reaches 1 at the
                    // edge of the inscribed circle and the corners stay fully transparent.
                    float dx = (x + 0.5f - center) / center;
                    float dy = (y + 0.5f - center) / center;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = 0f;
                    if (r < 1f)
                    {
                        // Broad bloom plus a tight core, with a little noise breakup.
                        float bloom = Mathf.Pow(1f - r, 2.2f);
                        // The core adds only inside r < 0.34. At the centre, bloom and core are
                        // both near 1 and jitter can reach 1.22, so alpha can exceed 1; the byte
                        // conversion clamps it to 255.
                        float core = Mathf.Pow(Mathf.Clamp01(1f - r / 0.34f), 2f);
                        float jitter = 0.8f + 0.42f * TiledNoise(x / (float)size, y / (float)size, 6);
                        alpha = (bloom + 0.55f * core) * jitter;
                    }
                    var a = (byte)Mathf.Clamp(Mathf.RoundToInt(alpha * 255f), 0, 255);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            }

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "Spacefight_FlameGlowMask",
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            tex.Apply(true);
            return tex;
        }

        private static Mesh BuildPlumeMesh()
        {
            // Each ring gets segments + 1 vertices: the first and last share a position but carry
            // u = 0 and u = 1. With 16 segments, ring i starts at index i * 17.
            int rings = RingT.Length;
            int segments = RadialSegments;
            var vertices = new Vector3[rings * (segments + 1)];
            var uvs = new Vector2[vertices.Length];
            var colors = new Color[vertices.Length];

            for (int ring = 0; ring < rings; ring++)
            {
                float radius = RingR[ring];
                // Plume axis is -Z.
                float z = -RingT[ring];
                for (int s = 0; s <= segments; s++)
                {
                    float angle = (s / (float)segments) * Mathf.PI * 2f;
                    int i = ring * (segments + 1) + s;
                    // Ring 0 sits at z = 0 with radius 1, and the last ring at z = -1 with radius
                    // 0.06. No cap triangles are added at either end.
                    vertices[i] = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, z);
                    // x = angle, 0..1 around the ring; y = the ring's t (axis 0..1).
                    uvs[i] = new Vector2(s / (float)segments, RingT[ring]);
                    colors[i] = Color.white;
                }
            }

            // With 6 rings this is 5 bands of 16 quads, 6 indices each: 480 indices over 102
            // vertices.
            var indexCount = (rings - 1) * segments * 6;
            var triangles = new int[indexCount];
            for (int ring = 0; ring < rings - 1; ring++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int next = s + 1;
                    int a = ring * (segments + 1) + s;
                    int b = ring * (segments + 1) + next;
                    int c = (ring + 1) * (segments + 1) + s;
                    int d = (ring + 1) * (segments + 1) + next;
                    // Each quad takes six consecutive indices: triangles a-c-b and b-c-d spanning
                    // ring and ring + 1.
                    int o = (ring * segments + s) * 6;
                    triangles[o + 0] = a; triangles[o + 1] = c; triangles[o + 2] = b;
                    triangles[o + 3] = b; triangles[o + 4] = c; triangles[o + 5] = d;
                }
            }

            var mesh = new Mesh
            {
                name = "Spacefight_FlamePlume",
                hideFlags = HideFlags.HideAndDontSave,
                vertices = vertices,
                uv = uvs,
                colors = colors,
                triangles = triangles
            };
            // Normals are derived from the triangles, and bounds are recomputed from the final
            // vertices.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Unit quad with normals facing -Z.
        private static Mesh BuildQuadMesh()
        {
            var mesh = new Mesh
            {
                name = "Spacefight_FlameQuad",
                hideFlags = HideFlags.HideAndDontSave,
                vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
                },
                uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
                normals = new[] { -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward },
                triangles = new[] { 0, 1, 2, 0, 2, 3 }
            };
            // Normals are set explicitly above, so only the bounds need computing.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
