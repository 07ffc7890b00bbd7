/*
 * Drives the battle that the game's own start builds through GameTest.StartBattle, then checks it
 * frame by frame. Keys, mouse movement and elapsed seconds go through Host. Results are read from
 * components, from the battle state and from the HUD text drawn that frame. The tests cover the
 * player ship's setup, the cockpit and chase views, the mouse stick, the three waves to victory,
 * defeat with the HUD toggles, and the sky that follows the camera.
 */
using System.Collections.Generic;
using System.Linq;
using Spacefight.AI;
using Spacefight.Audio;
using Spacefight.Controls;
using Spacefight.Core;
using Spacefight.Effects;
using Spacefight.Game;
using Spacefight.Ship;
using Spacefight.Sky;
using Spacefight.Weapons;
using UnityEngine;
using Xunit;

namespace Spacefight.Tests
{
    /// <summary>The battle as the game's own start builds it.</summary>
    public class BattleTests : GameTest
    {
        [Fact]
        public void StartAssemblesThePlayerShipCockpitAndHud()
        {
            GameObject player = StartBattle();

            Assert.Equal(GameConstants.LayerShip, player.layer);
            Assert.NotNull(player.GetComponent<PlayerShipMotor>());
            Assert.NotNull(player.GetComponent<MouseFlightStick>());
            Assert.NotNull(player.GetComponent<Shield>());
            Assert.NotNull(player.GetComponent<CollisionDamage>());
            Assert.NotNull(player.GetComponent<PlayerWeaponInput>().Launcher);
            Assert.NotNull(player.GetComponent<EngineAudio>());
            Assert.NotNull(player.GetComponent<ShipThrusterFx>());
            // Unlike enemy ships, the player ship carries no DeathHandler.
            Assert.Null(player.GetComponent<DeathHandler>());
            Assert.True(Camera.main.GetComponent<ShipCameraRig>().IsCockpit);
            Assert.NotNull(CockpitInterior.Current);
            Assert.NotNull(Object.FindObjectOfType<AsteroidFieldSpawner>());
            // At start, two full gauges read 100 / 100 and 60 / 60, and the HUD shows the first of
            // three waves.
            Assert.True(Drawn("100 / 100") && Drawn("60 / 60") && Drawn("WAVE 1/3"));
        }

        [Fact]
        public void VSwitchesToTheChaseViewWithItsHudAndBack()
        {
            GameObject player = StartBattle();
            var rig = Camera.main.GetComponent<ShipCameraRig>();
            // The cockpit view starts with the player's hull mesh hidden, and the chase view shows
            // it again.
            Assert.False(player.GetComponentInChildren<MeshRenderer>().enabled);

            Tap(KeyCode.V);
            Assert.False(rig.IsCockpit);
            Assert.Null(CockpitInterior.Current);
            Assert.True(player.GetComponentInChildren<MeshRenderer>().enabled);
            // Each view draws its own HUD: the lock readout only in the chase view and the THR
            // readout only in the cockpit.
            Assert.True(Drawn("LOCK SEARCHING"));
            Assert.False(Drawn("THR"));

            Tap(KeyCode.V);
            Assert.True(rig.IsCockpit);
            Assert.NotNull(CockpitInterior.Current);
            Assert.True(Drawn("THR"));
            Assert.False(Drawn("LOCK SEARCHING"));
        }

        [Fact]
        public void CockpitSetUpInChaseViewAndANewTargetKeepHullAndCockpitInStep()
        {
            GameObject player = StartBattle();
            var rig = Camera.main.GetComponent<ShipCameraRig>();
            Tap(KeyCode.V);

            // Setting up the cockpit while in the chase view still makes it current and hides the
            // hull.
            rig.ConfigureCockpit(rig.transform.Find("Cockpit").gameObject, ShipCameraRig.DefaultCockpitEyeOffset);
            Assert.NotNull(CockpitInterior.Current);
            Assert.False(player.GetComponentInChildren<MeshRenderer>().enabled);

            // Following another ship gives the player's hull back.
            rig.SetTarget(new GameObject("Other").transform);
            // Every MeshRenderer under the player must be enabled again once the rig follows
            // another transform.
            Assert.True(player.GetComponentsInChildren<MeshRenderer>().All(r => r.enabled));
        }

