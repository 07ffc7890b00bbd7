using System;
using UnityEngine;

namespace Spacefight.Audio
{
    // Procedural mono SFX at 24 kHz: noise bursts, chirps, damped resonators, steady sines.
#pragma warning disable S1067
    public static class SfxSynth
    {
        /// <summary>
        /// Nyquist is 12 kHz, and every frequency used here stays below it, including the 9 kHz
        /// noise cutoff. Durations are given in seconds, so changing this alters sample counts, not
        /// timing.
        /// </summary>
        public const int SampleRate = 24000;

        public static AudioClip Create(Sfx id)
        {
            switch (id)
            {
                case Sfx.CannonShot: return BuildCannonShot();
                case Sfx.MissileLaunch: return BuildMissileLaunch();
                case Sfx.ExplosionSmall: return BuildExplosionSmall();
                case Sfx.ExplosionLarge: return BuildExplosionLarge();
                case Sfx.HullHit: return BuildHullHit();
                case Sfx.ShieldHit: return BuildShieldHit();
                case Sfx.ShieldBreak: return BuildShieldBreak();
                case Sfx.EngineLoop: return BuildEngineLoop();
                case Sfx.LockAcquired: return BuildLockAcquired();
                case Sfx.WaveAlarm: return BuildWaveAlarm();
                case Sfx.Victory: return BuildVictory();
                case Sfx.Defeat: return BuildDefeat();
                // Unknown ids give null, so callers must check. Every other case builds a new
                // AudioClip on each call, and nothing is cached here.
                default: return null;
            }
        }

        static AudioClip BuildCannonShot()
        {
            float[] b = NewBuffer(0.17f);
            // With a fixed seed the clip is identical on every run. All AddNoise calls here draw
            // from this one generator, so reordering or adding a noise layer changes the noise of
            // every later layer.
            System.Random rng = new System.Random(1101);
            AddNoise(b, rng, 6000f, 1400f, 0.012f, 0.9f, 0f);     // muzzle crack
            AddChirp(b, 1400f, 320f, 0.045f, 0.55f, 0);           // falling body
            AddChirp(b, 2800f, 640f, 0.03f, 0.2f, 0);             // mechanical overtone
            AddNoise(b, rng, 3200f, 500f, 0.055f, 0.4f, 0.002f);  // short blast tail
            FadeTail(b, 0.015f);
            return Finish("Sfx_CannonShot", b);
        }

        static AudioClip BuildMissileLaunch()
        {
            float[] b = NewBuffer(0.6f);
            System.Random rng = new System.Random(1202);
            AddNoise(b, rng, 700f, 2200f, 0.3f, 0.55f, 0.035f);   // dark, opening to roar
            AddNoise(b, rng, 4000f, 900f, 0.02f, 0.45f, 0f);      // ignition pop
            AddChirp(b, 95f, 52f, 0.34f, 0.4f, 0);                // sub-kick under it
            FadeTail(b, 0.16f);
            return Finish("Sfx_MissileLaunch", b);
        }

        // Noise burst + quick thump + debris rumble.
        static AudioClip BuildExplosionSmall()
        {
            float[] b = NewBuffer(0.5f);
            System.Random rng = new System.Random(1303);
            AddNoise(b, rng, 5000f, 220f, 0.13f, 0.95f, 0f);      // the bang
            AddChirp(b, 130f, 45f, 0.2f, 0.55f, 0);               // thump
            AddNoise(b, rng, 900f, 180f, 0.26f, 0.35f, 0.01f);    // debris rumble
            FadeTail(b, 0.03f);
            return Finish("Sfx_ExplosionSmall", b);
        }

        // Same building blocks at scale: a layered roar with a brief high transient.
        static AudioClip BuildExplosionLarge()
        {
            float[] b = NewBuffer(1.2f);
            System.Random rng = new System.Random(1404);
            AddNoise(b, rng, 7000f, 2600f, 0.035f, 0.7f, 0f);    // brief high transient
            AddNoise(b, rng, 4000f, 120f, 0.42f, 1f, 0f);        // the roar itself
            AddChirp(b, 90f, 32f, 0.55f, 0.75f, 0);              // low punch
            AddNoise(b, rng, 600f, 140f, 0.62f, 0.4f, 0.02f);    // long rumble
            FadeTail(b, 0.08f);
            return Finish("Sfx_ExplosionLarge", b);
        }

