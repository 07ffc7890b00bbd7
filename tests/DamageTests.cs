/*
 * Exercises the damage path on a single enemy ship built outside the battle: the shield takes
 * damage before the hull, a broken shield waits longer to recharge, death is raised once before
 * the ship is removed, and a debug panel deletes its own object. Ship starts the engine, creates
 * the ship with 70 and 30 passed to the factory, and steps one frame. The asserted numbers match a
 * 70 hull and a 30 shield.
 */
using Spacefight.AI;
using Spacefight.Core;
using Spacefight.DebugTools;
using Spacefight.Effects;
using Spacefight.Weapons;
using UnityEngine;
using Xunit;

namespace Spacefight.Tests
{
    public class DamageTests : GameTest
    {
        private static GameObject Ship()
        {
            Host.Start();
            GameObject ship = EnemyShipFactory.CreateShip("Target", Vector3.zero, Quaternion.identity, 70f, 30f);
            Host.Step();
            return ship;
        }

        [Fact]
        public void HitGoesToTheShieldFirstAndTheRestToTheHull()
        {
            GameObject ship = Ship();
            // Worked example: 40 damage against the 30 shield leaves 10 for the 70 hull, so 60
            // remains.
            ship.GetComponent<DamageReceiver>().TakeDamage(40f, Vector3.one, Vector3.up);

            Assert.Equal(0f, ship.GetComponent<Shield>().Current);
            Assert.Equal(60f, ship.GetComponent<Health>().Current);
        }

        [Fact]
        public void BrokenShieldWaitsItsLongerDelayBeforeRecharging()
        {
            GameObject ship = Ship();
            Shield shield = ship.GetComponent<Shield>();
            // Exactly 30 damage empties the shield and marks it broken.
            ship.GetComponent<DamageReceiver>().TakeDamage(30f, Vector3.one, Vector3.up);
            Assert.True(shield.IsBroken);

            // Past the normal 4.5 s delay the broken shield is still empty...
            Host.RunSeconds(6.5f);
            Assert.Equal(0f, shield.Current);
            // ...and it refills only after the 7 s broken delay.
            Host.RunSeconds(1f);
            Assert.True(shield.Current > 0f);
        }

        [Fact]
        public void DeathIsRaisedOnceAndTheShipIsRemoved()
        {
            GameObject ship = Ship();
            int deaths = 0;
            ship.GetComponent<DeathHandler>().Died += _ => deaths++;
            var receiver = ship.GetComponent<DamageReceiver>();

            receiver.TakeDamage(500f, Vector3.one, Vector3.up);
            // A second lethal hit right after the first must not raise Died again.
            ship.GetComponent<Health>().ApplyDamage(500f);
            Host.Step();

            Assert.Equal(1, deaths);
            Assert.NotNull(Object.FindObjectOfType<ExplosionFader>());
            // On the frame of death the ship still exists beside its explosion, and it is gone
            // within half a second.
            Assert.True(ship != null);
            Host.RunSeconds(0.5f);
            Assert.True(ship == null);
        }

        [Fact]
        public void LegacyDamageTestPanelRemovesItsObject()
        {
            Host.Start();
            var host = new GameObject("Legacy");
            host.AddComponent<Health>();
            host.AddComponent<DamageTestPanel>();
            Host.Step();
            // One frame after the panel is added, its whole GameObject is gone.
            Assert.True(host == null);
        }
    }
}
