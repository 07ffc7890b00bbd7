/*
 * Reads fire input each frame and drives the ship's cannon and missile launcher. Weapons left
 * empty in the inspector are searched for on this object and its children, first in Awake and then
 * at most every half second until both are found. Holding primary fire, or setting the auto-fire
 * flag, calls the cannon every frame, while each press of secondary fire launches one missile.
 */
using UnityEngine;
using Spacefight.Controls;

namespace Spacefight.Weapons
{
    /// <summary>
    /// 把 InputReader 的"开火键"接到实际武器上。
    /// 挂在角色根节点后，按住主武器键主炮连射，按下副武器键发射自导弹。
    ///
    /// 一般不用改：只要把本脚本挂在战机上，检视器里留空的主炮/副武器会自动查找子物体的
    /// <see cref="CannonWeapon"/> 与 <see cref="MissileLauncher"/>。
    /// 如果要在运行时替换武器，调 <see cref="SetWeapons"/>。
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerWeaponInput : MonoBehaviour
    {
        [Header("武器（留空则自动在本物体/子物体上查找）")]
        [SerializeField] private CannonWeapon cannon;
        [SerializeField] private MissileLauncher missileLauncher;

        [Header("调试")]
        [Tooltip("勾上后主炮持续自动开火，方便长时间观察命中与伤害结算")]
        [SerializeField] private bool autoFirePrimary;

        private float _nextLookup;

        public CannonWeapon Cannon => cannon;
        public MissileLauncher Launcher => missileLauncher;
        public bool HasAnyWeapon => cannon != null || missileLauncher != null;
        public bool AutoFirePrimary => autoFirePrimary;

        public void SetAutoFirePrimary(bool value) => autoFirePrimary = value;

        public void SetWeapons(CannonWeapon primary, MissileLauncher secondary)
        {
            // Null arguments leave the current weapon in place, so this method cannot clear a
            // slot.
            if (primary != null)
            {
                cannon = primary;
            }
            if (secondary != null)
            {
                missileLauncher = secondary;
            }
        }

        private void Awake()
        {
            // force skips the half-second throttle, so the first search happens immediately.
            ResolveWeapons(force: true);
        }

        private void ResolveWeapons(bool force = false)
        {
            // Once both slots are filled, no further searches happen.
            if (cannon != null && missileLauncher != null)
            {
                return;
            }
            if (!force && Time.unscaledTime < _nextLookup)
            {
                return;
            }
            // Unscaled time keeps the throttle running even while time scale is zero.
            _nextLookup = Time.unscaledTime + 0.5f;

            if (cannon == null)
            {
                cannon = GetComponentInChildren<CannonWeapon>();
            }
            if (missileLauncher == null)
            {
                missileLauncher = GetComponentInChildren<MissileLauncher>();
            }
        }

        private void Update()
        {
            ResolveWeapons();

            if (cannon != null)
            {
                if (autoFirePrimary || InputReader.GetFirePrimary())
                {
                    cannon.TryFire();
                }
            }

            if (missileLauncher != null && InputReader.GetFireSecondaryDown())
            {
                missileLauncher.TryFire();
            }
        }
    }
}
