/*
 * Builds enemy ships at runtime. CreateShip makes a root object on the enemy layer, adds physics,
 * collision, flight, sensor, weapon, health, shield, damage and pilot components, and then
 * attaches a child cube for each part from ShipSilhouette.Enemy(). Each part gets a shared
 * size-based beveled mesh and a material picked by its role. Materials load from Resources through
 * a static cache, and a lazily created red lit material covers missing skins. Public constants
 * hold the enemy cannon stats and lock priority.
 */
using System.Collections.Generic;
using Spacefight.Core;
using Spacefight.Effects;
using Spacefight.Ship;
using Spacefight.Weapons;
using UnityEngine;

namespace Spacefight.AI
{
    /// <summary>
    /// 程序化生成敌机。
    /// 外形来自 ShipSilhouette.Enemy()，各部件按角色换上敌方皮肤，缺皮肤时退回红色材质。
    /// </summary>
    public static class EnemyShipFactory
    {
        /// <summary>敌机锁定优先级。</summary>
        public const int EnemyLockPriority = 10;

        // 敌机炮数值。和武器层其它默认值一样留在工厂里：改一个数就是改一个地方。
        public const float EnemyCannonDamage = 9f;
        /// <summary>3 发/秒。</summary>
        public const float EnemyCannonRoundsPerSecond = 3f;
        /// <summary>散布（度）。</summary>
        public const float EnemyCannonSpreadDegrees = 0.4f;
        /// <summary>射程（米）。</summary>
        public const float EnemyCannonRange = 700f;

        private const int EnemyLayer = GameConstants.LayerEnemy;
        /// <summary>
        /// Every layer except the enemy layer. It is used for both cannon hits and collision
        /// damage.
        /// </summary>
        private const int PlayerAndWorldHitMask = ~(1 << EnemyLayer);

        /// <summary>
        /// Created once on first demand and hidden from scene saving.
        /// </summary>
        private static Material _fallbackMaterial;

        /// <summary>程序化皮肤资源目录（非 Editor 可读）。</summary>
        private const string SkinResourceFolder = "Generated/Ship/";

        /// <summary>
        /// Keyed by skin name. A destroyed cached material reads as null and is reloaded, while
        /// failed loads are not cached and are retried on each call.
        /// </summary>
        private static readonly Dictionary<string, Material> SkinCache = new Dictionary<string, Material>();

        private static Material GetSkinMaterial(string skinName)
        {
            if (string.IsNullOrEmpty(skinName))
                return FallbackMaterial;

            Material cached;
            if (SkinCache.TryGetValue(skinName, out cached) && cached != null)
                return cached;

            // For example, "Ship_EnemyHull" loads from Resources at Generated/Ship/Ship_EnemyHull.
            Material material = Resources.Load<Material>(SkinResourceFolder + skinName);
            if (material == null)
                return FallbackMaterial;

            SkinCache[skinName] = material;
            return material;
        }

        /// <summary>
        /// Nose, Canopy and Fin share the accent skin. Any role not listed gets the hull skin.
        /// </summary>
        private static string SkinForRole(ShipSilhouette.PartRole role)
        {
            switch (role)
            {
                case ShipSilhouette.PartRole.Engine:
                    return "Ship_EnemyEngine";
                case ShipSilhouette.PartRole.Nose:
                case ShipSilhouette.PartRole.Canopy:
                case ShipSilhouette.PartRole.Fin:
                    return "Ship_EnemyAccent";
                case ShipSilhouette.PartRole.Core:
                    return "Ship_EnemyCore";
                default:
                    return "Ship_EnemyHull";
            }
        }

        private static Material FallbackMaterial
        {
            get
            {
                if (_fallbackMaterial != null)
                    return _fallbackMaterial;
                Shader shader = RenderShaderUtil.FindLit();
                // Without a lit shader this returns null and caches nothing, so the next call
                // tries again.
                if (shader == null)
                    return null;
                _fallbackMaterial = new Material(shader);
                _fallbackMaterial.hideFlags = HideFlags.HideAndDontSave;
                _fallbackMaterial.name = "EnemyHull_Fallback";
                Color tint = new Color(0.85f, 0.22f, 0.18f, 1f);
                // Both colour property names are set when present, which covers shaders using
                // either name.
                if (_fallbackMaterial.HasProperty("_BaseColor"))
                    _fallbackMaterial.SetColor("_BaseColor", tint);
                if (_fallbackMaterial.HasProperty("_Color"))
                    _fallbackMaterial.SetColor("_Color", tint);
                return _fallbackMaterial;
            }
        }

