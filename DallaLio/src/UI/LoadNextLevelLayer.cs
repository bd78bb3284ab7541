/*
 * Holds a short pause, then removes itself and starts a game layer. The game layer is either the
 * tutorial with fixed settings or the next level, using the difficulty, lives, scores, statistics
 * and speed multiplier given to the constructor. The constructor only stores these values, and all
 * of the work happens in TickInternal once the countdown runs out.
 */
using System;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Game;
using DallaLio.UI.Briefings;
using DallaLio.Utility;
using Level = DallaLio.Game.Level.Level;
using ProcyonPlatform;
using ProcyonPlatform.Math;
using DallaLio.Math;

namespace DallaLio.UI
{
    public class LoadNextLevelLayer : Layer, IGamerRequired
    {
        private IRenderer renderer;
        private ILoader content;
        private IFont font;
        private GamePlayerType playerType;
        private int levelIndex;
        private DifficultyLevel difficulty;
        private LivesMode livesMode;
        private int remainingLives;
        private long[] carryoverScores;
        private PlayerStatistics[] carryoverStats;
        private float speedMultiplier;
        /// <summary>
        /// Countdown in units of dt. Starting at 2, two ticks with dt of 1 bring it to 0 and
        /// trigger the switch.
        /// </summary>
        private float count = 2;

        private bool tutorial;

        public LoadNextLevelLayer( IRenderer renderer, ILoader content, IFont font, GamePlayerType playerType, int levelIndex, DifficultyLevel difficulty, LivesMode livesMode, int remainingLives, PlayerStatistics[] carryoverStats, long[] carryoverScores, float speedMultiplier, bool tutorial )
            : base( LayerOptions.None, true, true )
        {
            this.renderer = renderer;
            this.content = content;
            this.font = font;
            this.playerType = playerType;
            this.levelIndex = levelIndex;
            this.difficulty = difficulty;
            this.livesMode = livesMode;
            this.remainingLives = remainingLives;
            this.carryoverScores = carryoverScores;
            this.carryoverStats = carryoverStats;
            this.speedMultiplier = speedMultiplier;

            this.tutorial = tutorial;
        }

        protected override void DrawInternal()
        {
            renderer.Clear( Color.Transparent );
            base.DrawInternal();
        }

        protected override void TickInternal( float dt )
        {
            base.TickInternal( dt );

            count -= dt;
            if( count <= 0 )
            {
                // This layer is popped first, so the game layer is added after it has gone.
                LayerManager.Pop();

                if( tutorial )
                {
                    // The tutorial ignores the stored values and passes fixed ones: single player,
                    // level index 0, Medium difficulty, Practice lives and a zeroed two-entry
                    // score array.
                    GameLayer.AddGameLayer( new SmallRandom(), renderer, content, font, GamePlayerType.Single, 0, 929292, DifficultyLevel.Medium, LivesMode.Practice, 0, null, new long[] { 0, 0 }, false, true, 1.0f );
                }
                else
                {
                    // Casting DateTime.Now.Ticks to int keeps only its low 32 bits in the default
                    // unchecked context, which gives a value that changes from run to run.
                    GameLayer.AddGameLayer( new SmallRandom(), renderer, content, font, playerType, levelIndex, (int)DateTime.Now.Ticks, difficulty, livesMode, remainingLives, carryoverStats, carryoverScores, false, false, speedMultiplier );
                }
            }
        }
    }
}
