/*
 * Plays the started battle through Host input to check flight handling, the cannon and missile
 * weapons, ramming damage, enemy behaviour and the asteroid field. Hold keeps a key down for a
 * span of simulated seconds. FirstEnemy steps frames until the spawner reports its first enemy,
 * which the tests then move into place by hand. The last two tests check generated geometry: rock
 * colliders against their scale, and rock faces against their winding.
 */
using System.Linq;
using Spacefight.AI;
using Spacefight.Audio;
using Spacefight.Core;
using Spacefight.Effects;
using Spacefight.Game;
using Spacefight.Ship;
using Spacefight.Weapons;
using UnityEngine;
using Xunit;

namespace Spacefight.Tests
{
    /// <summary>Flight, weapons, collisions, the enemy AI and the asteroid field in the started battle.</summary>
    public class CombatTests : GameTest
    {
        /// <summary>
        /// Presses the key, simulates the given seconds, releases it, and steps one more frame
        /// after the release.
        /// </summary>
        private static void Hold(KeyCode key, float seconds)
        {
            Host.KeyDown(key);
            Host.RunSeconds(seconds);
            Host.KeyUp(key);
            Host.Step();
        }

        /// <summary>The first enemy of the first wave, the moment it spawns.</summary>
        private static GameObject FirstEnemy()
        {
            GameObject first = null;
            // The ??= keeps only the first enemy reported, and later spawns leave it unchanged;
            // the loop has no limit, so it relies on the first wave spawning.
            Object.FindObjectOfType<EnemySpawner>().EnemySpawned += e => first ??= e;
            while (first == null) Host.Step();
            return first;
        }

        [Fact]
        public void ThrottleBrakeTurnAndRollLevelling()
        {
            GameObject player = StartBattle();
            var ship = player.GetComponent<ShipController>();
            Host.RunSeconds(2f);
            float cruise = ship.ForwardSpeed;
            // Left alone for 2 s, the ship settles at a cruise speed between 25 and 40.
            Assert.InRange(cruise, 25f, 40f);

            // Drag holds the top speed a little under the cap.
            Hold(KeyCode.W, 8f);
            Assert.InRange(ship.ForwardSpeed, 75f, ship.MaxSpeed);
            // Engine audio and thruster effects both report over 80 percent of top speed.
            Assert.True(player.GetComponent<EngineAudio>().SpeedRatio > 0.8f);
            Assert.True(player.GetComponent<ShipThrusterFx>().SpeedRatio > 0.8f);
            Hold(KeyCode.S, 6f);
            Assert.InRange(ship.ForwardSpeed, 10f, 20f);
            // S only slows the ship to between 10 and 20, while a second of X brings it almost to
            // a stop.
            Hold(KeyCode.X, 1f);
            Assert.True(ship.CurrentSpeed < 2f);

            Hold(KeyCode.A, 0.4f);
            // A 0.4 s press of A banks the ship past 20 degrees, and 3 s without input levels it
            // back under 3.
            Assert.True(Mathf.Abs(ship.BankAngleDeg) > 20f);
            Host.RunSeconds(3f);
            Assert.True(Mathf.Abs(ship.BankAngleDeg) < 3f);

            // Up arrow pitches the nose down, Q yaws it left.
            Quaternion start = player.transform.rotation;
            Hold(KeyCode.UpArrow, 0.3f);
            // Turning forward into the starting rotation's local frame measures the turn from
            // where the nose was: negative y is down and negative x is left.
            Assert.True((Quaternion.Inverse(start) * player.transform.forward).y < -0.2f);
            start = player.transform.rotation;
            Hold(KeyCode.Q, 0.3f);
            Assert.True((Quaternion.Inverse(start) * player.transform.forward).x < -0.2f);
        }

