/*
 * Plays music through the shared audio system using song records loaded from "Audio/Music".
 * currentSong and playing let Play skip a request for the song already playing, and Stop or
 * FadeOut clear both so the same song can start again. Volume settings are scaled by 0.01 before
 * reaching the system, so 80 becomes 0.8.
 */
using DallaLio.Game;
using DallaLio.Link;

namespace Procyon.Audio
{
	class Music : IMusic
	{
		MusicData data;
		string currentSong;
		bool playing = false;

		public Music()
		{
			data = ProcyonGame.Loader.Load<MusicData>("Audio/Music");
			SoundEffects.system.SetMusicVolume(GameSettings.MusicVolume * 0.01f);
		}

		public void SetVolume( int volume )
		{
			SoundEffects.system.SetMusicVolume(volume * 0.01f);
		}

		public void Prepare( string songName )
		{
			// Prepare never sets currentSong, so this check only skips songs already started with
			// Play.
			if (songName == currentSong)
			{
				return;
			}

			MusicData.SongData song = data.songs[songName];
			SoundEffects.system.PrepareSong(song.filename, song.loopStart, song.loopEnd, song.volume, song.looped);
		}
        
        public bool IsPrepared
        {
	        get { return SoundEffects.system.IsMusicPrepared(); }
        }

		public void Play( string songName )
		{
			if (songName == currentSong && playing)
				return;

			playing = true;
			currentSong = songName;
			// An unknown song name makes this lookup throw.
			MusicData.SongData song = data.songs[songName];
			SoundEffects.system.PlaySong(song.filename, song.loopStart, song.loopEnd, song.volume, song.looped, song.fadeOut);
		}

		public void FadeOut()
		{
			SoundEffects.system.StopSong(false);
			currentSong = null;
			playing = false;
		}

		public void Stop()
		{
			SoundEffects.system.StopSong(true);
			currentSong = null;
			playing = false;
		}

		public void Pause()
		{
			SoundEffects.system.PauseSong();
		}

		public void Unpause()
		{
			SoundEffects.system.UnpauseSong();
		}

		public void Unload()
		{
			Stop();
		}

		public void Update()
		{
		}

		public void Dispose()
		{
		}
	}
}
