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
    }
}