        [Fact]
        public void CannonTakesTheShieldThenTheHullOfAnEnemyAhead()
        {
            GameObject player = StartBattle();
            GameObject enemy = FirstEnemy();
            // The enemy is put 120 m dead ahead, facing the player, in the path of cannon fire
            // held on Space.
            enemy.transform.SetPositionAndRotation(player.transform.position + player.transform.forward * 120f,
                Quaternion.LookRotation(-player.transform.forward));
            var shield = enemy.GetComponent<Shield>();
            var hull = enemy.GetComponent<Health>();

            float shieldWhenHullHit = -1f;
            // This records the shield value at the first moment the hull drops below max; it must
            // be 0, so the hull only takes damage once the shield is gone.
            hull.HealthChanged += (current, max) => { if (shieldWhenHullHit < 0f && current < max) shieldWhenHullHit = shield.Current; };
            Host.KeyDown(KeyCode.Space);
            Host.RunSeconds(0.2f);
            // The shield is already hit within 0.2 s, and the hull is checked after another 0.5 s.
            Assert.True(shield.Current < shield.Max);
            Host.RunSeconds(0.5f);

            Assert.True(hull.Current < hull.Max);
            Assert.Equal(0f, shieldWhenHullHit);
            Assert.True(player.GetComponent<CannonWeapon>().HitsLanded > 0);
        }

        [Fact]
        public void MissileLocksHomesAndHitsThenTheMagazineReloads()
        {
            GameObject player = StartBattle();
            // Switches to the chase view, where the lock readout is drawn.
            Tap(KeyCode.V);
            GameObject enemy = FirstEnemy();
            // The enemy is placed 250 m out, 20 degrees off the nose, and 20 frames later the
            // launcher has locked it.
            enemy.transform.position = player.transform.position + Quaternion.Euler(0f, 20f, 0f) * player.transform.forward * 250f;
            var launcher = player.GetComponent<MissileLauncher>();
            Host.Step(20);
            Assert.Same(enemy.transform, launcher.LockTarget);
            Assert.True(Drawn("LOCK ACQUIRED"));

            Tap(KeyCode.LeftControl);
            Assert.Same(enemy.transform, Object.FindObjectOfType<HomingMissile>().Target);
            Host.RunSeconds(4f);
            // Four seconds after launch, the enemy has lost at least 55 of shield and hull
            // together.
            Assert.True(Lost(enemy) >= 55f);

            // Five more launches one second apart empty the six-round magazine, which then reloads
            // to 6 within 7 s.
            for (int shot = 2; shot <= 6; shot++)
            {
                Tap(KeyCode.LeftControl);
                Host.RunSeconds(1f);
            }
            Assert.Equal(0, launcher.Ammo);
            Assert.True(launcher.IsReloading);
            Host.RunSeconds(7f);
            Assert.Equal(6, launcher.Ammo);
        }

        [Fact]
        public void RammingARockDamagesBothByImpactSpeedAndDoesNotPassThrough()
        {
            GameObject player = StartBattle();
            // Takes the first asteroid collider whose object has no Rigidbody and moves it 45 m in
            // front of the player.
            Collider rock = Physics.OverlapSphere(Vector3.zero, 1000f, 1 << GameConstants.LayerAsteroid, QueryTriggerInteraction.Ignore)
                .First(c => c.GetComponent<Rigidbody>() == null);
            rock.transform.position = player.transform.forward * 45f;

            float rammed = 0f, rockTook = 0f;
            // Each handler keeps only the damage of the first impact it reports.
            player.GetComponent<CollisionDamage>().Impacted += (speed, damage, point, normal) => { if (rammed == 0f) rammed = damage; };
            rock.GetComponent<CollisionDamage>().Impacted += (speed, damage, point, normal) => { if (rockTook == 0f) rockTook = damage; };
            Host.KeyDown(KeyCode.W);
            Host.RunSeconds(2.5f);

            // One damage a metre per second for the ship; the rock takes 0.6 of it.
            Assert.True(rammed > 20f);
            // Worked example: a 30 m/s impact would give the ship 30 damage and the rock 18.
            Assert.Equal(0.6f * rammed, rockTook, 3);
            Assert.True(Lost(player) >= rammed - 0.01f);
            Assert.True(rock.GetComponent<Health>().Current <= rock.GetComponent<Health>().Max - rockTook);
            // After 2.5 s with W held, the ship is still on the near side of the rock, so it did
            // not fly through.
            Assert.True(Vector3.Dot(player.transform.position - rock.transform.position, player.transform.forward) < 0f);
        }

