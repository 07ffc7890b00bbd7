/*
 * Picks shaders by name for either the built-in pipeline or a scriptable one, and sets up
 * materials for transparent, additive and emissive use. Each Find method gives FindFirst an
 * ordered list of names and gets back the first that Shader.Find resolves, or null. IsShaderUsable
 * rejects shaders named for the other pipeline, and RepairMaterialShader uses it to swap such a
 * shader for a lit or particle one, carrying the main texture across.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Spacefight.Core
{
    /// <summary>
    /// 统一管理“内置管线 / URP”下的材质 shader。
    /// </summary>
    public static class RenderShaderUtil
    {
        /// <summary>
        /// Counts as active when either the current or the default pipeline asset is assigned; null
        /// for both means the built-in pipeline.
        /// </summary>
        public static bool ScriptablePipelineActive
        {
            get
            {
                if (GraphicsSettings.currentRenderPipeline != null) return true;
                return GraphicsSettings.defaultRenderPipeline != null;
            }
        }

        public static string PipelineName
        {
            get
            {
                var pipeline = GraphicsSettings.currentRenderPipeline;
                if (pipeline == null) pipeline = GraphicsSettings.defaultRenderPipeline;
                // Reports the pipeline asset's type name, preferring the current asset over the
                // default one.
                return pipeline != null ? pipeline.GetType().Name : "Built-in Render Pipeline";
            }
        }

        public static Shader FindLit()
        {
            if (ScriptablePipelineActive)
                return FindFirst("Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit", "Standard");

            // The built-in order puts Standard first; the URP and Unlit names after it are last
            // resorts, and the result is null if none is found.
            return FindFirst("Standard", "Legacy Shaders/Diffuse", "Universal Render Pipeline/Lit", "Unlit/Color");
        }

        public static Shader FindParticle()
        {
            if (ScriptablePipelineActive)
                return FindFirst(
                    "Universal Render Pipeline/Particles/Unlit",
                    "Universal Render Pipeline/Unlit",
                    "Particles/Standard Unlit",
                    "Sprites/Default");

            return FindFirst(
                "Legacy Shaders/Particles/Alpha Blended",
                "Sprites/Default",
                "Particles/Standard Unlit",
                "Unlit/Transparent");
        }

        public static Shader FindUnlitTransparent()
        {
            if (ScriptablePipelineActive)
                return FindFirst("Universal Render Pipeline/Unlit", "Universal Render Pipeline/Particles/Unlit", "Sprites/Default", "Unlit/Color");

            return FindFirst("Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent", "Unlit/Color");
        }

        public static Shader FindAdditiveTransparent()
        {
            if (ScriptablePipelineActive)
                return FindFirst("Universal Render Pipeline/Unlit", "Universal Render Pipeline/Particles/Unlit");

            return FindFirst("Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive", "Particles/Additive");
        }

        public static Shader FindSkyboxCubemap()
        {
            return FindFirst("Skybox/Cubemap", "Skybox/Procedural");
        }

        public static void ConfigureTransparentBlend(Material material)
        {
            if (material == null) return;

            // Alpha-test and premultiply keywords are turned off so that only the plain
            // transparent surface variant applies.
            if (ScriptablePipelineActive)
            {
                if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f); // 透明表面
                if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0f);     // 普通 Alpha 混合
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.DisableKeyword("_ALPHATEST_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }

            // The remaining properties are set only where the shader declares them, so one call
            // serves built-in and URP shaders alike: source alpha over one-minus-source-alpha
            // blending, no depth writes, no face culling, and the Transparent queue.
            if (material.HasProperty("_AlphaToMask")) material.SetFloat("_AlphaToMask", 0f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            if (!ScriptablePipelineActive && material.HasProperty("_TintColor"))
                material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));

            // Both colour properties are set to white, replacing any tint the material had before.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            material.EnableKeyword("_ALPHABLEND_ON");
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        /// <summary>
        /// Differs from ConfigureTransparentBlend in using destination factor One so colours add
        /// onto what lies behind, in also setting both alpha blend factors to One, and in not
        /// enabling _ALPHABLEND_ON.
        /// </summary>
        public static void ConfigureAdditiveBlend(Material material)
        {
            if (material == null) return;

            if (ScriptablePipelineActive)
            {
                if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f); // 透明表面
                if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 2f);     // Additive
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.DisableKeyword("_ALPHATEST_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }

            if (material.HasProperty("_AlphaToMask")) material.SetFloat("_AlphaToMask", 0f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (material.HasProperty("_SrcBlendAlpha")) material.SetFloat("_SrcBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
            if (material.HasProperty("_DstBlendAlpha")) material.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            if (!ScriptablePipelineActive && material.HasProperty("_TintColor"))
                material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));

            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        public static void ConfigureEmission(Material material, Color color)
        {
            if (material == null || !material.HasProperty("_EmissionColor")) return;
            material.SetColor("_EmissionColor", color);
            // The keyword is on only when some channel exceeds 0.0005, so a colour such as
            // (0.0004, 0, 0) turns emission off.
            if (color.maxColorComponent > 0.0005f) material.EnableKeyword("_EMISSION");
            else material.DisableKeyword("_EMISSION");
        }

        /// <summary>
        /// A shader is unusable when null, unnamed, the internal error shader, or named for the
        /// other pipeline: Standard, Autodesk Interactive, Legacy and Particles/Standard names
        /// under a scriptable pipeline; URP, HDRP and Shader Graph names under the built-in one.
        /// </summary>
        public static bool IsShaderUsable(Shader shader)
        {
            if (shader == null) return false;
            string name = shader.name;
            if (string.IsNullOrEmpty(name)) return false;
            if (name == "Hidden/InternalErrorShader") return false;

            if (ScriptablePipelineActive)
            {
                if (name == "Standard" || name.StartsWith("Standard (") ||
                    name.StartsWith("Autodesk Interactive") || name.StartsWith("Legacy Shaders/") ||
                    name.StartsWith("Particles/Standard"))
                    return false;
            }
            else
            {
                if (name.StartsWith("Universal Render Pipeline") || name.StartsWith("HDRP") || name.StartsWith("Shader Graph"))
                    return false;
            }

            return true;
        }

        public static bool RepairMaterialShader(Material material, bool particle)
        {
            // Returns false and leaves the material alone when it is null, its shader already
            // passes IsShaderUsable, or no different replacement is found; true only after a swap.
            if (material == null || IsShaderUsable(material.shader)) return false;
            Shader replacement = particle ? FindParticle() : FindLit();
            if (replacement == null || replacement == material.shader) return false;

            // The texture is read before the swap, while the old shader's property names still
            // answer HasProperty, trying _BaseMap before _MainTex, then written to whichever of
            // the two the replacement declares.
            Texture mainTexture = null;
            if (material.HasProperty("_BaseMap")) mainTexture = material.GetTexture("_BaseMap");
            if (mainTexture == null && material.HasProperty("_MainTex")) mainTexture = material.GetTexture("_MainTex");

            material.shader = replacement;
            if (mainTexture != null)
            {
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", mainTexture);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", mainTexture);
            }
            // Particle replacements are also set to alpha blending; lit replacements keep the new
            // shader's own settings.
            if (particle) ConfigureTransparentBlend(material);
            return true;
        }

        private static Shader FindFirst(params string[] names)
        {
            // Names are tried in order, so an earlier entry wins even when later ones also exist.
            for (int i = 0; i < names.Length; i++)
            {
                Shader shader = Shader.Find(names[i]);
                if (shader != null) return shader;
            }
            return null;
        }
    }
}
