/*
 * Checks the game's audio: the first sound cue creates the audio host with its pool of voices, F4
 * mutes every voice and keeps later cues silent, and each synthesized one-shot clip fades out to
 * silence. The first test drives frames through Host; the second only reads clip sample data.
 */
using System.Linq;
using Spacefight.Audio;
using UnityEngine;
using Xunit;

namespace Spacefight.Tests
{
    public class AudioTests : GameTest
    {
        [Fact]
        public void FirstCueBuildsTheHostAndPlaysOnAVoiceUntilF4Mutes()
        {
            Host.Start();
            new GameObject("Listener").AddComponent<AudioListener>();
            // This runs before any cue, so a host found after CannonShot was created by that call.
            Assert.Null(Object.FindObjectOfType<GameAudioHost>());

            GameAudio.CannonShot(Vector3.zero);
            GameAudioHost host = Object.FindObjectOfType<GameAudioHost>();
            Assert.NotNull(host);
            AudioSource[] voices = host.GetComponentsInChildren<AudioSource>();
            // Sixteen child AudioSource components make up the voice pool.
            Assert.Equal(16, voices.Length);
            Assert.Contains(voices, v => v.isPlaying);

            Host.KeyDown(KeyCode.F4);
            Host.Step();

            Assert.True(GameAudio.Muted);
            Assert.DoesNotContain(voices, v => v.isPlaying);
            Assert.Contains(Host.DrawnText, t => t.Value.Contains("AUDIO MUTED"));
            GameAudio.ExplosionLarge(Vector3.zero);
            Assert.DoesNotContain(voices, v => v.isPlaying);
        }

        [Fact]
        public void EveryOneShotClipEndsInSilence()
        {
            // Every clip except EngineLoop must end on an exact zero, with the sample before it
            // under 0.01 in magnitude.
            foreach (Sfx id in System.Enum.GetValues(typeof(Sfx)).Cast<Sfx>().Where(id => id != Sfx.EngineLoop))
            {
                AudioClip clip = SfxSynth.Create(id);
                var samples = new float[clip.samples];
                clip.GetData(samples, 0);
                Assert.Equal(0f, samples[samples.Length - 1]);
                Assert.True(System.Math.Abs(samples[samples.Length - 2]) < 0.01f, id.ToString());
            }
        }
    }
}
