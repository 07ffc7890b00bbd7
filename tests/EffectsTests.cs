/*
 * Checks that spawned explosions and muzzle flashes remove all their objects by themselves. It
 * also checks the thruster plume meshes: no triangle's UVs wrap around the ring, and the seam's
 * duplicate vertices stay together.
 */
using System.Linq;
using Spacefight.Weapons;
using UnityEngine;
using Xunit;

namespace Spacefight.Tests
{
    public class EffectsTests : GameTest
    {
        [Fact]
        public void ExplosionAndWeaponEffectsCleanThemselvesUp()
        {
            Host.Start();
            WeaponFx.SpawnExplosion(Vector3.zero, 9f, Color.red, 0.55f);
            WeaponFx.SpawnMuzzleFlash(Vector3.zero, Vector3.forward, Color.white, 2.5f, 0.07f);
            Host.Step();
            // One step after spawning, an explosion fader, a shard, a line fader and a light all
            // exist; three seconds later none of them remain.
            Assert.NotNull(Object.FindObjectOfType<ExplosionFader>());
            Assert.NotNull(Object.FindObjectOfType<ExplosionShard>());
            Assert.NotNull(Object.FindObjectOfType<LineFader>());
            Assert.NotNull(Object.FindObjectOfType<Light>());

            Host.RunSeconds(3f);
            Assert.Null(Object.FindObjectOfType<ExplosionFader>());
            Assert.Null(Object.FindObjectOfType<ExplosionShard>());
            Assert.Null(Object.FindObjectOfType<LineFader>());
            Assert.Null(Object.FindObjectOfType<Light>());
        }

        [Fact]
        public void ThrusterPlumeUvsStepOnceAroundTheRingWithNoSeamQuad()
        {
            GameObject player = StartBattle();
            Host.RunSeconds(0.5f);
            MeshFilter[] cones = player.GetComponentsInChildren<MeshFilter>().Where(f => f.name.StartsWith("ThrusterCone_")).ToArray();
            Assert.NotEmpty(cones);
            foreach (MeshFilter cone in cones)
            {
                Mesh mesh = cone.sharedMesh;
                Vector2[] uv = mesh.uv;
                Vector3[] v = mesh.vertices;
                int[] t = mesh.triangles;
                for (int i = 0; i < t.Length; i += 3)
                {
                    float[] u = { uv[t[i]].x, uv[t[i + 1]].x, uv[t[i + 2]].x };
                    // Each triangle spans at most one sixteenth in u, so no face stretches from
                    // the end of the ring back to its start.
                    Assert.True(u.Max() - u.Min() <= 1f / 16f + 1e-4f);
                }
                // The turbulence rebuild moves the seam's two copies of a ring vertex together.
                for (int ring = 0; ring < v.Length / 17; ring++)
                    Assert.True(Vector3.Distance(v[ring * 17], v[ring * 17 + 16]) < 1e-4f);
            }
        }
    }
}
