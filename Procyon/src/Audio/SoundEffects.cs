/*
 * Front end for sound effects that loads cue definitions from "Audio/SoundEffects" and preloads
 * every sound they reference into the one static System shared with Music and Cue. Play and
 * PlayAsCue pick one of a cue's sounds at random and a pitch within its min-max range. Unknown
 * names are ignored by Play, while PlayAsCue tries plain cues first, then state cues, and
 * otherwise returns an empty Cue. Dispose disposes that static system, which every instance
 * shares.
 */
using System.Collections.Generic;
using DallaLio.Link;
using DallaLio.Game;
using DallaLio.Utility;

namespace Procyon.Audio
{
	class SoundEffects : ISoundEffects
	{
		/// <summary>
		/// Created when the class is first used, before any instance constructor runs.
		/// </summary>
		internal static System system = new System();

		SoundEffectData data;
		SmallRandom rand = new SmallRandom(1010120);

		public SoundEffects()
		{
			data = ProcyonGame.Loader.Load<SoundEffectData>("Audio/SoundEffects");
			foreach (KeyValuePair<string, SoundEffectData.CueData> cue in data.cues)
			{
				foreach (string sound in cue.Value.sounds)
				{
					system.LoadEffect(sound, cue.Value.looping);
				}
			}
			foreach (KeyValuePair<string, SoundEffectData.StateCueData> stateCue in data.stateCues)
			{
				foreach (KeyValuePair<string, SoundEffectData.CueData> sc in stateCue.Value.states)
				{
					foreach (string sound in sc.Value.sounds)
					{
						system.LoadEffect(sound, sc.Value.looping);
					}
				}
			}
			system.SetEffectVolume(GameSettings.SoundVolume * 0.01f);
		}

		public bool AllLoaded()
		{
			return system.AreEffectsLoaded();
		}

		public void SetVolume( int volume )
		{
			system.SetEffectVolume( volume * 0.01f);
		}

		public void Play( string cueName )
		{
			SoundEffectData.CueData cue;
			if (data.cues.TryGetValue(cueName, out cue))
			{
				int index = rand.NextInt(cue.sounds.Length);
				system.PlayEffect(cue.sounds[index], cue.volume, rand.NextFloat(cue.minPitch, cue.maxPitch), cue.fadeIn, cue.fadeOut);
			}
		}

		public void Update()
		{
			system.Update();
		}

		public ICue PlayAsCue( string cueName )
		{
			SoundEffectData.CueData cue;
			if (data.cues.TryGetValue(cueName, out cue))
			{
				int index = rand.NextInt(cue.sounds.Length);

				Voice voice = system.PlayHeldEffect(cue.sounds[index], cue.volume, rand.NextFloat(cue.minPitch, cue.maxPitch), cue.fadeIn, cue.fadeOut);
				return new Cue { voice = voice };
			}
			else
			{
				SoundEffectData.StateCueData stateCue;
				if (data.stateCues.TryGetValue(cueName, out stateCue))
				{
					Cue c = new Cue();
					c.stateData = stateCue;
					// State cues start in the "Off" state, which must exist in the definition or
					// the lookup throws.
					c.SetState("Off");
					return c;
				}
				else
				{
					return new Cue();
				}
			}
		}

		public void Pause()
		{
			system.PauseEffects();
		}

		public void Resume()
		{
			system.UnpauseEffects();
		}

		public void StopCue( ICue c )
		{
			// The cast means only Cue objects made by PlayAsCue may be passed.
			Cue cue = (Cue)c;
			if (cue.voice != null)
			{
				cue.voice.Stop(false);
				cue.voice = null;
			}
		}

		public void StopCueImmediate( ICue c )
		{
			Cue cue = (Cue)c;
			if (cue.voice != null)
			{
				cue.voice.Stop(true);
				cue.voice = null;
			}
		}

		public void Unload()
		{
			system.StopAllEffects();
		}

		public void Dispose()
		{
			system.Dispose();
		}
	}
}
