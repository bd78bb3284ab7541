/*
 * Handle for a playing sound that either wraps one voice or, when stateData is set, switches
 * between a state cue's sounds. SetState stops the current voice and starts a random sound of the
 * named state.
 */
using DallaLio.Link;
using DallaLio.Utility;

namespace Procyon.Audio
{
	class Cue : ICue
	{
		internal SoundEffectData.StateCueData stateData;
		SmallRandom rand = new SmallRandom(1881);
		internal Voice voice;
		string currentState;

		public bool IsPlaying
		{
			get { return voice != null && voice.IsPlaying; }
		}
		public bool IsDisposed
		{
			get { return false; }
		}

		public void SetState( string name )
		{
			if (name == currentState)
			{
				return;
			}
			currentState = name;
			if (stateData != null)
			{
				if (voice != null)
				{
					voice.Stop(false);
					voice = null;
				}
				// An unknown state name makes this lookup throw.
				SoundEffectData.CueData cue = stateData.states[name];
				if (cue.sounds.Length > 0)
				{
					int index = rand.NextInt(cue.sounds.Length);
					voice = SoundEffects.system.PlayHeldEffect(cue.sounds[index], cue.volume, rand.NextFloat(cue.minPitch, cue.maxPitch), cue.fadeIn, cue.fadeOut);
				}
			}
		}
	}
}
