using Spacefight.AI;
using Spacefight.Ship;
using Spacefight.Sky;
using Spacefight.UI;
using UnityEngine;

namespace Spacefight.Game
{
    /// <summary>
    /// 战斗场景的运行时装配：没有场景文件，场景加载后按依赖顺序搭出玩家飞船、相机与座舱、HUD、
    /// 波次生成器、战斗流程、小行星带、星空与灯光。音频宿主由 GameAudio 首次使用时自动补上。
    /// </summary>
    public static class BattleStart
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Build()
        {
            GameObject player = ShipBuilder.CreatePlayerShip(Vector3.zero, Quaternion.identity);

            // BattleFlow finds the spawner and reads its player root in Awake, so the root is
            // handed over while its object is still inactive. Both come before the HUDs, which
            // bind to them once in Awake.
            new GameObject("EnemySpawner").AddComponent<EnemySpawner>();
            var flowObject = new GameObject("BattleFlow");
            flowObject.SetActive(false);
            flowObject.AddComponent<BattleFlow>().SetPlayerRoot(player.transform);
            flowObject.SetActive(true);

            // The camera is not under the ship: the rig hides every renderer under its target.
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AudioListener>();
            var cockpit = new GameObject("Cockpit");
            cockpit.transform.SetParent(cameraObject.transform, false);
            cockpit.AddComponent<CockpitInterior>();
            cockpit.AddComponent<CockpitHud>();
            var rig = cameraObject.AddComponent<ShipCameraRig>();
            rig.ConfigureCockpit(cockpit, ShipCameraRig.DefaultCockpitEyeOffset);
            rig.SetTarget(player.transform);

            var hud = new GameObject("HUD");
            hud.AddComponent<CombatHud>();
            hud.AddComponent<FlightStickHud>();

            new GameObject("AsteroidField").AddComponent<AsteroidFieldSpawner>();
            BuildSky();

            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        }

        /// <summary>Star and nebula shells around the camera. No sky art ships, so they carry a blank material.</summary>
        private static void BuildSky()
        {
            var sky = new GameObject("Sky");
            var blank = new Material(Shader.Find("Unlit/Color")) { name = "Sky_Placeholder" };
            blank.SetColor("_Color", Color.black);
            float[] drift = { 0.2f, 0.45f };
            for (int i = 0; i < drift.Length; i++)
            {
                GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Object.DestroyImmediate(shell.GetComponent<Collider>());
                shell.name = i == 0 ? "StarShell" : "NebulaShell";
                shell.transform.SetParent(sky.transform, false);
                shell.transform.localScale = Vector3.one * (4000f - 500f * i);
                shell.GetComponent<MeshRenderer>().sharedMaterial = blank;
                shell.AddComponent<SkyDrift>().degreesPerSecond = drift[i];
            }
            sky.AddComponent<SkyEnvironment>();
        }
    }
}
