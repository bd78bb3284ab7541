/*
 * Plays sound effects by cue name; PlayAsCue returns an ICue handle that can be stopped normally
 * or immediately.
 */
namespace DallaLio.Link
{
	public interface ISoundEffects
	{
		void SetVolume(int volume);

		void Play(string cueName);
		void Update();
		ICue PlayAsCue(string cueName);

		void Pause();
		void Resume();
		void StopCue(ICue c);
		void StopCueImmediate(ICue c);

		void Unload();
		bool AllLoaded();
	}
}