        public static GameObject CreateShip(string name, Vector3 position, Quaternion rotation, float maxHealth = 70f, float maxShield = 30f)
        {
            GameObject root = new GameObject(name);
            root.layer = EnemyLayer;
            // The root holds the physics body and the only collider.
            root.transform.SetPositionAndRotation(position, rotation);

            Rigidbody body = root.AddComponent<Rigidbody>();
            // Gravity is off, and the drag values damp drift and spin between thrust inputs.
            body.mass = 1f;
            body.useGravity = false;
            body.drag = 0.35f;
            body.angularDrag = 2.5f;

            BoxCollider collider = root.AddComponent<BoxCollider>();
            collider.size = new Vector3(2.4f, 1f, 4.4f);
            collider.center = new Vector3(0f, 0f, -0.1f);

            root.AddComponent<ShipController>();
            root.AddComponent<TargetSensor>();
            CannonWeapon cannon = root.AddComponent<CannonWeapon>();
            // 命中掩码排除敌机层：敌机子弹不打友军。
            cannon.SetHitMask(PlayerAndWorldHitMask);
            // The pilot's default fireRange of 650 m sits below this 700 m cannon range.
            cannon.ConfigureEnemyLoadout(EnemyCannonDamage, EnemyCannonRoundsPerSecond,
                EnemyCannonSpreadDegrees, EnemyCannonRange);

            Health health = root.AddComponent<Health>();
            // The maximum is set before ResetToFull so the ship starts at the new value. The
            // shield follows the same order.
            health.SetMaxHealth(maxHealth, false);
            health.ResetToFull();

            Shield shield = root.AddComponent<Shield>();
            shield.SetMaxShield(maxShield, false);
            shield.ResetToFull();

            root.AddComponent<DamageReceiver>();
            CollisionDamage collisionDamage = root.AddComponent<CollisionDamage>();
            collisionDamage.SetAffectLayers(PlayerAndWorldHitMask);
            collisionDamage.ApplyRecommendedModel();
            root.AddComponent<ImpactReaction>();
            root.AddComponent<TargetPriority>().SetPriority(EnemyLockPriority);
            root.AddComponent<DeathHandler>();
            root.AddComponent<FlightAvoidance>();
            // The pilot is added after every component it looks up, so its Awake on AddComponent
            // finds them.
            root.AddComponent<EnemyPilot>();

            BuildVisual(root.transform);
            root.AddComponent<ShipThrusterFx>();
            return root;
        }

        private static void BuildVisual(Transform parent)
        {
            ShipSilhouette.ShipPart[] parts = ShipSilhouette.Enemy();
            for (int i = 0; i < parts.Length; i++)
                AddPart(parent, parts[i]);
        }

        private static void AddPart(Transform parent, ShipSilhouette.ShipPart part)
        {
            GameObject partObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            partObject.name = part.Name;
            Collider partCollider = partObject.GetComponent<Collider>();
            // The primitive's own collider is removed, leaving the root BoxCollider as the ship's
            // only collision shape. Destroy is deferred in play mode.
            if (partCollider != null)
                DestroyObject(partCollider);

            partObject.transform.SetParent(parent, false);
            partObject.transform.localPosition = part.Position;
            partObject.transform.localRotation = Quaternion.Euler(part.Euler);
            // Parts share the root's layer.
            partObject.layer = parent.gameObject.layer;

            // 非均匀 localScale 会把倒角的边也拉偏。
            // 用按尺寸生成的共享网格，scale 保持 (1,1,1)。
            MeshFilter filter = partObject.GetComponent<MeshFilter>();
            // The mesh is generated at the part's size, so scale stays at one. If no shared mesh
            // is available, the plain cube is stretched by localScale instead.
            Mesh sharedMesh = Core.BeveledBoxMesh.GetShared(part.Size, Core.BeveledBoxMesh.AutoBevel, Core.BeveledBoxMesh.DefaultUvScale, part.NormalizedUv, part.Taper);
            if (filter != null && sharedMesh != null)
            {
                filter.sharedMesh = sharedMesh;
                partObject.transform.localScale = Vector3.one;
            }
            else
                partObject.transform.localScale = part.Size;
            MeshRenderer partRenderer = partObject.GetComponent<MeshRenderer>();
            if (partRenderer == null)
                return;

            Material skin = GetSkinMaterial(SkinForRole(part.Role));
            if (skin == null)
                skin = FallbackMaterial;
            if (skin != null)
                partRenderer.sharedMaterial = skin;
            partRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        private static void DestroyObject(Object target)
        {
            // DestroyImmediate is used outside play mode, where deferred Destroy is not allowed.
            if (Application.isPlaying)
                Object.Destroy(target);
            else
                Object.DestroyImmediate(target);
        }

    }
}
