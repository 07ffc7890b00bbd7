using UnityEngine;

namespace Spacefight.Core
{
    /// <summary>
    /// Ship silhouette spec — one source of truth for the PARAMETRIC ships
    /// (PlayerShipVisual / EnemyShipVisual generate their parts from this table on
    /// an empty rig).
    ///
    /// This table serves two ships so far: the player Angular Fighter and the plain
    /// common enemy.
    /// </summary>
    public static class ShipSilhouette
    {
        // Uniform scale per ship: the enemy reuses the player's part helpers at k = EnemyScale.
        public const float PlayerScale = 1.00f;
        public const float EnemyScale  = 0.94f;

        private const float NozzleLateral = 0.5f;
        /// <summary>
        /// Pod, Nozzle, NozzleCore and the exhaust ports all take their centre height from
        /// NozzleRise, so they stay on one line.
        /// </summary>
        private const float NozzleRise = -0.05f;
        /// <summary>
        /// ExhaustPorts derives the port Z from NozzleZ, NozzleCoreZ and the sizes below, so moving
        /// a nozzle here moves its port with it.
        /// </summary>
        private const float NozzleZ = -1.94f;
        private const float NozzleFlare = 1.15f;
        private const float NozzleThroat = 0.87f;
        private const float NozzleCoreZ = -2.04f;
        private const float NozzleAuxLateral = 0.66f;
        private const float NozzleAuxRise = 0.1f;
        private const float NozzleAuxZ = -1.84f;
        /// <summary>
        /// Port scales this setback by k like the rest: 0.02 on the player, 0.0188 at EnemyScale.
        /// </summary>
        private const float PortSetback = 0.02f;

        /// <summary> The player Angular Fighter — a knife fuselage with twin engine pods
        /// and a raised canopy, no ventral fin. 31 parts.
        /// Geometry is authored positive-space: X is ship right, Y is up, Z is nose-forward.</summary>
        public static ShipPart[] Player()
        {
            // Ten forward-body parts, then the 21-part engine block shared with Enemy(). The
            // helpers get k = PlayerScale, so the block stays at authored size.
            return new[] {
                // === Hull =================================================================
                // One spine mass carrying a bold glacis nose, broad belly, and taller topside.
                Part("Hull",        PartRole.Hull,    new Vector3(1.06f, 0.44f, 2.55f), new Vector3(0f,      -0.02f, -0.30f), 0f, 0f, 0f,
                     BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                                                  new Vector2(0.90f, 0.90f), new Vector2(0.80f, 0.80f))
                                         .Shifted(new Vector2(0f, 0.022f),
                                                  Vector2.zero,
                                                  new Vector2(0f, -0.058f))),
                // Raised front-quarter glacis: rises over the cockpit and plunges into the
                // belly. The narrower face and short ridge make it read as a wedge, not nose cap.
                Part("Nose",        PartRole.Nose,    new Vector3(1.02f, 0.36f, 1.32f), new Vector3(0f,      -0.122f, 1.6228f), 3.5f, 0f, 0f,
                     Chisel(0.52f, -0.0874f)),
                Part("NoseRidge",   PartRole.Hull,    new Vector3(0.30f, 0.09f, 1.24f), new Vector3(0f,      -0.0239f, 1.6285f), 11f, 0f, 0f,
                     Feather(0.45f)),
                Part("NoseBelly",   PartRole.Hull,    new Vector3(0.76f, 0.09f, 1.20f), new Vector3(0f,      -0.3071f, 1.6118f), 3.5f, 0f, 0f,
                     Feather(0.60f)),
                // Hull seamless into the long, taller dorsal body; the canopy reads as a
                // glazing element raised in the open cockpit behind the nose.
                Part("DeckFront",   PartRole.Hull,    new Vector3(0.90f, 0.13f, 0.72f), new Vector3(0f,      0.155f, 0.19f),   -2.5f, 0f, 0f,
                     Feather(0.88f)),
                Part("Canopy",      PartRole.Canopy,  new Vector3(0.52f, 0.15f, 0.86f), new Vector3(0f,      0.106f, 0.836f),  18f, 0f, 0f),   // gunmetal bead
                Part("DeckRear",    PartRole.Hull,    new Vector3(0.78f, 0.16f, 1.06f), new Vector3(0f,      0.225f, -0.67f),  0f, 0f, 0f,
                     RearFeather(0.84f)),
                Part("Spine",       PartRole.Fin,     new Vector3(0.28f, 0.13f, 0.78f), new Vector3(0f,      0.345f, -1.00f),  0f, 0f, 0f,
                     RearFeather(0.60f)),
                Mast("MastFore", 0.15f, 0.53f, -0.52f, 0.50f, -7f, 0.32f), // fore-high aerial dart
                // A second sensor spar trailing back-high.
                Mast("MastAft", -0.11f, 0.48f, -0.86f, 0.38f, 8f, 0.30f),
                // --- Engine block: rails, sponsons, bezels and exhaust cores, mirrored L/R ---
                Rail("L", -1f, PlayerScale),
                Rail("R",  1f, PlayerScale),
                Sponson("L", -1f, PlayerScale, 2.5f, 5f),
                Sponson("R",  1f, PlayerScale, 2.5f, 5f),
                SponsonPlate("L", -1f, PlayerScale),
                SponsonPlate("R",  1f, PlayerScale),
                CoreBezel("L", -1f, PlayerScale),
                CoreBezel("R",  1f, PlayerScale),
                Core("L", -1f, PlayerScale),
                Core("R",  1f, PlayerScale),
                TailBlock(PlayerScale),
                Pod("L", -1f, PlayerScale),
                Pod("R",  1f, PlayerScale),
                Nozzle("L", -1f, PlayerScale),
                Nozzle("R",  1f, PlayerScale),
                NozzleCore("L", -1f, PlayerScale),
                NozzleCore("R",  1f, PlayerScale),
                NozzleAux("L", -1f, PlayerScale),
                NozzleAux("R",  1f, PlayerScale),
                TailFin("L", -1f, PlayerScale, 22f),
                TailFin("R",  1f, PlayerScale, 22f),
            };
        }

