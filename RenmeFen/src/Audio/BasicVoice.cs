/*
 * Tracks a source voice's play, pause and fade state; Stop ends playback at once when no fade-out
 * rate is set, otherwise it starts a fade-out.
 */
namespace RenmeFen.Audio
{
	public partial class BasicVoice
	{
		unsafe IXAudio2SourceVoice * voice;
		bool playing;
		bool paused;
		float baseVolume;
		float volumeScale;
		float fadeVolume;
		float fadeInRate;
		float fadeOutRate;
		FadeState fadeState;
		enum FadeState
		{
			FadeIn,
			None,
			FadeOut,
		}
		
		public bool IsPlaying()
		{
			return playing;
		}
		
		public void Stop()
		{
			if (fadeOutRate == 0)
				StopImmediate();
			else
				fadeState = FadeState.FadeOut;
		}
	}
}
