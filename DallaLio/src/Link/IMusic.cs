/*
 * Controls music by cue name: prepare, play, fade out, pause, stop and unload it, with a volume
 * setting and an Update call.
 */
namespace DallaLio.Link
{
	public interface IMusic
	{
		void SetVolume(int volume);

		void Prepare(string cueName);

		bool IsPrepared
		{
			get;
		}

		void Play(string cueName);
		void FadeOut();
		void Stop();
		void Pause();
		void Unpause();
		void Unload();

		void Update();
	}
}