        // Sharper and quieter than an explosion: a click plus one sharp metallic ring.
        static AudioClip BuildHullHit()
        {
            float[] b = NewBuffer(0.13f);
            System.Random rng = new System.Random(1505);
            AddNoise(b, rng, 8000f, 1800f, 0.011f, 0.85f, 0f);   // click
            AddDampedSine(b, 520f, 0.028f, 0.55f, 0);            // ring
            AddDampedSine(b, 1180f, 0.016f, 0.25f, 0);           // ring overtone
            FadeTail(b, 0.012f);
            return Finish("Sfx_HullHit", b);
        }

        // A faint electric transient, three chime partials (1180-2960 Hz) struck together,
        // and a short downward bend, all decaying within 0.28 s.
        static AudioClip BuildShieldHit()
        {
            float[] b = NewBuffer(0.28f);
            System.Random rng = new System.Random(1606);
            AddNoise(b, rng, 9000f, 4000f, 0.006f, 0.55f, 0f);   // faint electric transient
            AddDampedSine(b, 1180f, 0.075f, 0.55f, 0);           // the chime partials
            AddDampedSine(b, 1870f, 0.045f, 0.26f, 0);
            AddDampedSine(b, 2960f, 0.025f, 0.12f, 0);
            AddChirp(b, 2400f, 1500f, 0.05f, 0.14f, 0);          // a downward bend
            FadeTail(b, 0.02f);
            return Finish("Sfx_ShieldHit", b);
        }

        static AudioClip BuildShieldBreak()
        {
            float[] b = NewBuffer(0.6f);
            System.Random rng = new System.Random(1707);
            AddChirp(b, 1900f, 160f, 0.26f, 0.8f, 0);             // electric sags to low
            AddNoise(b, rng, 3000f, 260f, 0.3f, 0.45f, 0f);       // charge bursting through
            AddDampedSine(b, 380f, 0.4f, 0.35f, 0);               // some hull shows
            AddChirp(b, 260f, 70f, 0.4f, 0.3f, 0);                // trailing collapse
            FadeTail(b, 0.05f);
            return Finish("Sfx_ShieldBreak", b);
        }

        // The only seamless clip: one 1.5 s loop, ready to start and stop anywhere.
        // Every partial runs an integer cycle count over the loop (48 Hz x 72, 96 Hz x 144, 144 Hz x 216,
        // 192 Hz x 288, with the wobble at 4 Hz x 6), so each lands back on its phase at the seam.
        // Noise low-passed at 240 Hz adds rumble; the first 0.12 s are then crossfaded with the
        // overhang rendered past the loop end, so consecutive tiles meet without a jump.
        static AudioClip BuildEngineLoop()
        {
            // L is 36000 samples and fade is 2880. src is rendered longer by the fade so
            // FoldSeamless has overhang to blend in.
            int L = Samples(1.5f);
            int fade = Samples(0.12f);
            float[] src = new float[L + fade];
            AddConstantSine(src, 48f, 0.5f, 0f, 0f);              // sub body, steady
            AddConstantSine(src, 96f, 0.26f, 4f, 0.16f);          // hull beat, 4 Hz wobble
            AddConstantSine(src, 144f, 0.13f, 0f, 0f);
            AddConstantSine(src, 192f, 0.06f, 0f, 0f);
            System.Random rng = new System.Random(3307);
            float s = 0f;
            for (int i = 0; i < src.Length; i++)                  // low-passed noise rumble
            {
                // a ≈ 0.061 here, so the gain Sqrt(0.5/a) below is about 2.9.
                float a = 1f - Mathf.Exp(-2f * Mathf.PI * 240f / SampleRate);
                float w = (float)(rng.NextDouble() * 2.0 - 1.0);
                s += (w - s) * a;                                 // low-pass at 240 Hz
                src[i] += s * 0.55f * Mathf.Sqrt(0.5f / a);       // restores roughly unit RMS
            }
            // FadeTail is not applied to this clip, because shaping its end would put a jump back
            // at the seam.
            float[] loop = FoldSeamless(src, L, fade);
            return Finish("Sfx_EngineLoop", loop);
        }

