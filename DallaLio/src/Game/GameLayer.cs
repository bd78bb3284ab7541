/*
 * Starts and runs a game level as a layer. AddGameLayer pushes a LoadingScreen showing a level
 * briefing. The run callback builds the GameLayer and loads the player icons on a new thread, then
 * sets the screen's Ready flag. The finish callback then pushes the game layer, one or two HUDs
 * and a LevelStartup intro on top. While running, the layer ticks the Level and draws the scene.
 * End resets renderer effects, unloads audio and graphics, and returns pooled enemies.
 */
using System;
using System.Threading;
using DallaLio.Utility;
using DallaLio.UI;
using DallaLio;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Game.Level;
using DallaLio.UI.Briefings;
using DallaLio.Game.Components;

namespace DallaLio.Game
{
	public class GameLayer : Layer, IGamerRequired
	{
		private bool wasFlyin = true;
		public Level.Level Level;
		private IRenderer renderer;
		private IFont font;
		private ILoader content;
		private ITexture player1Icon;
		private ITexture player2Icon;

        private float speedMultiplier;

		public override bool NeedsBackbuffer
		{
			get
			{
				return false;
			}
		}

		public string LevelName
		{
			get
			{
				return Level.Name;
			}
		}

		#region Forms & Initial Load

		public static void AddGameLayer(SmallRandom generator, IRenderer renderer, ILoader content, IFont font,
			GamePlayerType playerType, int levelIndex, int randomNumberSeed, DifficultyLevel difficulty,
			LivesMode livesMode, int remainingLives, PlayerStatistics[] carryoverStats, long[] carryoverScores,
			bool alwaysBrief, bool tutorial, float speedMultiplier)
		{
			GameLayer layer = null;
			// Reads layer, which the loader thread assigns before it sets Ready. The layers are
			// pushed in the order game, HUDs, then LevelStartup, which leaves the intro on top.
			LoadingScreenCallback finish = delegate
			{
				LayerManager.Push(layer);

				#region HUD

				MainHud hud1 = null;
				MainHud hud2 = null;

				long topScore = HighScores.TopScore(difficulty, livesMode, levelIndex, playerType == GamePlayerType.Multi);
				switch (playerType)
				{
					case GamePlayerType.Single:
						// In single play, one HUD shows player 1. In multi play, the first HUD
						// gets both players and a second HUD shows player 2 alone.
						hud1 = new MainHud(renderer, content, MainHud.LayoutType.Player1, layer.Level.Players[0], null, layer.Level, layer.player1Icon, topScore);
						hud2 = null;
						break;
					case GamePlayerType.Multi:
						hud1 = new MainHud(renderer, content, MainHud.LayoutType.Player1, layer.Level.Players[0], layer.Level.Players[1], layer.Level, layer.player1Icon, topScore);
						hud2 = new MainHud(renderer, content, MainHud.LayoutType.Player2, layer.Level.Players[1], null, layer.Level, layer.player2Icon, topScore);
						break;
				}

				#endregion

				LayerManager.Push(hud1);
				if (hud2 != null)
				{
					LayerManager.Push(hud2);
				}

				string subTitle;
				string title;
				if (tutorial)
				{
					subTitle = "";
					title = "Quick Tutorial";
				}
				else
				{
					// Names is indexed from zero while levelIndex starts at 1, so stage 3 shows
					// Names[2].
					subTitle = DallaLio.Game.Level.Level.Names[levelIndex - 1];
					title = string.Format("Stage {0}", levelIndex);
				}
				LayerManager.Push(new LevelStartup(renderer, content, font, title, subTitle));
			};
			LoadingScreen load = null;
			LoadingScreenCallback run = delegate
			{
				// Level loading runs off the calling thread. load is captured by reference and is
				// assigned before the screen is pushed.
				Thread thread = new Thread(delegate()
				{
					layer = new GameLayer(randomNumberSeed, generator, renderer, content, font, levelIndex, playerType == GamePlayerType.Single ? 1 : 2, difficulty, livesMode, remainingLives, carryoverStats, carryoverScores, tutorial, speedMultiplier);

					#region LoadIndividualImages

					layer.player1Icon = content.Load<ITexture>("Player1Thumb", true);
					layer.player2Icon = content.Load<ITexture>("Player2Thumb", true);

					#endregion

					#region Touch Individual Players

					switch (playerType)
					{
						case GamePlayerType.Single:
							var touched1 = PlayerManager.Player1;
							break;
						case GamePlayerType.Multi:
							var touched1b = PlayerManager.Player1;
							var touched2 = PlayerManager.Player2;
							break;
					}

					#endregion

					load.Ready = true;
				});
				thread.Start();
			};

			#region Create Detailed Loading Screen as necessary

			BriefingBase detailed = null;
			int playerCount = playerType == GamePlayerType.Single ? 1 : 2;
			// A stage briefing is chosen only for levels 1 to 5 when forced or when ShouldUnload
			// says so. Any other case, including the tutorial, falls back to EmptyBriefing.
			if (alwaysBrief || DallaLio.Game.Level.Level.ShouldUnload(playerCount, difficulty, levelIndex))
			{
				switch (levelIndex)
				{
					case 1:
						detailed = new Level1Briefing(renderer, content, font, playerCount);
						break;
					case 2:
						detailed = new Level2Briefing(renderer, content, font, playerCount);
						break;
					case 3:
						detailed = new Level3Briefing(renderer, content, font, playerCount);
						break;
					case 4:
						detailed = new Level4Briefing(renderer, content, font, playerCount);
						break;
					case 5:
						detailed = new Level5Briefing(renderer, content, font, playerCount);
						break;
				}
			}
			if (detailed == null)
			{
				detailed = new EmptyBriefing(renderer, content, font);
			}

			#endregion

			load = new LoadingScreen(run, finish, renderer, content, font, detailed);
			LayerManager.Push(load);
		}