        [Fact]
        public void MouseStickEngagesAtStartSteersRecentresAndReleases()
        {
            GameObject player = StartBattle();
            var stick = player.GetComponent<MouseFlightStick>();
            // Mouse flight is engaged, with the cursor locked, as soon as the battle starts.
            Assert.True(stick.Engaged);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // 10 px a frame to the right for 10 frames is half of the 200 px full deflection.
            Host.SetMouse(1f, 0f);
            Host.Step(10);
            Host.SetMouse(0f, 0f);
            Host.Step();
            // The range sits just under 0.5 to allow for a little creep back toward the centre
            // once the mouse stops.
            Assert.InRange(stick.Deflection.x, 0.4f, 0.5f);
            Host.RunSeconds(0.3f);
            // Holding that deflection for 0.3 s must have turned the nose to the right, toward
            // positive x.
            Assert.True(player.transform.forward.x > 0.05f);
            Tap(KeyCode.R);
            Assert.Equal(Vector2.zero, stick.Deflection);

            // Left alone, the stick creeps back to the centre.
            Host.SetMouse(1f, 0f);
            Host.Step(10);
            Host.SetMouse(0f, 0f);
            Host.RunSeconds(0.5f);
            float held = stick.Deflection.x;
            Host.RunSeconds(0.5f);
            Assert.True(stick.AutoCentering);
            // A drop of 0.15 to 0.3 over half a second is a centring rate of about 0.3 to 0.6 per
            // second.
            Assert.InRange(stick.Deflection.x, held - 0.3f, held - 0.15f);

            // Tab turns mouse flight off, which unlocks the cursor and draws a notice, and Tab
            // turns it on again; Escape also releases it.
            Tap(KeyCode.Tab);
            Assert.False(stick.Engaged);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Drawn("MOUSE FLIGHT OFF"));
            Tap(KeyCode.Tab);
            Assert.True(stick.Engaged);
            Tap(KeyCode.Escape);
            Assert.False(stick.Engaged);
        }

        [Fact]
        public void ThreeWavesAroundThePlayerThenVictory()
        {
            GameObject player = StartBattle();
            var spawner = Object.FindObjectOfType<EnemySpawner>();
            var flow = Object.FindObjectOfType<BattleFlow>();
            var spawned = new List<GameObject>();
            // The handler runs for each enemy as it spawns, so the placement checks cover all nine
            // enemies of the three waves.
            spawner.EnemySpawned += enemy =>
            {
                // Spawned outside the nose cone, between the inner and outer shell.
                Vector3 offset = enemy.transform.position - player.transform.position;
                Assert.InRange(offset.magnitude, 415f, 905f);
                Assert.True(Vector3.Angle(player.transform.forward, offset) >= 44f);
                spawned.Add(enemy);
            };

            for (int wave = 1; wave <= 3; wave++)
            {
                // The test waits 5 s for the first wave and 7 s for each later one; each wave adds
                // three enemies, so after wave n there are 3n in all.
                Host.RunSeconds(wave == 1 ? 5f : 7f);
                Assert.Equal(wave, spawner.WaveIndex);
                Assert.Equal(3 * wave, spawned.Count);
                Assert.Equal(BattleFlow.BattleState.Fighting, flow.State);
                // Only the current wave's three enemies are killed, with damage far above any
                // hull, before the loop waits for the next wave.
                foreach (GameObject enemy in spawned.Skip(3 * (wave - 1)))
                    enemy.GetComponent<Health>().ApplyDamage(10000f);
            }
            Host.RunSeconds(1f);

            Assert.Equal(BattleFlow.BattleState.Victory, flow.State);
            // Killed enemies are destroyed, so Unity's overloaded == reports every stored
            // reference as null.
            Assert.True(spawned.All(e => e == null));
            Assert.True(Drawn("VICTORY"));
        }

        [Fact]
        public void LostHullIsDefeatThenF3HidesAndF4MutesInTheHud()
        {
            GameObject player = StartBattle();
            var flow = Object.FindObjectOfType<BattleFlow>();
            var spawner = Object.FindObjectOfType<EnemySpawner>();

            // 1000 damage exceeds the 160 shown by the two starting gauges together.
            player.GetComponent<Health>().ApplyDamage(1000f);
            Host.RunSeconds(5f);

            Assert.Equal(BattleFlow.BattleState.Defeat, flow.State);
            // The victory test reaches wave 1 by 5 s; here the index is still 0, so no wave
            // spawned once the player was lost.
            Assert.Equal(0, spawner.WaveIndex);
            // Defeat disables flight and weapon input and releases the mouse stick.
            Assert.False(player.GetComponent<PlayerShipMotor>().enabled);
            Assert.False(player.GetComponent<PlayerWeaponInput>().enabled);
            Assert.False(player.GetComponent<MouseFlightStick>().Engaged);
            Assert.True(Drawn("DEFEAT"));

            Tap(KeyCode.F3);
            // F3 hides the whole HUD, so nothing at all is drawn; after F4 the mute notice is
            // drawn even with the HUD hidden.
            Assert.Empty(Host.DrawnText);
            Tap(KeyCode.F4);
            Assert.True(GameAudio.Muted);
            Assert.True(Drawn("AUDIO MUTED"));
        }

        [Fact]
        public void SkyFollowsTheCameraAndDrifts()
        {
            GameObject player = StartBattle();
            var sky = Object.FindObjectOfType<SkyEnvironment>();
            var shell = sky.GetComponentInChildren<SkyDrift>();
            Vector3 before = shell.transform.forward;

            // Moving the player far from the origin moves the camera with it, and the sky root
            // must end up exactly on the camera.
            player.transform.position = new Vector3(300f, -40f, 900f);
            Host.RunSeconds(2f);

            Assert.Equal(Camera.main.transform.position, sky.transform.position);
            // Over 2 s, the drifting shell's facing must turn by more than 0.2 degrees.
            Assert.True(Vector3.Angle(before, shell.transform.forward) > 0.2f);
        }
    }
}