        static AudioClip BuildLockAcquired()
        {
            float[] b = NewBuffer(0.34f);
            int gap = Samples(0.13f);
            AddDampedSine(b, 660.0f, 0.045f, 0.6f, 0);           // E5
            AddDampedSine(b, 990.0f, 0.03f, 0.22f, 0);
            AddDampedSine(b, 990.0f, 0.11f, 0.7f, gap);          // B5
            AddDampedSine(b, 1485.0f, 0.06f, 0.22f, gap);        // fifth-above partial, long shimmer
            FadeTail(b, 0.03f);
            return Finish("Sfx_LockAcquired", b);
        }

        static AudioClip BuildWaveAlarm()
        {
            float[] b = NewBuffer(1.05f);
            // The notes start at 0, 0.26, 0.52 and 0.78 s, and the last one rings for the
            // remaining 0.27 s.
            int step = Samples(0.26f);
            for (int i = 0; i < 4; i++)
            {
                float f = (i % 2 == 0) ? 392.0f : 294.0f;        // G4, D4: two-note urgent alternation
                int at = i * step;
                AddDampedSine(b, f, 0.1f, 0.55f, at);
                AddDampedSine(b, f * 2f, 0.07f, 0.16f, at);
                AddDampedSine(b, f * 3f, 0.05f, 0.07f, at);      // thin third partial, ear-alert
            }
            FadeTail(b, 0.1f);
            return Finish("Sfx_WaveAlarm", b);
        }

        // Victory: a rising bright arpeggio C5-E5-G5-C6, each note rung with a quiet octave
        // partial, settling into a warm C-major triad (C4+E4+G4+C5). Long overall decay.
        static AudioClip BuildVictory()
        {
            float[] b = NewBuffer(1.6f);
            // The arpeggio notes start at 0, 0.115, 0.23 and 0.345 s.
            int step = Samples(0.115f);
            float[] arp = { 523.25f, 659.25f, 783.99f, 1046.5f };
            for (int i = 0; i < arp.Length; i++)
            {
                int at = i * step;
                AddDampedSine(b, arp[i], 0.34f, 0.46f, at);
                AddDampedSine(b, arp[i] * 2f, 0.22f, 0.13f, at); // octave shimmer per note
            }
            int triadAt = Samples(0.34f);                        // triad enters just after the arpeggio
            AddDampedSine(b, 261.63f, 0.85f, 0.26f, triadAt);    // C4
            AddDampedSine(b, 329.63f, 0.85f, 0.22f, triadAt);    // E4
            AddDampedSine(b, 392.00f, 0.85f, 0.20f, triadAt);    // G4
            AddDampedSine(b, 523.25f, 0.85f, 0.16f, triadAt);    // C5 octave bell
            FadeTail(b, 0.30f);
            return Finish("Sfx_Victory", b);
        }

        // Defeat: a slow descending minor line A3-F3-D3-A2 with a heavy low resonant tail.
        static AudioClip BuildDefeat()
        {
            float[] b = NewBuffer(1.9f);
            int step = Samples(0.22f);
            float[] line = { 220.00f, 174.61f, 146.83f, 110.00f };
            for (int i = 0; i < line.Length; i++)
            {
                int at = i * step;
                AddDampedSine(b, line[i], 0.55f, 0.5f, at);
                AddDampedSine(b, line[i] * 2f, 0.3f, 0.12f, at);
            }
            AddDampedSine(b, 55.0f, 1.3f, 0.3f, Samples(0.3f));  // low resonant tail under it
            FadeTail(b, 0.35f);
            return Finish("Sfx_Defeat", b);
        }

        static int Samples(float seconds)
        {
            // This never returns less than 1, so a zero or negative duration still yields a
            // one-sample buffer. 0.17 s gives 4080 samples.
            return Mathf.Max(1, Mathf.RoundToInt(seconds * SampleRate));
        }

        static float[] NewBuffer(float seconds)
        {
            return new float[Samples(seconds)];
        }