        [Fact]
        public void EnemiesCloseInAndTheirFireLowersThePlayersShield()
        {
            GameObject player = StartBattle();
            var shield = player.GetComponent<Shield>();
            float lowest = shield.Max;
            shield.ShieldChanged += (current, max) => lowest = Mathf.Min(lowest, current);
            GameObject enemy = FirstEnemy();
            float spawnDistance = Vector3.Distance(enemy.transform.position, player.transform.position);
            Host.RunSeconds(20f);

            // Over 20 s the first enemy must close more than 100 m and fire, and the lowest shield
            // value reported by ShieldChanged must fall below max.
            Assert.True(Vector3.Distance(enemy.transform.position, player.transform.position) < spawnDistance - 100f);
            Assert.True(enemy.GetComponent<EnemyPilot>().ShotsFired > 0);
            Assert.True(lowest < shield.Max);
        }

        [Fact]
        public void AnEnemyTurnsAsideFromASmallRockDeadAhead()
        {
            Host.Start();
            // Built outside the battle: one enemy at the origin facing +z, and a sphere 4 m across
            // on the asteroid layer 50 m ahead.
            GameObject enemy = EnemyShipFactory.CreateShip("Enemy", Vector3.zero, Quaternion.identity);
            GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            rock.layer = GameConstants.LayerAsteroid;
            rock.transform.position = new Vector3(0f, 0f, 50f);
            rock.transform.localScale = Vector3.one * 4f;
            Host.Step(3);

            // The four side probes all miss the rock, so they read the same clear distance.
            var avoidance = enemy.GetComponent<FlightAvoidance>();
            Assert.True(avoidance.IsAvoiding);
            // Only the x and y of AttitudeOffset count, and a combined size above 0.1 shows a real
            // turn away.
            Assert.True(new Vector2(avoidance.AttitudeOffset.x, avoidance.AttitudeOffset.y).magnitude > 0.1f);
        }

        [Fact]
        public void RocksLeftBehindArePlacedAheadAndTheFieldKeepsItsSize()
        {
            GameObject player = StartBattle();
            // Counts asteroid-layer colliders within 2000 m of the player, leaving triggers out.
            Collider[] Rocks() => Physics.OverlapSphere(player.transform.position, 2000f, 1 << GameConstants.LayerAsteroid, QueryTriggerInteraction.Ignore);
            int size = Object.FindObjectOfType<AsteroidFieldSpawner>().RockCount;
            Assert.Equal(size, Rocks().Length);

            player.transform.position += player.transform.forward * 1000f;
            Host.RunSeconds(1f);

            Collider[] rocks = Rocks();
            Assert.Equal(size, rocks.Length);
            // After a second, no rock may lie behind the player beyond 620 m, and more than half
            // must sit at least 720 m ahead.
            Assert.DoesNotContain(rocks, r =>
            {
                Vector3 offset = r.transform.position - player.transform.position;
                return Vector3.Dot(offset, player.transform.forward) <= 0f && offset.magnitude > 620f;
            });
            Assert.True(rocks.Count(r =>
            {
                Vector3 offset = r.transform.position - player.transform.position;
                return Vector3.Dot(offset, player.transform.forward) > 0f && offset.magnitude >= 720f;
            }) > size / 2);
        }

        [Fact]
        public void EachRockColliderReachesItsLongestVisualHalfAxis()
        {
            StartBattle();
            foreach (Collider rock in Physics.OverlapSphere(Vector3.zero, 1000f, 1 << GameConstants.LayerAsteroid, QueryTriggerInteraction.Ignore))
            {
                Vector3 scale = rock.transform.localScale;
                // Worked example: a rock scaled (4, 6, 10) must report a bounds extent of 5 on x,
                // half its longest axis.
                Assert.Equal(0.5f * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)), rock.bounds.extents.x, 3);
            }
        }

        [Fact]
        public void RockMeshFacesPointOutward()
        {
            StartBattle();
            Mesh mesh = Object.FindObjectOfType<AsteroidFieldSpawner>().GetComponentInChildren<MeshFilter>().sharedMesh;
            Vector3[] v = mesh.vertices;
            int[] t = mesh.triangles;
            for (int i = 0; i < t.Length; i += 3)
            {
                // Unity's front face is the one whose vertices run clockwise seen from outside.
                Vector3 face = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                // Degenerate triangles are skipped; for the rest, the face normal must point the
                // same way as the vertex sum, which is three times the centroid, from the mesh
                // origin.
                Assert.True(face.sqrMagnitude < 1e-10f || Vector3.Dot(face, v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) > 0f);
            }
        }
    }
}
