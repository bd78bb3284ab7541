/*
 * Tests the audio layer against a short Ogg tone. One test checks that OggSound decodes the whole
 * file into its buffer. The other plays a looped and an unlooped Song on one XAudio2 engine, reads
 * the looped song's buffer to see where it wraps, and checks which song still plays once the
 * file's length has passed. FirstBuffer reaches Song's private buffer array for both checks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using RenmeFen.Audio;
using Xunit;

namespace Procyon.Tests.RenmeFen
{
    public unsafe class AudioTests
    {
        // tone.ogg: 4410 frames (0.1 s) of 16-bit stereo at 44.1 kHz, a different value in every frame.
        static readonly string Tone = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenmeFen", "tone.ogg");
        /// <summary>
        /// Four bytes a frame, two 16-bit channels, so 4410 frames make 17640 bytes.
        /// </summary>
        const int ToneBytes = 4410 * 4;

        // Song's private buffer array; read through IL, as Mono's reflection can't read pointer fields.
        static XAUDIO2_BUFFER* FirstBuffer(Song song)
        {
            // The method is owned by Song and skips visibility checks, so its IL may load Song's
            // private field.
            var method = new DynamicMethod("buffers", typeof(IntPtr), new[] { typeof(Song) }, typeof(Song), true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, typeof(Song).GetField("buffers", BindingFlags.NonPublic | BindingFlags.Instance));
            il.Emit(OpCodes.Ret);
            return (XAUDIO2_BUFFER*)((Func<Song, IntPtr>)method.CreateDelegate(typeof(Func<Song, IntPtr>)))(song);
        }

        [Fact]
        public void OggSoundDecodesTheWholeFile()
        {
            using (var sound = new OggSound(Tone, false))
                Assert.Equal((uint)ToneBytes, sound.buffer->AudioBytes);
        }

        [Fact]
        public void LoopedSongWrapsToItsLoopStartAndUnloopedSongEnds()
        {
            IXAudio2* engine;
            Module1.XAudio2Create(&engine, 0, Module1.XAUDIO2_DEFAULT_PROCESSOR);
            var looped = new Song(engine, null);
            var once = new Song(engine, null);
            try
            {
                // The looped song starts its loop at frame 1000, which the data check below relies
                // on.
                looped.Play(Tone, 1000, uint.MaxValue, 0, true, 0);
                once.Play(Tone, 0, uint.MaxValue, 0, false, 0);
                // The file's last frame is followed by frame 1000 again.
                byte* data = FirstBuffer(looped)->pAudioData;
                // Every frame differs, so 400 matching bytes (100 frames) after the file's end
                // show that the buffer continues from frame 1000.
                for (int i = 0; i < 400; i++)
                    Assert.Equal(data[1000 * 4 + i], data[ToneBytes + i]);
                Assert.Equal((uint)ToneBytes, FirstBuffer(once)->AudioBytes);

                // Both have had time to play the file once.
                Thread.Sleep(300);
                // 300 ms is three times the tone's length.
                looped.Update(0.3f);
                once.Update(0.3f);
                Assert.True(looped.IsPlaying());
                Assert.False(once.IsPlaying());
            }
            finally
            {
                foreach (var song in new[] { looped, once })
                {
                    // Each song is stopped, its voice destroyed and the song disposed before the
                    // engine they share is released.
                    song.StopImmediate();
                    song.DestroyVoice();
                    song.Dispose();
                }
                ((IUnknown*)engine)->Release();
            }
        }
    }
}