        static AudioClip Finish(string name, float[] data)
        {
            // Every clip leaves at peak 1.0, so the amp arguments only set the balance of layers
            // inside one clip, not loudness between clips. The caller's array is scaled in place.
            Normalize(data, 1.0f);
            AudioClip clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static void Normalize(float[] data, float peak)
        {
            float m = 0.0f;
            for (int i = 0; i < data.Length; i++)
            {
                float a = Mathf.Abs(data[i]);
                if (a > m)
                {
                    m = a;
                }
            }
            // Near-silent buffers are left as they are rather than scaled by a huge factor.
            if (m <= 1e-4f)
            {
                return;
            }
            float scale = peak / m;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] *= scale;
            }
        }

        // Linear attack (attack <= 0 means instantaneous), exponential decay with time constant tau.
        static float Envelope(float t, float attack, float tau)
        {
            float attackMul = (attack <= 0.0f) ? 1.0f : Mathf.Clamp01(t / attack);
            // The 0.5 ms floor avoids dividing by zero. With attack 0.035 s, the gain at 0.0175 s
            // is half the decay curve.
            return attackMul * Mathf.Exp(-t / Mathf.Max(0.0005f, tau));
        }

        static void AddNoise(float[] buf, System.Random rng, float cut0, float cut1, float tau, float amp, float attack)
        {
            AddNoise(buf, rng, cut0, cut1, tau, amp, attack, 0);
        }

        // Exponential glide of the noise's low-pass cutoff from cut0 to cut1 (time constant tau),
        // plus a linear amplitude ramp over the first attack seconds and an exponential decay.
        static void AddNoise(float[] buf, System.Random rng, float cut0, float cut1, float tau, float amp, float attack, int start)
        {
            if (buf == null || start >= buf.Length)
            {
                return;
            }
            if (start < 0)
            {
                start = 0;
            }
            if (tau <= 0.0f)
            {
                tau = 0.001f;
            }
            float state = 0.0f;
            for (int i = start; i < buf.Length; i++)
            {
                float t = (i - start) / (float)SampleRate;
                // Cutoff glide and amplitude decay share tau. At t = tau the cutoff is 63% of the
                // way to cut1 and the level has fallen to 1/e.
                float k = 1.0f - Mathf.Exp(-t / tau);
                float cut = Mathf.Lerp(cut0, cut1, k);
                // The 15 Hz floor keeps coef above zero, so Sqrt(0.5/coef) stays finite (about
                // 11.3 at the floor).
                float coef = 1.0f - Mathf.Exp(-2.0f * Mathf.PI * Mathf.Max(15f, cut) / SampleRate);
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                state += (white - state) * coef; // one-pole low-pass; output RMS ~ sqrt(coef/2), restored by the gain below
                buf[i] += state * amp * Mathf.Sqrt(0.5f / coef) * Envelope(t, attack, tau);
            }
        }

        // Sine whose frequency slides from f0 to f1 (quadratic ease) over the clip's remaining tail,
        // under an exponential amplitude decay with time constant tau.
        static void AddChirp(float[] buf, float f0, float f1, float tau, float amp, int start)
        {
            if (buf == null || start >= buf.Length)
            {
                return;
            }
            if (start < 0)
            {
                start = 0;
            }
            if (tau <= 0.0f)
            {
                tau = 0.001f;
            }
            // The sweep spans the whole remaining buffer, so lengthening the clip slows the glide.
            // With k squared, halfway through the cannon shot (0.085 s) the body sits at 1400 +
            // (320 - 1400) × 0.25 = 1130 Hz.
            float dur = (buf.Length - start) / (float)SampleRate;
            float phase = 0.0f;
            for (int i = start; i < buf.Length; i++)
            {
                float t = (i - start) / (float)SampleRate;
                float k = (dur <= 1e-6f) ? 0.0f : Mathf.Clamp01(t / dur); // 0 at the attack, 1 at the clip end
                float freq = Mathf.Lerp(f0, f1, k * k);
                // Phase is accumulated rather than computed from freq·t, so the sliding frequency
                // never makes the waveform jump. One subtraction is enough because each step adds
                // far less than 2π.
                phase += 2.0f * Mathf.PI * freq / SampleRate;
                if (phase > 2.0f * Mathf.PI)
                {
                    phase -= 2.0f * Mathf.PI;
                }
                buf[i] += Mathf.Sin(phase) * amp * Mathf.Exp(-t / tau);
            }
        }

