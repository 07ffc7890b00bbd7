using Spacefight.AI;
using Spacefight.Core;
using Spacefight.Weapons;
using UnityEngine;
using Xunit;

namespace Spacefight.Tests
{
    /// <summary>Game rules that run through physics: missile splash, impact damage, missile lock.</summary>
    public class RuleTests : GameTest
    {
        /// <summary>An enemy ship that stays where it is put: its pilot is off.</summary>
        private static GameObject Ship(Vector3 position)
        {
            GameObject ship = EnemyShipFactory.CreateShip("Ship", position, Quaternion.identity);
            ship.GetComponent<EnemyPilot>().enabled = false;
            return ship;
        }

        private static GameObject Wall(Vector3 position, Vector3 size)
        {
            var wall = new GameObject("Wall");
            wall.transform.position = position;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        private static MissileLauncher Launcher() => new GameObject("Launcher") { layer = 8 }.AddComponent<MissileLauncher>();

        [Fact]
        public void MissileSplashFallsOffWithDistanceAndEndsAtItsRadius()
        {
            Host.Start();
            // The missile leaves the right muzzle (x 1.6) and bursts on a wall 40 m ahead.
            Wall(new Vector3(0f, 0f, 40f), new Vector3(4f, 4f, 1f));
            GameObject near = Ship(new Vector3(6f, 0f, 39f));
            GameObject far = Ship(new Vector3(-10f, 0f, 39f));
            GameObject outside = Ship(new Vector3(1.6f, 16f, 39f));
            // Fired before any frame, so nothing is locked and it flies straight.
            Assert.True(Launcher().TryFire());
            Host.RunSeconds(1f);

            Assert.True(Lost(near) > Lost(far));
            Assert.True(Lost(far) > 0f);
            Assert.Equal(0f, Lost(outside));
        }

        [Fact]
        public void ImpactDamageStartsAboveTheThresholdAndIsCapped()
        {
            Host.Start();
            float[] speeds = { 4f, 12f, 80f };
            var ships = new GameObject[speeds.Length];
            for (int i = 0; i < speeds.Length; i++)
            {
                // Each ship flies into its own wall half a second ahead.
                ships[i] = Ship(new Vector3(i * 50f, 0f, 0f));
                Wall(new Vector3(i * 50f, 0f, 3.1f + speeds[i] * 0.5f), new Vector3(10f, 10f, 2f));
                ships[i].GetComponent<CollisionDamage>().ConfigureImpact(5f, 2f, 40f);
                Rigidbody body = ships[i].GetComponent<Rigidbody>();
                body.drag = 0f;
                body.velocity = Vector3.forward * speeds[i];
            }
            Host.RunSeconds(1f);

            Assert.True(ships[0].GetComponent<Rigidbody>().velocity.z < 1f);
            Assert.Equal(0f, Lost(ships[0]));
            Assert.Equal((12f - 5f) * 2f, Lost(ships[1]), 3);
            Assert.Equal(40f, Lost(ships[2]), 3);
        }

        [Fact]
        public void LockTakesHigherPriorityFirstThenTheMoreOnAxisTarget()
        {
            Host.Start();
            MissileLauncher launcher = Launcher();
            // Equal priority: a near one 20° off the nose, then a far one dead ahead.
            Ship(Quaternion.Euler(0f, 20f, 0f) * Vector3.forward * 60f);
            GameObject ahead = Ship(Vector3.forward * 300f);
            GameObject important = Ship(Quaternion.Euler(0f, -30f, 0f) * Vector3.forward * 200f);
            important.GetComponent<TargetPriority>().SetPriority(EnemyShipFactory.EnemyLockPriority + 1);
            Host.Step(2);
            Assert.Same(important.transform, launcher.LockTarget);

            Object.Destroy(important);
            Host.Step(2);
            Assert.Same(ahead.transform, launcher.LockTarget);
        }
    }
}