        /// <summary>Common enemy — same shape language as the Player Angular Fighter: its own
        /// forward body (hull, chiseled nose, ridge, belly, blade, decks, spine, dorsal fin), then
        /// the player's engine-block helpers scaled to EnemyScale. 31 parts.</summary>
        public static ShipPart[] Enemy()
        {
            // The engine-block calls match Player()'s one-for-one. Only k differs, along with the
            // sponson sweep/droop (4°/7°) and the tail fin rake (26°). A DorsalFin stands in for
            // the masts, which do not scale by k.
            return new[] {
                // === Hull =================================================================
                Part("Hull",        PartRole.Hull,    new Vector3(1.00f, 0.42f, 2.50f), new Vector3(0f,      -0.02f,  -0.28f), 0f, 0f, 0f,
                     BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                                                  new Vector2(0.90f, 0.90f), new Vector2(0.78f, 0.78f))
                                         .Shifted(new Vector2(0f, 0.026f),
                                                  Vector2.zero,
                                                  new Vector2(0f, -0.052f))),
                Part("Nose",        PartRole.Nose,    new Vector3(0.98f, 0.34f, 1.38f), new Vector3(0f,      -0.1318f,  1.6445f), 4.5f, 0f, 0f,
                     Chisel(0.44f, -0.0865f)),
                Part("NoseRidge",   PartRole.Nose,    new Vector3(0.28f, 0.09f, 1.28f), new Vector3(0f,      -0.0478f,  1.6507f), 12f, 0f, 0f,
                     Feather(0.40f)),
                Part("NoseBelly",   PartRole.Nose,    new Vector3(0.72f, 0.09f, 1.24f), new Vector3(0f,      -0.3019f,  1.6315f), 4.1f, 0f, 0f,
                     Feather(0.56f)),
                Part("DeckFront",   PartRole.Hull,    new Vector3(0.84f, 0.13f, 0.80f), new Vector3(0f,      0.145f,   0.18f),   -2.0f, 0f, 0f,
                     Feather(0.86f)),
                Part("Blade",       PartRole.Canopy,  new Vector3(0.46f, 0.14f, 0.82f), new Vector3(0f,      0.115f,   0.8413f), 20f, 0f, 0f,
                     Feather(0.55f)),
                Part("DeckRear",    PartRole.Hull,    new Vector3(0.72f, 0.16f, 1.01f), new Vector3(0f,      0.21f,   -0.655f),  0f, 0f, 0f,
                     RearFeather(0.84f)),
                Part("Spine",       PartRole.Fin,     new Vector3(0.26f, 0.13f, 0.72f), new Vector3(0f,      0.33f,   -0.98f),   0f, 0f, 0f,
                     RearFeather(0.58f)),
                Part("DorsalFin",   PartRole.Fin,     new Vector3(0.08f, 0.46f, 0.66f), new Vector3(0f,      0.60f,   -0.94f),  -9f, 0f, 0f,
                     TaperUp(0.38f)),
                Rail("L", -1f, EnemyScale),
                Rail("R",  1f, EnemyScale),
                Sponson("L", -1f, EnemyScale, 4f, 7f),
                Sponson("R",  1f, EnemyScale, 4f, 7f),
                SponsonPlate("L", -1f, EnemyScale),
                SponsonPlate("R",  1f, EnemyScale),
                CoreBezel("L", -1f, EnemyScale),
                CoreBezel("R",  1f, EnemyScale),
                Core("L", -1f, EnemyScale),
                Core("R",  1f, EnemyScale),
                TailBlock(EnemyScale),
                Pod("L", -1f, EnemyScale),
                Pod("R",  1f, EnemyScale),
                Nozzle("L", -1f, EnemyScale),
                Nozzle("R",  1f, EnemyScale),
                NozzleCore("L", -1f, EnemyScale),
                NozzleCore("R",  1f, EnemyScale),
                NozzleAux("L", -1f, EnemyScale),
                NozzleAux("R",  1f, EnemyScale),
                TailFin("L", -1f, EnemyScale, 26f),
                TailFin("R",  1f, EnemyScale, 26f),
            };
        }

        /// <summary>Feather-edge along Z: full REAR frame, FRONT scaled by frontScale.
        /// Additive `taper` channel — see Part()/BeveledBoxMesh.</summary>
        private static BeveledBoxMesh.Taper Feather(float frontScale)
        {
            // Frustum frames go rear (-Z) first, then front, which RearFeather and the flaring Nozzle
            // rely on. With a frontScale below 1 the front narrows, e.g. 0.45 leaves it at 45% of
            // the rear.
            return BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                new Vector2(1.0f, 1.0f), new Vector2(frontScale, frontScale));
        }

        /// <summary>Taper along Y: full base, top scaled by tipScale
        /// (k=1 restores the unpinched look).</summary>
        private static BeveledBoxMesh.Taper TaperUp(float tipScale)
        {
            // On axis Y the first frame is the base and the second the top, so a tipScale below 1
            // narrows upward.
            return BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Y,
                new Vector2(1.0f, 1.0f), new Vector2(tipScale, tipScale));
        }

        /// <summary>Reversed feather along Z: REAR scaled by rearScale, full FRONT
        /// (k=1 restores the unpinched look).</summary>
        private static BeveledBoxMesh.Taper RearFeather(float rearScale)
        {
            return BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                new Vector2(rearScale, rearScale), new Vector2(1.0f, 1.0f));
        }

        /// <summary>Nose chisel — feather toward the front AND drop the front
        /// edge by frontDrop (half of it at the middle).</summary>
        private static BeveledBoxMesh.Taper Chisel(float frontScale, float frontDrop)
        {
            // Shifted offsets run rear, middle, front. A negative frontDrop lowers the front: the
            // Nose's -0.0874 puts the middle at -0.0437 and leaves the rear unshifted.
            return BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                new Vector2(1.0f, 1.0f), new Vector2(frontScale, frontScale))
                .Shifted(Vector2.zero,
                         new Vector2(0f, frontDrop * 0.5f),
                         new Vector2(0f, frontDrop));
        }

        /// <summary>
        /// Euler angles are in degrees, X, Y, Z as passed. Parts given no taper get default(Taper).
        /// </summary>
        private static ShipPart Part(string name, PartRole role, Vector3 size, Vector3 position,
                                     float eulerX, float eulerY, float eulerZ,
                                     BeveledBoxMesh.Taper taper = default,
                                     bool normalizedUv = false)
        {
            return new ShipPart
            {
                Name = name, Role = role, Size = size, Position = position,
                Euler = new Vector3(eulerX, eulerY, eulerZ), Taper = taper,
                NormalizedUv = normalizedUv
            };
        }

        /// <summary>An antenna-mast prism at scale 1.</summary>
        private static ShipPart Mast(string name, float x, float y, float z, float height, float tiltDeg,
                                     float tipScale)
        {
            // Neither size nor position is multiplied by a k, so a mast only fits a ship at scale
            // 1. The tilt goes into Euler Z and leans the mast sideways.
            return Part(name, PartRole.Fin,
                new Vector3(0.05f, height, 0.05f),
                new Vector3(x, y, z),
                0f, 0f, tiltDeg,
                TaperUp(tipScale));
        }

        /// <summary>Side rail, size and pose scaled by k.</summary>
        private static ShipPart Rail(string side, float sign, float k)
        {
            // Size and position both multiply by k, so the block scales about the ship origin and
            // the parts keep their gaps. At 0.94 the rail centre moves from x ±0.53 to ±0.4982.
            return Part("Rail" + side, PartRole.Hull,
                new Vector3(0.13f, 0.2f, 2.3f) * k,
                new Vector3(sign * 0.53f * k, -0.115f * k, -0.15f * k),
                0f, 0f, 0f,
                BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                                             new Vector2(0.7f, 0.7f), new Vector2(0.8f, 0.8f))
                                    .Shifted(new Vector2(0f, 0.010f),
                                             Vector2.zero,
                                             new Vector2(0f, -0.012f)));
        }

        /// <summary>Fuselage sponson (k-scaled pose; swept and drooped per side).</summary>
        private static ShipPart Sponson(string side, float sign, float k,
                                        float sweepDeg, float droopDeg)
        {
            // Yaw and roll are negated by sign so the sides mirror: sweep 2.5 gives Euler Y +2.5
            // on the left (sign -1) and -2.5 on the right.
            return Part("Sponson" + side, PartRole.Wing,
                new Vector3(0.6f, 0.34f, 1.86f) * k,
                new Vector3(sign * 0.8f * k, -0.03f * k, -0.62f * k),
                0f, -sign * sweepDeg, -sign * droopDeg,
                BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                                             new Vector2(0.84f, 0.84f), new Vector2(0.82f, 0.82f))
                                    .Shifted(new Vector2(0f, 0.016f),
                                             Vector2.zero,
                                             new Vector2(0f, -0.020f)));
        }

        /// <summary>Sponson outboard fairing plate (k-scaled pose, rear-feathered).</summary>
        private static ShipPart SponsonPlate(string side, float sign, float k)
        {
            return Part("SponsonPlate" + side, PartRole.Hull,
                new Vector3(0.10f, 0.22f, 1.20f) * k,
                new Vector3(sign * 1.075f * k, 0.015f * k, -0.48f * k),
                0f, 0f, 0f,
                RearFeather(0.86f));
        }

        /// <summary>Exhaust bezel half (k-scaled pose).</summary>
        private static ShipPart CoreBezel(string side, float sign, float k)
        {
            return Part("CoreBezel" + side, PartRole.Hull,
                new Vector3(0.10f, 0.54f, 0.78f) * k,
                new Vector3(sign * 1.12f * k, -0.045f * k, -0.66f * k),
                0f, 0f, 0f,
                BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                                             new Vector2(0.90f, 0.90f), new Vector2(0.86f, 0.86f)));
        }

        /// <summary>Exterior energy core, untapered with normalized UVs.</summary>
        private static ShipPart Core(string side, float sign, float k)
        {
            // Shares the bezel's Y and Z but sits 0.035·k further outboard.
            return Part("Core" + side, PartRole.Core,
                new Vector3(0.14f, 0.40f, 0.60f) * k,
                new Vector3(sign * 1.155f * k, -0.045f * k, -0.66f * k),
                0f, 0f, 0f,
                normalizedUv: true);
        }

        /// <summary>Centerline engine block between the nozzle clusters (k-scaled pose).</summary>
        private static ShipPart TailBlock(float k)
        {
            // Only the Z position is multiplied by k. The Y of -0.02 is the same at every scale.
            return Part("TailBlock", PartRole.Hull,
                new Vector3(1.66f, 0.50f, 0.62f) * k,
                new Vector3(0f, -0.02f, -1.52f * k),
                0f, 0f, 0f,
                BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                                             new Vector2(0.94f, 0.94f), new Vector2(0.86f, 0.86f))
                                    .Shifted(new Vector2(0f, 0.010f),
                                             Vector2.zero,
                                             new Vector2(0f, -0.012f)));
        }

        /// <summary>Outer cluster envelope.</summary>
        private static ShipPart Pod(string side, float sign, float k)
        {
            // Pod, Nozzle and NozzleCore share centre X ±0.5·k and Y NozzleRise·k and step back
            // along Z. The exhaust ports use the same X and Y.
            return Part("Pod" + side, PartRole.Engine,
                new Vector3(0.36f, 0.36f, 0.88f) * k,
                new Vector3(sign * NozzleLateral * k, NozzleRise * k, -1.55f * k),
                0f, 0f, 0f,
                BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                                             new Vector2(0.88f, 0.88f), new Vector2(1f, 1f)));
        }

        /// <summary>Outer nozzle shell, flaring toward the rear.</summary>
        private static ShipPart Nozzle(string side, float sign, float k)
        {
            // Rear frame 1.15 is wider than front 0.87, so the shell widens toward the exhaust.
            return Part("Nozzle" + side, PartRole.Engine,
                NozzleSize * k,
                new Vector3(sign * NozzleLateral * k, NozzleRise * k, NozzleZ * k),
                0f, 0f, 0f,
                BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                                             new Vector2(NozzleFlare, NozzleFlare), new Vector2(NozzleThroat, NozzleThroat)));
        }

        /// <summary>Inner nozzle core behind the outer shell.</summary>
        private static ShipPart NozzleCore(string side, float sign, float k)
        {
            return Part("NozzleCore" + side, PartRole.Engine,
                NozzleCoreSize * k,
                new Vector3(sign * NozzleLateral * k, NozzleRise * k, NozzleCoreZ * k),
                0f, 0f, 0f,
                BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                                             new Vector2(0.8f,  0.8f),  new Vector2(1f,  1f)));
        }

        /// <summary>Auxiliary nozzle, outboard and slightly raised.</summary>
        private static ShipPart NozzleAux(string side, float sign, float k)
        {
            return Part("NozzleAux" + side, PartRole.Engine,
                NozzleAuxSize * k,
                new Vector3(sign * NozzleAuxLateral * k, NozzleAuxRise * k, NozzleAuxZ * k),
                0f, 0f, 0f,
                BeveledBoxMesh.Taper.Frustum(BeveledBoxMesh.TaperAxis.Z,
                                             new Vector2(1.11f, 1.11f), new Vector2(0.88f, 0.88f)));
        }

        /// <summary>Exhaust ports just behind the nozzles, one per side.</summary>
        public static ExhaustPort[] PlayerExhaust()
        {
            return ExhaustPorts(PlayerScale);
        }

        public static ExhaustPort[] EnemyExhaust()
        {
            return ExhaustPorts(EnemyScale);
        }

        private static ExhaustPort[] ExhaustPorts(float k)
        {
            // Size holds full extents, so half of Size.z reaches the back face: -1.94 - 0.14 =
            // -2.08.
            float nozzleBack = NozzleZ - NozzleSize.z * 0.5f;
            // -2.04 - 0.09 = -2.13 lies behind the shell, so the core decides zRear: -2.13 - 0.02
            // = -2.15.
            float nozzleCoreBack = NozzleCoreZ - NozzleCoreSize.z * 0.5f;
            // The port sits a small setback behind the rearmost nozzle face.
            float zRear = Mathf.Min(nozzleBack, nozzleCoreBack) - PortSetback;
            // Half the core's smaller face side, less 5%: 0.28 × 0.5 × 0.95 = 0.133 at k = 1.
            float radius = Mathf.Min(NozzleCoreSize.x, NozzleCoreSize.y) * 0.5f * 0.95f;
            // Values above are unscaled and Port multiplies by k, so ports track the k-scaled
            // nozzles. At EnemyScale z = -2.021 and radius ≈ 0.125.
            return new[]
            {
                Port(-NozzleLateral, NozzleRise, zRear, radius, 1.00f, k),
                Port( NozzleLateral, NozzleRise, zRear, radius, 1.00f, k),
            };
        }

        private static ExhaustPort Port(float x, float y, float z, float radius,
                                       float lengthScale, float k)
        {
            // LengthScale is not multiplied by k.
            return new ExhaustPort
            {
                Position = new Vector3(x * k, y * k, z * k),
                Radius = radius * k,
                LengthScale = lengthScale,
            };
        }

        /// <summary>Raked tail fin (k-scaled pose).</summary>
        private static ShipPart TailFin(string side, float sign, float k, float rakeDeg)
        {
            return Part("TailFin" + side, PartRole.Fin,
                new Vector3(0.07f, 0.32f, 0.48f) * k,
                new Vector3(sign * 0.29f * k, -0.30f * k, -1.42f * k),
                rakeDeg, 0f, 0f,
                TaperUp(0.45f));
        }

        /// <summary>
        /// static readonly because Vector3 cannot be const. The methods read these at call time, so
        /// declaring them after use works. A static field initializer placed above them would see
        /// zero vectors.
        /// </summary>
        private static readonly Vector3 NozzleSize = new Vector3(0.46f, 0.42f, 0.28f);
        private static readonly Vector3 NozzleCoreSize = new Vector3(0.32f, 0.28f, 0.18f);
        private static readonly Vector3 NozzleAuxSize = new Vector3(0.24f, 0.20f, 0.20f);

        /// <summary>
        /// Position and Radius are in ship coordinates, already multiplied by the ship's k.
        /// </summary>
        public struct ExhaustPort
        {
            public Vector3 Position;
            public float Radius;
            public float LengthScale;
        }

        public enum PartRole
        {
            Hull,    // white mega-mass
            Nose,    // red leading edge
            Wing,    // red stabilisers
            Engine,  // red engine envelopes
            Canopy,  // gunmetal bulge
            Core,    // neon exhaust lip collar
            Fin,     // black fins/blades
            Detail,  // decal / mark bar
        }

        /// <summary>
        /// A silhouette part, authored in ship COORDINATES (+Z = ship nose; the parametric
        /// PlayerShipVisual / EnemyShipVisual build them under the rig root into local space):
        /// a box with a name, role, size, position and Euler rotation. A part's `Taper`
        /// (default :: identity) generates the mesh as a BeveledBoxMesh frustum = one continuous surface.
        /// </summary>
        public struct ShipPart
        {
            /// <summary>
            /// Size is the full box extent and Position its centre, as ExhaustPorts assumes when it
            /// subtracts half of Size.z.
            /// </summary>
            public string Name;
            public PartRole Role;
            public Vector3 Size;
            public Vector3 Position;
            public Vector3 Euler;
            public BeveledBoxMesh.Taper Taper;
            public bool NormalizedUv;
        }
    }
}