        // Two-pole resonator excited by a unit impulse at `start`: rings at freq and decays with
        // time constant tau (pole radius a = Exp(-1/(tau*SampleRate))). Level is set later by Finish.
        static void AddDampedSine(float[] buf, float freq, float tau, float amp, int start)
        {
            if (buf == null || start >= buf.Length)
            {
                return;
            }
            if (start < 0)
            {
                start = 0;
            }
            if (tau <= 0.0f)
            {
                tau = 0.001f;
            }
            // a stays below 1 for any positive tau, so the ring always decays. The 1 ms tau floor
            // gives a ≈ 0.959.
            float a = Mathf.Exp(-1.0f / (tau * SampleRate));
            // Flooring freq at 20 Hz keeps sin(w) away from zero, where the resonator gain above
            // would blow up.
            float w = 2.0f * Mathf.PI * Mathf.Max(20f, freq) / SampleRate;
            float c1 = 2.0f * a * Mathf.Cos(w);
            float c2 = -a * a;
            float prev1 = 0.0f; // y[n-1]
            float prev2 = 0.0f; // y[n-2]
            for (int i = start; i < buf.Length; i++)
            {
                // The impulse response is a^n·sin((n+1)w)/sin(w), so the peak is about amp/sin(w).
                // Low notes ring far louder than their amp suggests: 55 Hz gives about 69×amp,
                // 1180 Hz about 3.3×amp.
                float y = ((i == start) ? 1.0f : 0.0f) + c1 * prev1 + c2 * prev2;
                prev2 = prev1;
                prev1 = y;
                buf[i] += y * amp;
            }
        }

        static void AddConstantSine(float[] buf, float freq, float amp, float amRate, float amDepth)
        {
            if (buf == null)
            {
                return;
            }
            float phase = 0.0f;
            float amPhase = 0.0f;
            // Phase is advanced before use, so the first sample is the sine of one step, not
            // sin(0).
            for (int n = 0; n < buf.Length; n++)
            {
                phase += 2.0f * Mathf.PI * freq / SampleRate;
                if (phase > 2.0f * Mathf.PI)
                {
                    phase -= 2.0f * Mathf.PI;
                }
                float mod = 1.0f;
                if (amDepth > 0.0f && amRate > 0.0f)
                {
                    amPhase += 2.0f * Mathf.PI * amRate / SampleRate;
                    if (amPhase > 2.0f * Mathf.PI)
                    {
                        amPhase -= 2.0f * Mathf.PI;
                    }
                    // Gain swings between 1 - amDepth and 1 + amDepth, for example 0.84 to 1.16
                    // for the hull beat.
                    mod = 1.0f + amDepth * Mathf.Sin(amPhase);
                }
                buf[n] += Mathf.Sin(phase) * amp * mod;
            }
        }

        // Returns a new array of `length` samples: the first `fade` samples crossfade onto src[length .. length+fade), so the buffer tiles seamlessly.
        static float[] FoldSeamless(float[] src, int length, int fade)
        {
            float[] dst = new float[length];
            // Array.Copy runs before the guard, so length must not exceed src.Length.
            Array.Copy(src, dst, length);
            // An invalid fade returns a plain copy with no crossfade.
            if (fade <= 0 || fade > length || length + fade > src.Length)
            {
                return dst;
            }
            for (int i = 0; i < fade; i++)
            {
                float t = i / (float)fade;
                // At i = 0 the output is src[length], the sample that follows dst[length-1] in the
                // render, so the wrap is continuous. The two weights always sum to 1.
                dst[i] = dst[i] * t + src[length + i] * (1.0f - t);
            }
            return dst;
        }
        // Linear fade to zero over the last `seconds` of the buffer.
        static void FadeTail(float[] buf, float seconds)
        {
            if (buf == null)
            {
                return;
            }
            // A tail longer than the buffer is clamped to the whole buffer.
            int tail = Mathf.Min(buf.Length, Mathf.RoundToInt(seconds * SampleRate));
            if (tail <= 1)
            {
                return;
            }
            for (int i = 0; i < tail; i++)
            {
                buf[buf.Length - tail + i] *= (tail - 1 - i) / (float)(tail - 1);
            }
        }
    }
#pragma warning restore S1067
}