		private GameLayer(int randomNumberSeed, SmallRandom generator, IRenderer renderer, ILoader content, IFont font, int levelIndex, int playerCount, DifficultyLevel difficulty, LivesMode livesMode, int remainingLives, PlayerStatistics[] carryoverStats, long[] carryoverScores, bool tutorial, float speedMultiplier)
			: base(LayerOptions.None, false, false)
		{
			this.font = font;
			this.renderer = renderer;
			this.content = content;
            this.speedMultiplier = speedMultiplier;

			// The content is switched to level mode, and the random seed is set, before the level
			// is loaded.
			content.SetToLevel();

			ProcyonContext.RandomNumberSeed = randomNumberSeed;
			ProcyonContext.Rumble.UnpauseAll();

			string path;
			// The tutorial loads its own level file. Otherwise the path is built from the index,
			// so level 3 loads "Levels/Level3".
			if (tutorial)
				path = "Levels/Tutorial";
			else
				path = string.Format("Levels/Level{0}", levelIndex);
			this.Level = DallaLio.Game.Level.Level.Load(renderer, content, path, playerCount, difficulty, livesMode, remainingLives, levelIndex, carryoverStats, carryoverScores, tutorial, speedMultiplier);
		}

		#endregion

		protected override void TickInternal(float dt)
		{
			// Pausing stays disabled while the LevelStartup intro is the top layer. It is enabled
			// once, on the first tick after the intro leaves the top.
			if (wasFlyin && !(LayerManager.Top() is LevelStartup))
			{
				wasFlyin = false;
				Level.CanPause = true;
			}

			Level.Tick(font, dt);
		}

		protected override void DrawInternal()
		{
			renderer.DrawScene();
		}

		public override void End()
		{
			// Clean up.

			StraightBeamShot.ResetActive();
			// Zeros the flare and outer colours and centre, and sets the flare size back to 1 by
			// 1, before the renderer unloads.
			renderer.FlareColor = new ProcyonPlatform.Math.Vector3();
			renderer.OuterColor = new ProcyonPlatform.Math.Vector3();
			renderer.FlareCenter = new ProcyonPlatform.Math.Vector2();
			renderer.FlareSize = new ProcyonPlatform.Math.Vector2(1, 1);

			renderer.UnloadAll();
			base.End();
			ProcyonContext.Rumble.StopAll();
			ProcyonContext.Music.Unload();
			ProcyonContext.SoundEffects.Unload();

			// Pooled enemies go back before the level reference is dropped, and the collection
			// afterwards can then reclaim the level.
			Level.ReturnPooledEnemies();
			this.Level = null;
			GC.Collect();
		}
	}
}
