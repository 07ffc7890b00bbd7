using Spacefight.Audio;
using Spacefight.Controls;
using Spacefight.Core;
using Spacefight.Effects;
using Spacefight.Weapons;
using UnityEngine;

namespace Spacefight.Ship
{
    /// <summary>
    /// 程序化生成玩家飞船（与 EnemyShipFactory 对应）。
    /// 外形来自 ShipSilhouette.Player()；不挂 DeathHandler：船体打光后残骸保留，由 BattleFlow 冻结操作。
    /// </summary>
    public static class ShipBuilder
    {
        /// <summary>Created once and shared by every part. No player skin ships, so it is a plain lit grey.</summary>
        private static Material _hullMaterial;

        public static GameObject CreatePlayerShip(Vector3 position, Quaternion rotation)
        {
            // Tag and layer come first: enemies' TargetSensor looks only on the ship layer, and
            // the asteroid field finds the player by its tag.
            var root = new GameObject("PlayerShip") { tag = "Player", layer = GameConstants.LayerShip };
            root.transform.SetPositionAndRotation(position, rotation);

            Rigidbody body = root.AddComponent<Rigidbody>();
            body.mass = 1f;
            body.useGravity = false;
            // The enemy's hull box scaled from EnemyScale up to the player's size.
            BoxCollider collider = root.AddComponent<BoxCollider>();
            collider.size = new Vector3(2.55f, 1.06f, 4.68f);
            collider.center = new Vector3(0f, 0f, -0.1f);

            // Each component finds the ones added before it in its Awake.
            root.AddComponent<ShipController>();
            root.AddComponent<Health>();
            root.AddComponent<Shield>();
            root.AddComponent<DamageReceiver>();
            root.AddComponent<CollisionDamage>();
            root.AddComponent<ImpactReaction>();
            root.AddComponent<MouseFlightStick>();
            root.AddComponent<PlayerShipMotor>();
            root.AddComponent<CannonWeapon>();
            root.AddComponent<MissileLauncher>();
            root.AddComponent<PlayerWeaponInput>();
            root.AddComponent<EngineAudio>();

            foreach (ShipSilhouette.ShipPart part in ShipSilhouette.Player())
                AddPart(root.transform, part);
            root.AddComponent<ShipThrusterFx>();
            return root;
        }

        private static void AddPart(Transform parent, ShipSilhouette.ShipPart part)
        {
            // Parts are visual only; the root's box is the ship's one collider.
            var partObject = new GameObject(part.Name) { layer = parent.gameObject.layer };
            partObject.transform.SetParent(parent, false);
            partObject.transform.localPosition = part.Position;
            partObject.transform.localRotation = Quaternion.Euler(part.Euler);
            partObject.AddComponent<MeshFilter>().sharedMesh = BeveledBoxMesh.GetShared(part.Size, BeveledBoxMesh.AutoBevel, BeveledBoxMesh.DefaultUvScale, part.NormalizedUv, part.Taper);
            partObject.AddComponent<MeshRenderer>().sharedMaterial = HullMaterial;
        }

        private static Material HullMaterial
        {
            get
            {
                if (_hullMaterial != null) return _hullMaterial;
                _hullMaterial = new Material(RenderShaderUtil.FindLit()) { name = "PlayerHull", hideFlags = HideFlags.HideAndDontSave };
                Color tint = new Color(0.62f, 0.66f, 0.72f, 1f);
                if (_hullMaterial.HasProperty("_BaseColor")) _hullMaterial.SetColor("_BaseColor", tint);
                if (_hullMaterial.HasProperty("_Color")) _hullMaterial.SetColor("_Color", tint);
                return _hullMaterial;
            }
        }
    }
}
