/*
 * Runs one stage of the shooter from start to finish. The constructor splits the loaded entities
 * into three trigger-ordered lists: special objects, enemies and backgrounds. Each frame,
 * Tick(font, dt) first handles pausing. It then calls Tick(controllers, dt), which runs
 * MoveObjects, the enemy self-destruct pass, TestCollisions and ApplyCollisionResults, and moves
 * the camera. Enemy ticks and enemy-versus-bullet tests run on ProcyonContext.ThreadPool in up to
 * six index ranges of liveEnemies, and each phase waits for its work before the next one starts.
 * The spawn and effect helpers lock the level. Game over and level end are reported by pushing
 * layers onto LayerManager, and the OnLevelEnd* callbacks build the next Level load.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ProcyonPlatform.Math;

using DallaLio.Link;
using DallaLio.Assets;
using DallaLio.Utility;

using DallaLio.Game.Components;
using DallaLio.Game.Entities;
using DallaLio.Math;

using DallaLio.UI;
using DallaLio.UI.Menus;
using DallaLio.Layers;

// MODULE : GAME
namespace DallaLio.Game.Level
{
    public class Level
    {
        /// <summary>
        /// Compares the requested setup with what DifficultyManager and LoadedLevelIndex last
        /// recorded. Before any Load has run, LoadedLevelIndex is -1, so any non-negative index
        /// reports true.
        /// </summary>
        public static bool ShouldUnload(int playerCount, DifficultyLevel difficulty, int levelIndex)
        {
            return playerCount != DifficultyManager.PlayerCount ||
                   difficulty != DifficultyManager.Difficulty ||
                   !(levelIndex == LoadedLevelIndex);
        }

        private static int LoadedLevelIndex = -1;

        /// <summary>
        /// The order of steps matters here. ShouldUnload must read DifficultyManager's previous
        /// settings, so SetDifficulty comes after it; setting it first would hide a change in
        /// difficulty or player count and leave the old content loaded. LoadedLevelIndex is then
        /// updated so the next call compares against this level.
        /// </summary>
        public static Level Load(IRenderer renderer, ILoader content, string filename, int playerCount, DifficultyLevel difficulty, LivesMode livesMode, int remainingLives, int levelIndex, PlayerStatistics[] carryoverStats, long[] carryoverScores, bool tutorial, float speedMultiplier)
        {
            if (ShouldUnload(playerCount, difficulty, levelIndex))
                content.UnloadLevel();
            DifficultyManager.SetDifficulty(difficulty, playerCount);
            LoadedLevelIndex = levelIndex;
            LevelLoadData data = content.Load<LevelLoadData>(filename);
            return new Level(renderer, content, data.levelName, data.entities, difficulty, livesMode, remainingLives, playerCount, levelIndex, carryoverStats, carryoverScores, tutorial, speedMultiplier);
        }

        public bool CameraOverridden { get; set; }

        /// <summary>
        /// Hands every pooled enemy (non-null PoolName) in both the queued and live lists back to
        /// EntityManager, then empties both lists. Enemies that were not pooled are simply dropped
        /// from the lists.
        /// </summary>
        public void ReturnPooledEnemies()
        {
            for (int i = 0; i < queuedEnemies.Length; i++)
            {
                IEnemy enemy = queuedEnemies[i];
                if (enemy.PoolName != null)
                    EntityManager.ReturnToPool(enemy.PoolName, enemy);
            }
            queuedEnemies.Clear();

            for (int i = 0; i < liveEnemies.Length; i++)
            {
                IEnemy enemy = liveEnemies[i];
                if (enemy.PoolName != null)
                    EntityManager.ReturnToPool(enemy.PoolName, enemy);
            }
            liveEnemies.Clear();
        }

        /// <summary>
        /// Holds five display names; nothing in this class reads them.
        /// </summary>
        public static string[] Names = new string[] { "Procyon's First Flight", "The Skies of Empire City", "Hyperspace Armada", "Fiery Homeworld", "Invasion's Heart" };
        public string Name { get; private set; }

        /// <summary>
        /// ViewExtentX and ViewExtentY are half the view's width and height in world units at z =
        /// 0. The camera distance in the constructor is chosen so the 60 degree horizontal field of
        /// view spans ±ViewExtentX. CalculateGridMask maps ±ViewExtentX and ±ViewExtentY onto its
        /// 8×4 cell grid.
        /// </summary>
        public const float ViewExtentX = 20f;
        public const float ViewExtentY = 15f;

        public float CameraJitterScale { get; set; }

        #region Players methods
        /// <summary>
        /// With one player this returns 0. Otherwise it takes the index of the player with the
        /// greater Y (a tie gives 1), and a negative up flips the choice with XOR. Example: player
        /// 0 at Y 3 and player 1 at Y -2 give 0; with up = -1 the result becomes 1.
        /// </summary>
        public int GetVerticalTargetPlayer(float up)
        {
            if (Players.Length == 1)
                return 0;
            int better = Players[0].Position.Y > Players[1].Position.Y ? 0 : 1;
            if (up < 0)
                better ^= 1;
            return better;
        }

        /// <summary>
        /// Compares squared distances, so no square root is needed. A tie goes to player 1.
        /// </summary>
        public int GetNearestTargetPlayer(Vector3 position)
        {
            if (Players.Length == 1)
                return 0;

            if (Vector3.DistanceSquared(Players[0].Position, position) < Vector3.DistanceSquared(Players[1].Position, position))
                return 0;
            return 1;
        }

        /// <summary>
        /// Draws from playerRand inside the level lock, because the shared generator can be reached
        /// from the pool threads that run enemy ticks.
        /// </summary>
        public int GetTargetPlayer()
        {
            if (Players.Length == 1)
                return 0;
            lock (this)
            {
                return playerRand.NextInt(2);
            }
        }

        #endregion

        private DallaLio.Utility.SmallRandom playerRand = new SmallRandom();

        #region Death/restart logic

        /// <summary>
        /// Copies each player's statistics. It builds a two-slot score array; in single player the
        /// second slot stays 0. It records this level as last played in the single-player or
        /// multiplayer slot and writes the settings. The playable level is the greater of both
        /// players' unlocked levels, capped at 5. Example: with unlocked 3 and LevelIndex 3, it
        /// returns to the main menu; with LevelIndex 2, it loads level 3 and carries Lives1, the
        /// statistics and the scores forward.
        /// </summary>
        void OnLevelEndNext(IFont font)
        {
            PlayerStatistics[] stats = new PlayerStatistics[Players.Length];
            for (int i = 0; i < Players.Length; i++)
                stats[i] = Players[i].Statistics;
            long[] scores = new long[]{ Players[0].Score, 0 };
            if (Players.Length > 1)
                scores[1] = Players[1].Score;

            PlayerSettings player1Settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
            PlayerSettings player2Settings = Players.Length == 1 ? null : PlayerSettingsManager.GetSettings(PlayerManager.Player2);
            if (player2Settings == null)
            {
                player1Settings.LastSPPlayedLevel = this.LevelIndex;
                PlayerSettingsManager.WritePlayerSettings(PlayerManager.Player1);
            }
            else
            {
                player1Settings.LastMPPlayedLevel = this.LevelIndex;
                player2Settings.LastMPPlayedLevel = this.LevelIndex;
                PlayerSettingsManager.WritePlayerSettings(PlayerManager.Player1);
                PlayerSettingsManager.WritePlayerSettings(PlayerManager.Player2);
            }

            int playableLevel = player1Settings.UnlockedLevel;
            if (player2Settings != null)
                playableLevel = System.Math.Max(playableLevel, player2Settings.UnlockedLevel);
            playableLevel = System.Math.Min(playableLevel, 5);
            if (this.LevelIndex >= playableLevel)
            {
                LayerManager.Push(new Main(null, this.renderer, this.content, font, null, true));
            }
            else
                LayerManager.Push(new LoadNextLevelLayer(renderer, content, font, Players.Length == 2 ? GamePlayerType.Multi : GamePlayerType.Single, LevelIndex + 1, Difficulty, this.LivesMode, Lives1, stats, scores, speedMultiplier, tutorial));
        }
        /// <summary>
        /// Attrition and Survival restart from level 1, passing 0 remaining lives (the constructor
        /// turns 0 into the base lives), no statistics and zeroed scores. Other modes replay this
        /// level with the carried-over statistics and scores they started with.
        /// </summary>
        void OnLevelEndRetry(IFont font)
        {
            if (this.LivesMode == LivesMode.Attrition || this.LivesMode == LivesMode.Survival)
                LayerManager.Push(new LoadNextLevelLayer(renderer, content, font, Players.Length == 2 ? GamePlayerType.Multi : GamePlayerType.Single, 1, Difficulty, this.LivesMode, 0, null, new long[] { 0, 0 }, speedMultiplier, tutorial));
            else
                LayerManager.Push(new LoadNextLevelLayer(renderer, content, font, Players.Length == 2 ? GamePlayerType.Multi : GamePlayerType.Single, this.LevelIndex, Difficulty, this.LivesMode, 0, CarryoverStats, CarryoverScores, speedMultiplier, tutorial));
        }
        /// <summary>
        /// Replays this level in Practice mode and resets the speed multiplier to 1.
        /// </summary>
        void OnLevelEndPractice(IFont font)
        {
            LayerManager.Push(new LoadNextLevelLayer(renderer, content, font, Players.Length == 2 ? GamePlayerType.Multi : GamePlayerType.Single, this.LevelIndex, Difficulty, LivesMode.Practice, 0, CarryoverStats, CarryoverScores, 1.0f, tutorial));
        }
        protected void OnLevelEndCancel(IFont font)
        {
            LayerManager.Push(new Main(null, renderer, content, font, null, true));
        }
        #endregion

        /// <summary>
        /// Only Practice keeps separate counters per player. In every other mode, Lives1 and Lives2
        /// read and write the single commonLives value, so a loss by either player drains the
        /// shared pool.
        /// </summary>
        private bool IndividualLives { get { return LivesMode == LivesMode.Practice; } }

        public DifficultyLevel Difficulty { get; private set; }
        public LivesMode LivesMode { get; private set; }
        public int LevelIndex { get; private set; }

        public long[] CarryoverScores { get; private set; }
        public PlayerStatistics[] CarryoverStats { get; private set; }

        public int Lives1 { get { return IndividualLives ? lives1 : commonLives; } protected set { if (IndividualLives) lives1 = value; else commonLives = value; } }
        public int Lives2 { get { return IndividualLives ? lives2 : commonLives; } protected set { if (IndividualLives) lives2 = value; else commonLives = value; } }
        int lives1, lives2, commonLives;

        #region Matrix stuff
        /// <summary>
        /// Holds world-space centres of each player's collision spheres, indexed [player index,
        /// sphere]. TestCollisions fills it before TestPlayerCollisions and the worker threads read
        /// it, so it is only valid within that frame's collision pass. Each player has room for
        /// MaxTempVectors spheres.
        /// </summary>
        private Vector3[,] tempVectors = new Vector3[2, MaxTempVectors];
        /// <summary>
        /// Scales all bullet and beam damage dealt to enemies. The constructor lowers it to
        /// MultiplayerDamageMultiplier when two players are in the level.
        /// </summary>
        private float damageMultiplier = 1f;
        #endregion

        protected Vector2 Player1Position;
        protected Vector2 Player2Position;

        protected IRenderer renderer;
        protected ILoader content;

        public Player[] Players;
        private Camera camera = new Camera();

        /// <summary>
        /// While clockGated is true, Tick stops advancing currentSpawnTick. gateTimer counts down
        /// the gate's timeout, and the gate also opens when no enemies remain.
        /// </summary>
        private bool clockGated;
        private float gateTimer;

        FlashManager flashes;
        protected PlayerBulletManager playerBullets;
        protected EnemyBulletManager enemyBullets;
        public EnemyBeamManager EnemyBeams { get; set; }
        DebrisManager debrisManager;

        /// <summary>
        /// The spawn clock, in the same units as dt. It is truncated to int and compared with each
        /// entity's trigger.
        /// </summary>
        protected float currentSpawnTick = 0f;
        /// <summary>
        /// Accumulates dt so that bendy-beam damage is applied in full only on frames where the
        /// integer part of this value changes.
        /// </summary>
        private float damageTick;

        private bool tutorial;

        public bool Restart = false;

        protected bool endLevel = false;
        protected bool gameOver = false;
        /// <summary>
        /// RespawnTimerTick is the shared countdown started when one of two players dies.
        /// RespawnTimerCount is nonzero while that countdown is pending; HandlePlayerDeath uses it
        /// to tell that the partner is already down.
        /// </summary>
        public float RespawnTimerTick = 0f, RespawnTimerCount = 0f;
        public float CameraMovementNorm = 0f;
        public float AveragePlayerY = 0f;

        /// <summary>
        /// Set on a full kill. Each following frame, Tick destroys up to four small enemies until
        /// none are left to kill.
        /// </summary>
        private bool shouldKillEnemies = false;
        private DallaLio.Utility.SmallRandom effectRand = new SmallRandom();

        public const int RespawnTimerTime = 300;
        public const int PlayerRespawnTime = 120;

        protected List<IBackgroundElement> liveBackgrounds = new List<IBackgroundElement>(32);
        /// <summary>
        /// Enemies become live in MoveObjects and are removed in ApplyCollisionResults. Worker
        /// threads read this list by index range, so it must not change while enemy ticks or
        /// collision tests are queued.
        /// </summary>
        protected OrderlessList<IEnemy> liveEnemies = new OrderlessList<IEnemy>(512);
        /// <summary>
        /// Holds enemies waiting to go live. EnqueueEnemy adds to it under the lock, and
        /// MoveObjects moves everything in it to liveEnemies at the start of the next update.
        /// </summary>
        protected OrderlessList<IEnemy> queuedEnemies = new OrderlessList<IEnemy>(512);
        /// <summary>
        /// Moves the queued enemy at index into the live list. RemoveAndPullLast fills the gap, so
        /// the queue order changes.
        /// </summary>
        private void EnemyToLive(int index)
        {
            liveEnemies.Add(queuedEnemies.RemoveAndPullLast(index));
        }

        #region Lightning
        protected LightningTester lightningTester = new LightningTester();
        protected ILightningBolt linkingBolt = null;
        protected ILightningBolt fadingLinkingBolt = null;
        #endregion

        private float speedMultiplier = 1f;

        #region Collision stuffs
        bool[] playerCollided = new bool[] { false, false };

        /// <summary>
        /// Holds 32 cells, one per bit of the mask from CalculateGridMask (8 columns by 4 rows).
        /// Each frame, every player bullet is added to each cell its mask touches.
        /// </summary>
        private List<IPlayerBullet>[] bulletGrid = new List<IPlayerBullet>[32];
        private List<CollisionTestBase> collisionTests = new List<CollisionTestBase>(2000);
        #endregion

        #region Object enqueueing
        /// <summary>
        /// Hands out entities in list order. GetNextTriggered returns at most one item per call,
        /// and only when the next item's trigger is at or before the tick. An item placed after one
        /// with a later trigger therefore waits until that one fires.
        /// </summary>
        private class TriggeredList
        {
            List<LevelEntity> items = new List<LevelEntity>();
            int currentItem = 0;

            public int Count { get { return items.Count; } }

            public void Add(LevelEntity item)
            {
                items.Add(item);
            }

            public LevelEntity GetNextTriggered(int currentTick)
            {
                LevelEntity triggered = null;
                if (currentItem < items.Count && items[currentItem].trigger <= currentTick)
                {
                    triggered = items[currentItem];
                    currentItem++;
                }
                return triggered;
            }
        }

        TriggeredList specialObjects = new TriggeredList();
        TriggeredList enemies = new TriggeredList();
        TriggeredList backgrounds = new TriggeredList();

        #endregion

        #region Render bookkeeping
        /// <summary>
        /// The active bolts form the current lightning chain, one bolt per target. The fading bolts
        /// are the previous chain, kept until it dims out; the two lists swap when new targets
        /// appear.
        /// </summary>
        protected List<ILightningBolt> activeBolts = new List<ILightningBolt>(Weapons.Lightning.MaxBolts);
        protected List<ILightningBolt> fadingBolts = new List<ILightningBolt>(Weapons.Lightning.MaxBolts);
        protected List<IEnemyCollision> enemyLightningHits = new List<IEnemyCollision>(Weapons.Lightning.MaxBolts);
        protected List<ProcyonPlatform.Math.Vector2> enemyLightningPositions = new List<ProcyonPlatform.Math.Vector2>(Weapons.Lightning.MaxBolts);
        #endregion

        /// <summary>
        /// Set when the pause menu is pushed. On the next Tick it either triggers a restart (if
        /// Restart was set) or resumes audio and input.
        /// </summary>
        protected bool fromMenu;

        /// <summary>
        /// Counts dt after game over. The game-over screen appears once it reaches 90.
        /// </summary>
        float gameOverCount = 0f;

        SmallRandom jitterRand = new SmallRandom();
        /// <summary>
        /// Used only to shuffle liveEnemies during self-destruct, so the order of enemies killed
        /// does not depend on list order.
        /// </summary>
        SmallRandom killEnemyRand = SmallRandom.Unique();

        public bool CanPause = true;
        /// <summary>
        /// The constructor needs the entity list in trigger order, because TriggeredList releases
        /// items one at a time in that order. It binds both static worker pools to this instance,
        /// resets player globals, and applies mode rules to carryover data and lives. It creates
        /// non-pooled entities and sorts them into three lists, then builds the bullet, beam,
        /// debris and flash managers, the camera and the players.
        /// </summary>
        public Level(IRenderer renderer, ILoader content, string name, List<LevelEntity> entities, DifficultyLevel difficulty, LivesMode livesMode, int remainingLives, int playerCount, int levelIndex, PlayerStatistics[] carryoverStats, long[] carryoverScores, bool tutorial, float speedMultiplier)
        {
            this.tutorial = tutorial;
            this.speedMultiplier = speedMultiplier;
            // Both pools store this level in a static field, so the most recently built Level is
            // the one every worker item operates on.
            EnemyTickItem.InitializePool(this);
            EnemyVsPlayerAndBullets.InitializePool(this);
            // Make sure respawn heights are sane
            Player.SetDefaultRespawnYs();
            Player.ClearMultiplier();


            Difficulty = difficulty;
            LivesMode = livesMode;
            LevelIndex = levelIndex;
            CarryoverScores = carryoverScores;

            // Each cell starts with room for 500 bullets, so the per-frame bucketing does not
            // reallocate under normal loads.
            for (int i = 0; i < bulletGrid.Length; i++)
                bulletGrid[i] = new List<IPlayerBullet>(500);

            // Builds the entity pools for this level before the entity loop. Pooled entities are
            // skipped there, and HandleSpawning later draws them with EntityManager.GetPooled.
            EntityManager.BuildPools(renderer, content, levelIndex);

            // Normal and Practice always start from fresh statistics and zero scores. Attrition
            // and Survival keep what the caller passed.
            if (LivesMode == LivesMode.Normal || LivesMode == LivesMode.Practice)
                carryoverStats = null;
            CarryoverStats = carryoverStats;

            if (LivesMode == LivesMode.Normal || LivesMode == LivesMode.Practice)
                CarryoverScores = new long[] { 0, 0 };

            // Base lives are 5 for one player and 3 for two. Survival overrides both to 1.
            int baseLives = 5;
            if (playerCount == 2)
                baseLives = 3;
            if (livesMode == LivesMode.Survival)
                baseLives = 1;

            switch (LivesMode)
            {
                case LivesMode.Practice:
                    Lives1 = Lives2 = 0;
                    break;
                case LivesMode.Normal:
                    Lives1 = Lives2 = baseLives;
                    break;
                case LivesMode.Attrition:
                    // Attrition carries the remaining lives forward plus one, for example 2
                    // remaining gives 3. A 0 (a fresh run or a retry) means base lives.
                    if (remainingLives == 0)
                        Lives1 = Lives2 = baseLives;
                    else
                        Lives1 = Lives2 = remainingLives + 1;
                    break;
                case LivesMode.Survival:
                    // Survival carries the remaining lives unchanged, with 0 meaning base lives.
                    Lives1 = Lives2 = remainingLives == 0 ? baseLives : remainingLives;
                    break;
            }

			// Split entities into three categories
			for (int i = 0; i < entities.Count; i++)
			{
				var e = entities[i];
                // Don't initialize pooled entities, the pool init code does this
                if (!e.pooled)
                {
				    e.MakeEntity(renderer, content);
                }

				if (e.classification == EntityType.Background)
				{
					var bkg = e.Entity as IBackgroundElement;
					bkg.Initialize(this);
					backgrounds.Add(e);
				}
				else if (e.classification == EntityType.Special)
					specialObjects.Add(e);
				else
				{
					// A pooled enemy has no entity yet, so the cast yields null and initialization
					// is left until it is drawn from the pool.
					var enemy = e.Entity as IEnemy;
                    if (enemy != null)
					    enemy.Initialize(this);
					enemies.Add(e);
				}
			}

			Name = name;
			this.content = content;

			currentSpawnTick = 0;

			this.renderer = renderer;

            debrisManager = new DebrisManager(renderer.GpuParticles);
            flashes = new FlashManager(renderer.ParticleSystem);

			playerBullets = new PlayerBulletManager(renderer.ParticleSystem, 500);
			enemyBullets = new EnemyBulletManager(this, renderer.ParticleSystem, renderer.GpuParticles, 500);
            EnemyBeams = new EnemyBeamManager(renderer.BeamSystem, MaxTempVectors);

            // 60 degree horizontal extent
            float horizFov = (float)System.Math.PI / 3.0f;
            // tan(30°) ≈ 0.577, so dist ≈ 20 / 0.577 ≈ 34.64. The camera sits at z ≈ -34.64
            // looking along +z, which makes the visible half-width at z = 0 equal to ViewExtentX.
            float dist = ViewExtentX / (float)System.Math.Tan(horizFov / 2);
            camera.Position = new Vector3(0, 0, -dist);
			camera.Up = new Vector3(0, 1, 0);
			camera.Dir = new Vector3(0, 0, 1);
			camera.ZNear = 6f;
			camera.ZFar = 10000f;
            camera.HorizontalFov = horizFov;

            Players = new Player[playerCount];
            for (int i = 0; i < playerCount; i++)
            {
                Players[i] = new Player(i, renderer, content, this, lightningTester, i == 0 ? PlayerManager.Player1.Controller : PlayerManager.Player2.Controller);
                // Scores come from CarryoverScores, which the mode handling above set to zeros for
                // Normal and Practice.
                Players[i].Score = CarryoverScores[i];
                // Starts each player with a cursor lock timer of 80. OnUnpause later sets it to 1.
                Players[i].CursorLockTimer = 80f;

                if (CarryoverStats != null)
                {
                    Players[i].Statistics = CarryoverStats[i]; // Carry over stats
                }
            }

            if (playerCount == 2)
                damageMultiplier = MultiplayerDamageMultiplier;
        }

        public void AddLiveBackground(IBackgroundElement bkg)
        {
           liveBackgrounds.Add(bkg);
        }

        public void RemoveAllBullets()
        {
            enemyBullets.UnspawnAll();
        }

        /// <summary>
        /// Sets the enemy's level and queues it under the lock. It does not go live until the next
        /// MoveObjects drains the queue.
        /// </summary>
        public void EnqueueEnemy(IEnemy enemy)
        {
            lock (this)
            {
                enemy.Level = this;
                queuedEnemies.Add(enemy);
            }
        }

        /// <summary>
        /// Adds the offset to the centre before spawning. Unlike the enemy bullet helpers, it takes
        /// no lock.
        /// </summary>
        public virtual void SpawnPlayerBullet(int playerIndex, int id, int damageAmount, float radius, Vector3 spawnCenter, Vector3 offset, float angle)
        {
            playerBullets.Spawn(playerIndex, id, damageAmount, radius, spawnCenter + offset, angle);
        }

        /// <summary>
        /// Guarded by the level lock, like the other spawn, sound and effect helpers, because enemy
        /// ticks run on ThreadPool workers inside MoveObjects.
        /// </summary>
        public IEnemyBullet SpawnEnemyBullet(IEnemy originator, Vector3 spawnPosition, float speed, float angle, float radius, int imageIndex, bool everyOther)
        {
            IEnemyBullet bullet;
            lock (this)
            {
                bullet = enemyBullets.Spawn(originator, spawnPosition, speed, angle, radius, imageIndex, everyOther);
            }
            return bullet;
        }

        public IEnemyBullet SpawnEnemyBullet(IEnemy originator, Vector3 spawnPosition, float speed, float angle, float radius, int imageIndex)
        {
            IEnemyBullet bullet;
            lock (this)
            {
                bullet = enemyBullets.Spawn(originator, spawnPosition, speed, angle, radius, imageIndex);
            }
            return bullet;
        }

        public IEnemyBullet SpawnEnemyHomingBullet(IEnemy originator, Vector3 spawnPosition, float speed, float angle, int homingTicks)
        {
            IEnemyBullet bullet;
            lock (this)
            {
                bullet = enemyBullets.SpawnHoming(originator, spawnPosition, speed, angle, homingTicks);
            }
            return bullet;
        }

        public void MakeFire(Vector3 position, Vector2 minVelocity, Vector2 maxVelocity, float fireScale, float smokeScale, int smokeLifetime)
        {
            MakeFire(position, minVelocity, maxVelocity, fireScale, smokeScale, smokeLifetime, false);
        }

        public IParticle GetParticle()
        {
            lock (this)
            {
                return renderer.ParticleSystem.GetParticle();
            }
        }

        public void ReturnParticle(IParticle particle)
        {
            lock (this)
            {
                renderer.ParticleSystem.ReturnParticle(particle);
            }
        }

        /// <summary>
        /// Spawns two fire particles and two smoke particles. Each one draws its velocity uniformly
        /// between minVelocity and maxVelocity and its scale within ±0.1 of the given scale. Fire
        /// picks texture base 0 or 28 (offset by 5), jitters its position by ±0.1 and accelerates
        /// vertically at 10% of its velocity. Smoke stays at the exact position, grows by 1.2×,
        /// accelerates at 3% and takes a texture from a grey or non-grey range.
        /// </summary>
        public void MakeFire(Vector3 position, Vector2 minVelocity, Vector2 maxVelocity, float fireScale, float smokeScale, int smokeLifetime, bool greySmoke)
        {
            lock (this)
            {
                for (int i = 0; i < 2; i++)
                {
                    int texIndex = effectRand.NextInt(2) == 0 ? 0 : 28;
                    Vector3 vel = default(Vector3);
                    vel.X = effectRand.NextFloat(minVelocity.X, maxVelocity.X);
                    vel.Y = effectRand.NextFloat(minVelocity.Y, maxVelocity.Y);
                    float scale = effectRand.NextFloat(fireScale - 0.1f, fireScale + 0.1f);
                    var p = position;
                    p.X += effectRand.NextFloat(-0.1f, 0.1f);
                    p.Y += effectRand.NextFloat(-0.1f, 0.1f);
                    renderer.GpuParticles.SpawnParticle(p, vel, new Vector3(0, vel.Y * 0.1f, 0), new Vector2(scale, scale), new Vector2(0, 0), effectRand.NextFloat(0, MathHelper.TwoPi), 0, 1f, 0f, texIndex + 5, 23, 0, 1);
                }

                for (int i = 0; i < 2; i++)
                {
                    Vector3 vel = default(Vector3);
                    float scale = effectRand.NextFloat(smokeScale - 0.1f, smokeScale + 0.1f);
                    vel.X = effectRand.NextFloat(minVelocity.X, maxVelocity.X);
                    vel.Y = effectRand.NextFloat(minVelocity.Y, maxVelocity.Y);
                    int start = greySmoke ? 60 : 56;
                    int end = greySmoke ? 63 : 59;
                    renderer.GpuParticles.SpawnParticle(position, vel, new Vector3(0, vel.Y * 0.03f, 0), new Vector2(scale, scale), new Vector2(scale * 1.2f, scale * 1.2f), effectRand.NextFloat(0, MathHelper.TwoPi), effectRand.NextFloat(-0.6f, 0.6f), 0.8f, 0f, effectRand.NextInt(start, end), smokeLifetime, 0, 1000);
                }
            }
        }

        public void MakeBlueSpark(Vector3 position)
        {
            MakeBlueSpark(position, 0f, 1f);
        }
        /// <summary>
        /// The particle drifts left at 1.75 with a small random vertical speed. tickOffset is
        /// passed straight to the particle system, and alphaScale scales the starting alpha of
        /// 0.35.
        /// </summary>
        public void MakeBlueSpark(Vector3 position, float tickOffset, float alphaScale)
        {
            lock (this)
            {
                renderer.GpuParticles.SpawnParticle(position, new Vector3(-1.75f, effectRand.NextFloat(1.4f, -1.4f) * 0.25f, 0), default(Vector3), new Vector2(0.4f, 0.4f), new Vector2(0.3f, 0.3f), 0, 0f, 0.35f * alphaScale, 0f, 74, 20, 0, 1000, tickOffset);
            }
        }

        public void MakeRedSpark(Vector3 position)
        {
            MakeRedSpark(position, 0f, 1f);
        }
        public void MakeRedSpark(Vector3 position, float tickOffset, float alphaScale)
        {
            lock (this)
            {
                renderer.GpuParticles.SpawnParticle(position, new Vector3(-1.75f, effectRand.NextFloat(1.4f, -1.4f) * 0.25f, 0), default(Vector3), new Vector2(0.4f, 0.4f), new Vector2(0.3f, 0.3f), 0, 0f, 0.35f * alphaScale, 0f, 72, 20, 0, 1000, tickOffset);
            }
        }

        public void SpawnParticle(Vector3 position, Vector3 velocity, Vector3 acceleration, Vector2 initialSize, Vector2 finalSize, float initialRotation, float rotationVelocity, float initialAlpha, float finalAlpha, int textureIndex, int lifetime, int alphaFadeStartTick, int textureFrameDuration)
        {
            lock (this)
            {
                renderer.GpuParticles.SpawnParticle(position, velocity, acceleration, initialSize, finalSize, initialRotation, rotationVelocity, initialAlpha, finalAlpha, textureIndex, lifetime, alphaFadeStartTick, textureFrameDuration);
            }
        }

        public void MakeExplosion(Vector3 position, float minScale, float maxScale, bool sound, int debrisCount)
        {
            MakeExplosion(position, minScale, maxScale, sound, debrisCount, true);
        }

        /// <summary>
        /// Draws the base scale from [minScale, maxScale] and multiplies it by 2.8; for example,
        /// 0.4 gives 1.12. Optional smoke grows from 0.8× to 2× that scale. The flash keeps a
        /// constant size. When ProcyonContext allows sparks, 20 streaks fly outward in random
        /// directions over 1 to 3 scales. Each debris piece starts within ±10% of the scale from
        /// the centre.
        /// </summary>
        public void MakeExplosion(Vector3 position, float minScale, float maxScale, bool sound, int debrisCount, bool shouldHaveSmoke)
        {
            lock (this)
            {
                float scale = effectRand.NextFloat(minScale, maxScale) * 2.8f;
                int texture = effectRand.NextInt(2) == 0 ? 0 : 28;
                if (shouldHaveSmoke)
                {
                    renderer.GpuParticles.SpawnParticle(position, new Vector3(0, 0, 0), default(Vector3), new Vector2(scale * 0.8f, scale * 0.8f), new Vector2(scale * 2.0f, scale * 2.0f), effectRand.NextFloat(0, MathHelper.TwoPi), effectRand.NextFloat(-0.3f, 0.3f), 0.7f, 0f, effectRand.NextInt(56, 59), 60, 0, 1000);
                }
                renderer.GpuParticles.SpawnParticle(position, new Vector3(0, 0, 0), default(Vector3), new Vector2(scale, scale), new Vector2(scale, scale), effectRand.NextFloat(0, MathHelper.TwoPi), 0, 1, 1f, texture, 27, 0, 1);
                if (ProcyonContext.ShouldHaveExplosionSparks)
                {
                    for (int i = 0; i < 20; i++)
                    {
                        float angle = effectRand.NextFloat(0, MathHelper.TwoPi);

                        Vector3 dir = new Vector3((float)System.Math.Cos(angle), (float)System.Math.Sin(angle), 0.0f);
                        float distance = effectRand.NextFloat(scale * 1.0f, scale * 3.0f);

                        renderer.GpuParticles.SpawnParticle(position + dir * effectRand.NextFloat(0.0f, scale * 0.2f), dir * distance, new Vector3(), new Vector2(distance / 60.0f + 0.1f, 0.06f) * 2.0f, new Vector2(0.06f, 0.06f) * 2.0f, 0, 0f, 0.5f, 0f, 73, 25, 0, 100);
                    }
                }
                if (sound)
                    ProcyonContext.SoundEffects.Play("Explosion");

                for (int i = 0; i < debrisCount; i++)
                {
                    Vector3 debrisPosition = default(Vector3);
                    debrisPosition.X = position.X + effectRand.NextFloat(-scale * 0.1f, scale * 0.1f);
                    debrisPosition.Y = position.Y + effectRand.NextFloat(-scale * 0.1f, scale * 0.1f);
                    SpawnDebris(debrisPosition, 0.15f, 0.25f, effectRand.NextFloat(0.2f * scale, 0.4f * scale), 20, 80, effectRand.NextInt(5, 8));
                }
            }
        }

        /// <summary>
        /// Both SpawnDebris overloads only forward to debrisManager under the level lock.
        /// </summary>
        public void SpawnDebris(Vector3 position, Vector3 velocity, float size, int lifeTicks, int smokeLifeTicks, int delay)
        {
            lock (this)
            {
                debrisManager.SpawnDebris(position, velocity, size, lifeTicks, smokeLifeTicks, delay);
            }
        }

        public void SpawnDebris(Vector3 position, float minSpeed, float maxSpeed, float size, int lifeTicks, int smokeLifeTicks, int delay)
        {
            lock (this)
            {
                debrisManager.SpawnDebris(position, minSpeed, maxSpeed, size, lifeTicks, smokeLifeTicks, delay);
            }
        }

        public void PrepareMusic(string name)
        {
            ProcyonContext.Music.Prepare(name);
        }
        public void PlayMusic(string cue)
        {
            ProcyonContext.Music.Play(cue);
        }

        public void StopMusic()
        {
            lock (this)
            {
                ProcyonContext.Music.Stop();
            }
        }

        #region Audio Control

        public ICue PlayAsCue(string name)
        {
            lock (this)
            {
                return ProcyonContext.SoundEffects.PlayAsCue(name);
            }
        }

        public void StopCue(ICue cue)
        {
            lock (this)
            {
                ProcyonContext.SoundEffects.StopCue(cue);
            }
        }

        public void Play(string name)
        {
            lock (this)
            {
                ProcyonContext.SoundEffects.Play(name);
            }
        }

        #endregion

        public void MakeExplosion(Vector3 position, float minScale, float maxScale, bool sound, bool shouldHaveSmoke)
        {
            MakeExplosion(position, minScale, maxScale, sound, 0, shouldHaveSmoke);
        }

        public void MakeExplosion(Vector3 position, float minScale, float maxScale, bool sound)
        {
            MakeExplosion(position, minScale, maxScale, sound, 0);
        }

        /// <summary>
        /// In single player, every stat is credited to player 0, whatever index the bullet reports.
        /// </summary>
        private Player GetStatPlayer(int index)
        {
            if (Players.Length == 1)
                return Players[0];
            else
                return Players[index];
        }

        /// <summary>
        /// Maps a sphere's bounding box onto the 8×4 grid over the view. Column = (x + 20) / 20 × 4
        /// and row = (y + 15) / 15 × 2, each truncated and clamped, with bit = row × 8 + column.
        /// Example: centre (0,0) with radius 1 gives columns 3 to 4 and rows 1 to 2, so the mask is
        /// 0x181800 (bits 11, 12, 19 and 20). Anything off-screen is clamped to the edge cells.
        /// </summary>
        private uint CalculateGridMask(Vector3 center, float radius)
        {
            const int numCols = 8;
            const int numRows = 4;

            int xMin = (int)(((center.X - radius) + ViewExtentX) / ViewExtentX * numCols / 2.0f);
            int xMax = (int)(((center.X + radius) + ViewExtentX) / ViewExtentX * numCols / 2.0f);

            int yMin = (int)(((center.Y - radius) + ViewExtentY) / ViewExtentY * numRows / 2.0f);
            int yMax = (int)(((center.Y + radius) + ViewExtentY) / ViewExtentY * numRows / 2.0f);

            xMin = System.Math.Min(System.Math.Max(0, xMin), numCols - 1);
            xMax = System.Math.Min(System.Math.Max(0, xMax), numCols - 1);

            yMin = System.Math.Min(System.Math.Max(0, yMin), numRows - 1);
            yMax = System.Math.Min(System.Math.Max(0, yMax), numRows - 1);

            uint horizMask = 0;
            for (int i = xMin; i <= xMax; i++)
                horizMask |= (1u << i);

            uint mask = 0;
            for (int i = yMin; i <= yMax; i++)
                mask |= (horizMask << i * numCols);
            return mask;
        }

        /// <summary>
        /// Needs CollisionGridMask and tempVectors from this frame, so it runs only from
        /// TestCollisions after those are computed. A player whose shield is blocking skips bullet
        /// and beam tests. Otherwise each enemy bullet passes a grid-mask check, then the player's
        /// bounding sphere, then each collision sphere. Beams get the same broad and narrow tests,
        /// with the partner's blocking shield passed along.
        /// </summary>
        private void TestPlayerCollisions()
        {
            playerCollided[0] = playerCollided[1] = false;
            for (int k = 0; k < Players.Length; k++)
            {
                Vector3 playerShieldCenter = new Vector3();
                float playerShieldRadius = 0.0f;
                // otherIndex is only read when there are two players, so the 1 - k value for a
                // lone player is never used.
                int otherIndex = 1 - k;
                if (Players.Length > 1 && Players[otherIndex].Shield.Blocking)
                {
                    playerShieldCenter = Players[otherIndex].Position;
                    playerShieldRadius = Players[otherIndex].Shield.Radius;
                }

                var p = Players[k];
                var sphereCenter = Vector3.Transform(p.Bounds.Center, p.Transform);

                if (!p.Shield.Blocking)
                {
                    for (int j = 0; j < enemyBullets.Length; j++)
                    {
                        uint bulletGridMask = CalculateGridMask(enemyBullets[j].Position, enemyBullets[j].Radius);
                        if ((bulletGridMask & p.CollisionGridMask) == 0)
                            continue;
                        var pos = enemyBullets[j].Position;
                        if (Collision.SphereVsSphere(ref sphereCenter, p.Bounds.Radius, ref pos, enemyBullets[j].Radius))
                        {
                            for (int n = 0; n < p.CollisionSpheres.Length; n++)
                            {
                                if (Collision.SphereVsSphere(ref tempVectors[k, n], p.CollisionSpheres[n].Radius, ref pos, enemyBullets[j].Radius))
                                {
                                    // While the player's lightning is active, a bullet reaching a
                                    // collision sphere stops the sphere loop without marking the
                                    // player hit.
                                    if (p.Lightning.Active)
                                        break;
                                    p.Collided = true;
                                    playerCollided[k] = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (EnemyBeams.Collides(ref sphereCenter, p.Bounds.Radius, p.Shield.Blocking))
                    {
                        for (int n = 0; n < p.CollisionSpheres.Length; n++)
                        {
                            if (EnemyBeams.Collides(ref tempVectors[k, n], p.CollisionSpheres[n].Radius, p.Shield.Blocking, ref playerShieldCenter, playerShieldRadius))
                            {
                                p.Collided = true;
                                playerCollided[k] = true;
                                break;
                            }
                        }
                    }
                }

                // Also records a Collided flag that was already set on the player before this test
                // ran.
                if (p.Collided)
                    playerCollided[k] = true;
            }
        }
        
        private const int MaxTempVectors = 32;

        /// <summary>
        /// Builds the grid masks and world-space spheres, buckets player bullets, and tests players
        /// against bullets and beams. It then queues enemy sections to worker threads. While those
        /// run, it does shield-versus-bullet tests and the lightning test on this thread, then
        /// waits, applies beam damage, and runs each worker's Response here so effects and sounds
        /// come from one thread.
        /// </summary>
        protected void TestCollisions(float dt)
        {
            // Example: damageTick 2.7 plus dt 0.5 gives 3.2. The integer part moves from 2 to 3,
            // so beam damage is dealt in full on this frame.
            int lastDamageTick = (int)damageTick;
            damageTick += dt;
            int nowDamageTick = (int)damageTick;

            foreach (var bullets in bulletGrid)
                bullets.Clear();

            foreach (var p in Players)
            {
                var sphereCenter = Vector3.Transform(p.Bounds.Center, p.Transform);
                p.CollisionGridMask = CalculateGridMask(sphereCenter, p.Bounds.Radius);
                for (int i = 0; i < p.CollisionSpheres.Length; i++)
                {
                    tempVectors[p.Index, i] = Vector3.Transform(p.CollisionSpheres[i].Center, p.Transform);
                }
            }

            // Walks the bullet's mask bit by bit and adds the bullet to every cell it touches.
            // Example: mask 0x181800 puts it in cells 11, 12, 19 and 20.
            for (int j = 0; j < playerBullets.Length; j++)
            {
                var bullet = playerBullets[j];
                var bulletMask = CalculateGridMask(bullet.Position, bullet.Radius);
                bullet.CollisionGridMask = bulletMask;
                int index = 0;
                while (bulletMask != 0)
                {
                    if ((bulletMask & 1) != 0)
                    {
                        bulletGrid[index].Add(bullet);
                    }
                    bulletMask = bulletMask >> 1;
                    index++;
                }
            }

            // An enemy's mask is the union of the masks of all its collision structures.
            for (int i = 0; i < liveEnemies.Length; i++)
            {
                liveEnemies[i].CollisionGridMask = 0;
                for (int j = 0; j < liveEnemies[i].CollisionStructures.Length; j++)
                {
                    liveEnemies[i].CollisionGridMask |= CalculateGridMask(liveEnemies[i].CollisionStructures[j].TransformedCenter, liveEnemies[i].CollisionStructures[j].BoundRadius);
                }
            }
            // Now that bullets have been sorted into the grid, iterate enemies and do collisions
            // Divide into sections and queue the sections onto testing threads
            TestPlayerCollisions();
            // Uses one section per ten enemies, between 1 and 6 sections, and none when the list
            // is empty. Example: 25 enemies give 2 sections, [0, 11] and [12, 24]. The last
            // section always ends at the final index, so rounding leaves no enemy out.
            int numSections = System.Math.Max(1, System.Math.Min(6, liveEnemies.Length / 10));
            if (liveEnemies.Length == 0)
                numSections = 0;
            for (int i = 0; i < numSections; i++)
            {
                int minIndex = (liveEnemies.Length * i) / numSections;
                int maxIndex;
                if (i == numSections - 1)
                    maxIndex = liveEnemies.Length - 1;
                else
                    maxIndex = (liveEnemies.Length * (i + 1)) / (numSections) - 1;
                var collisionTest = EnemyVsPlayerAndBullets.Get();
                collisionTest.Init(minIndex, maxIndex);
                ProcyonContext.ThreadPool.EnqueueWork(collisionTest);
                collisionTests.Add(collisionTest);
            }

            // Runs on this thread while the worker sections are queued. Any enemy bullet touching
            // an active shield is marked collided, bursts into 10 dust particles sized to the
            // bullet, and counts toward the shield owner's BulletsDestroyed.
            for (int j = 0; j < Players.Length; j++)
            {
                var p = Players[j];
                if (p.Shield.Active)
                {
                    var shieldCenter = p.Shield.Center;
                    for (int i = 0; i < enemyBullets.Length; i++)
                    {
                        var bulletCenter = enemyBullets[i].Position;
                        if (Collision.SphereVsSphere(ref bulletCenter, enemyBullets[i].Radius, ref shieldCenter, p.Shield.Radius))
                        {
                            enemyBullets[i].Collided = true;
                            // spawn dust
                            for (int k = 0; k < 10; k++)
                            {
                                renderer.GpuParticles.SpawnParticle(enemyBullets[i].Position, (new Vector3(effectRand.NextDirection(), 0.0f)) * enemyBullets[i].Radius * effectRand.NextFloat(3.5f, 5.2f), new Vector3(), new Vector2(1f, 1f) * enemyBullets[i].Radius * 2.0f, new Vector2(1f, 1f) * enemyBullets[i].Radius * 3.0f, effectRand.NextFloat(0.0f, MathHelper.TwoPi), 0.0f, 0.8f, 0.0f, enemyBullets[i].TrailParticleIndex, 20, 0, 1000);
                            }
                            p.Statistics.BulletsDestroyed++;
                        }
                    }
                }
            }

            // The lightning tester expects its first player argument to be index 0, so the two
            // references are swapped if Players[0] carries index 1.
            Player player1 = Players[0], player2 = null;
            if (Players.Length == 2)
                player2 = Players[1];
            // ensure that player id and lightning tester's id match
            if (Players[0].Index == 1)
            { // if not, swap them
                var temp = player2;
                player2 = player1;
                player1 = temp;
            }
            lightningTester.Test(player1, player2, liveEnemies, damageMultiplier, dt);

            // wait for collision testing to be done
            ProcyonContext.ThreadPool.WaitForWorkComplete();

            // handle damage and such on all beams, lightnings, etc
            for (int k = 0; k < Players.Length; k++)
            {
                var p = Players[k];

                // damage from beams
                if (p.BendyBeam.Active)
                {
                    // Applies damage to at most three nearest hits. The first is scaled by 0.5 and
                    // the others by 0.25. Example: multiplier 1, beam damage 10, scale 0.5 and
                    // 0.65 for two players give (int)3.25 = 3. Full damage is dealt only on frames
                    // where the damage tick crosses an integer. Other frames pass -1 when the
                    // amount is positive. BeamDamage adds the computed amount on every frame the
                    // hit exists.
                    p.BendyBeam.EndCollisions();
                    float timeDamageScale = 0.5f;
                    for (int i = 0; i < 3; i++)
                    {
                        if (p.BendyBeam.NearestEnemyCollisions[i] != null)
                        {
                            int damageAmount = (int)(p.BendyBeam.NearestEnemyCollisions[i].DamageMultiplier * p.BendyBeam.GetDamageAmount() * timeDamageScale * damageMultiplier);
                            if (lastDamageTick != nowDamageTick)
                            {
                                p.BendyBeam.NearestEnemyCollisions[i].Owner.DealDamage(k, damageAmount, p.BendyBeam.NearestEnemyCollisionIndices[i]);
                            }
                            else if (damageAmount > 0)
                            {
                                p.BendyBeam.NearestEnemyCollisions[i].Owner.DealDamage(k, -1, p.BendyBeam.NearestEnemyCollisionIndices[i]);
                            }
                            p.Statistics.BeamDamage += damageAmount;
                        }
                        timeDamageScale = 0.25f;
                    }
                }

                // EndTick runs for every player after beam damage, whether or not the beam was
                // active.
                p.EndTick();
            }

            // handle results of bullet testing, do sparks/sounds/flashes for hits and remove bullets that should no longer exist
            foreach (var test in collisionTests)
            {
                test.Response();
                test.ReturnToPool();
            }
            collisionTests.Clear();
        }

        /// <summary>
        /// Run, called on a pool thread, only performs Test. Response and ReturnToPool are called
        /// afterwards from TestCollisions on the main thread.
        /// </summary>
        private abstract class CollisionTestBase : IWorkThreadItem
        {
            public abstract void Test();
            public abstract void Response();
            public abstract void ReturnToPool();

            public void Run()
            {
                Test();
            }
        }

        /// <summary>
        /// Tests one index range of liveEnemies against the players and the bucketed player
        /// bullets. The static level and pool are set by InitializePool from the Level constructor,
        /// so every instance works on the latest level.
        /// </summary>
        private sealed class EnemyVsPlayerAndBullets : CollisionTestBase, IPoolItem
        {
            public int PoolIndex { get; set; }
            private static Level level;
            private static Pool<EnemyVsPlayerAndBullets> pool;
            public static void InitializePool(Level l)
            {
                level = l;

                pool = new Pool<EnemyVsPlayerAndBullets>(500, delegate() { return new EnemyVsPlayerAndBullets(); });
            }
            public static EnemyVsPlayerAndBullets Get()
            {
                return pool.Get();
            }

            /// <summary>
            /// These three lists run in parallel: entry i in each describes the same hit. Init
            /// clears them when the item is reused from the pool.
            /// </summary>
            private List<IPlayerBullet> collided = new List<IPlayerBullet>(500);
            private List<bool> shouldSound = new List<bool>(500);
            private List<bool> hasDamageMultiplier = new List<bool>(500);

            int minIndex, maxIndex;
            public void Init(int minIndex, int maxIndex)
            {
                this.minIndex = minIndex;
                this.maxIndex = maxIndex;
                collided.Clear();
                shouldSound.Clear();
                hasDamageMultiplier.Clear();
            }

            /// <summary>
            /// First tests each player against enemies in this range. Then, for each enemy, it
            /// feeds every collision structure to each active bendy beam and tests bullets cell by
            /// cell wherever the enemy's mask and the cell overlap. A bullet that hits is not taken
            /// out of the grid, so it can register against several structures or enemies in the
            /// same frame.
            /// </summary>
            public override void Test()
            {
                foreach (var p in level.Players)
                {
                    var sphereCenter = Vector3.Transform(p.Bounds.Center, p.Transform);
                    level.TestPlayerVsEnemies(p, sphereCenter, minIndex, maxIndex);
                }

                for (int j = minIndex; j <= maxIndex; j++)
                {
                    var thisEnemy = level.liveEnemies[j];
                    // Handle players beam collisions
                    foreach (var player in level.Players)
                    {
                        if (!player.BendyBeam.Active)
                            continue;
                        for (int k = 0; k < thisEnemy.CollisionStructures.Length; k++)
                        {
                            player.BendyBeam.TestCollision(thisEnemy.CollisionStructures[k], k);
                        }
                    }

                    for (int gridLocation = 0; gridLocation < level.bulletGrid.Length; gridLocation++)
                    {
                        uint enemyGridLocMask = ((uint)1) << gridLocation;
                        if ((enemyGridLocMask & thisEnemy.CollisionGridMask) == 0)
                            continue;
                        for (int l = 0; l < level.bulletGrid[gridLocation].Count; l++)
                        {
                            var bullet = level.bulletGrid[gridLocation][l];
                            var bulletTestMask = bullet.CollisionGridMask & thisEnemy.CollisionGridMask;
                            // x & (x - 1) clears the lowest set bit, and XOR with x leaves only
                            // that bit. The pair is tested only in the lowest cell that bullet and
                            // enemy share. Example: shared mask 0x1800 is tested in cell 11 and
                            // skipped in cell 12, so a pair spanning many cells is handled once.
                            var bulletTestMask2 = bulletTestMask & (bulletTestMask - 1);
                            var mismatch = bulletTestMask ^ bulletTestMask2;
                            if (mismatch != enemyGridLocMask)
                                continue;
                            for (int m = 0; m < thisEnemy.CollisionStructures.Length; m++)
                            {
                                var collision = thisEnemy.CollisionStructures[m];
                                bool hit = collision.Collides(bullet.Position, bullet.Radius);
                                if (hit)
                                {
                                    // Damage is truncated to int after the structure and level
                                    // multipliers are applied. DealDamage's result marks a killing
                                    // blow, and the hit sound is suppressed for that hit.
                                    int damageAmount = (int)(collision.DamageMultiplier * bullet.DamageAmount * level.damageMultiplier);
                                    level.GetStatPlayer(bullet.OriginatorIndex).Statistics.BulletDamage += damageAmount;
                                    bullet.Collided = true;
                                    collided.Add(bullet);
                                    var killingBlow = thisEnemy.DealDamage(bullet.OriginatorIndex, damageAmount, m);
                                    shouldSound.Add(!killingBlow);
                                    hasDamageMultiplier.Add(collision.DamageMultiplier != 0.0f);
                                }
                            }
                        }
                    }
                }
            }

            public override void ReturnToPool()
            {
                pool.Return(this);
            }

            /// <summary>
            /// Structures with a nonzero damage multiplier get a small explosion (scale 0.4 × 2.8 ≈
            /// 1.12) and the damage sound, unless that hit was the killing blow. Zero-multiplier
            /// structures get the no-damage sound and a flash coloured by which player fired.
            /// </summary>
            public override void Response()
            {
                for (int i = 0; i < collided.Count; i++)
                {
                    var bullet = collided[i];
                    bool sound = shouldSound[i];
                    if (hasDamageMultiplier[i])
                    {
                        level.MakeExplosion(bullet.Position, 0.4f, 0.4f, false);
                        if (sound)
                            level.Play("HitDamage");
                    }
                    else
                    {
                        level.Play("HitNoDamage");
                        if (level.flashes != null)
                            level.flashes.MakeFlash(bullet.Position, bullet.OriginatorIndex == 0 ? ParticleIndex.PlayerBulletHitIndex : ParticleIndex.PlayerBulletHitRedIndex, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Called from worker threads for an index range. It reads tempVectors and
        /// CollisionGridMask from this frame's collision pass. Inactive structures are skipped. A
        /// hit on the player's bounding sphere is confirmed against each collision sphere, and the
        /// first confirmed sphere sets Collided.
        /// </summary>
        void TestPlayerVsEnemies(Player player, Vector3 boundsCenter, int minEnemyIndex, int maxEnemyIndex)
        {
            for (int i = minEnemyIndex; i <= maxEnemyIndex; i++)
            {
                if ((player.CollisionGridMask & liveEnemies[i].CollisionGridMask) == 0)
                    continue;
                for (int j = 0; j < liveEnemies[i].CollisionStructures.Length; j++)
                {
                    var collision = liveEnemies[i].CollisionStructures[j];
                    if (!collision.Active)
                        continue;
                    bool hit = collision.Collides(boundsCenter, player.Bounds.Radius);
                    if (hit)
                    {
                        for (int k = 0; k < player.CollisionSpheres.Length; k++)
                        {
                            hit = collision.Collides(tempVectors[player.Index, k], player.CollisionSpheres[k].Radius);
                            if (hit)
                            {
                                player.Collided = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each item ticks one index range of liveEnemies on a pool thread. Get records every
        /// handed-out item in the static list so FinishUpdate can return them all once the work
        /// completes. The pool is sized to that list's capacity of 500.
        /// </summary>
        private sealed class EnemyTickItem : IWorkThreadItem, IPoolItem
        {
            private static Pool<EnemyTickItem> pool;
            private static Level level;
            private static List<EnemyTickItem> items = new List<EnemyTickItem>(500);
            public static void InitializePool(Level l)
            {
                level = l;

                pool = new Pool<EnemyTickItem>(items.Capacity, delegate() { return new EnemyTickItem(); });
            }

            private int minIndex, maxIndex;
            float dt;
            public static EnemyTickItem Get(int minIndex, int maxIndex, float dt)
            {
                var result = pool.Get();
                result.dt = dt;
                result.minIndex = minIndex;
                result.maxIndex = maxIndex;
                items.Add(result);
                return result;
            }

            public static void FinishUpdate()
            {
                foreach (var item in items)
                    pool.Return(item);
                items.Clear();
            }

            public int PoolIndex { get; set; }

            /// <summary>
            /// Points each enemy at the current level before ticking. Enemies flagged Controlled
            /// are skipped here.
            /// </summary>
            public void Run()
            {
                for (int j = minIndex; j <= maxIndex; j++)
                {
                    level.liveEnemies[j].Level = level;
                    if (!level.liveEnemies[j].Controlled)
                        level.liveEnemies[j].Tick(dt);
                }
            }
        }

        protected void TickPlayerBullets(float dt)
        {
            for (int i = 0; i < playerBullets.Length; i++)
                playerBullets[i].Tick(dt);
        }

        /// <summary>
        /// Releases every entity due at the truncated spawn tick in three passes: special objects,
        /// then enemies, then backgrounds. The order matters because a skipped optional section
        /// moves the tick forward before enemies and backgrounds are checked.
        /// </summary>
        private void HandleSpawning()
        {
            while (true)
            {
                var specialObject = specialObjects.GetNextTriggered((int)currentSpawnTick);
                if (specialObject == null)
                    break;
                // A gate freezes the spawn clock until its timeout runs out or no enemies remain
                // (see Tick).
                var gate = specialObject.Entity as Gate;
                if (gate != null)
                {
                    clockGated = true;
                    gateTimer = gate.Timeout;
                }
                else
                {
                    var notifier = specialObject.Entity as BackgroundNotifier;
                    // Notifies the first live background only, so at least one background must
                    // already be live when a notifier fires.
                    if (notifier != null)
                        liveBackgrounds[0].Notify();
                    // Each marker decides whether to skip. BeginOptionalLiving skips when no enemy
                    // is live or queued, and BeginOptionalNoLiving skips when any is.
                    // BeginOptionalHasLivingGatekeepers skips when no live enemy is a gatekeeper,
                    // and BeginOptionalNoLivingGatekeepers skips when one is.
                    var beginOptionalLiving = specialObject.Entity as BeginOptionalLiving;
                    bool hitOptional = false;
                    if (beginOptionalLiving != null && liveEnemies.Length == 0 && queuedEnemies.Length == 0)
                        hitOptional = true;
                    var beginOptionalNoLiving = specialObject.Entity as BeginOptionalNoLiving;
                    if (beginOptionalNoLiving != null)
                    {
                        if (liveEnemies.Length != 0 || queuedEnemies.Length != 0)
                            hitOptional = true;
                    }
                    var beginOptionalHasLivingGates = specialObject.Entity as BeginOptionalHasLivingGatekeepers;
                    if (beginOptionalHasLivingGates != null)
                    {
                        hitOptional = true;
                        for (int i = 0; i < liveEnemies.Length; i++)
                        {
                            if (liveEnemies[i].IsGatekeeper)
                            {
                                hitOptional = false;
                                break;
                            }
                        }
                    }
                    var beginOptionalNoLivingGates = specialObject.Entity as BeginOptionalNoLivingGatekeepers;
                    if (beginOptionalNoLivingGates != null)
                    {
                        for (int i = 0; i < liveEnemies.Length; i++)
                        {
                            if (liveEnemies[i].IsGatekeeper)
                            {
                                hitOptional = true;
                                break;
                            }
                        }
                    }

                    // Skipping advances the spawn tick one unit at a time, consuming and
                    // discarding each special object along the way, until a Gate comes due. That
                    // Gate is consumed without gating, and the loop relies on one following. Every
                    // enemy due by the new tick is then drained without spawning. Backgrounds are
                    // not drained and complete together in the pass below.
                    if (hitOptional)
                    {
                        Gate endGate = null;
                        while (endGate == null)
                        {
                            currentSpawnTick++;
                            var nextSpecial = specialObjects.GetNextTriggered((int)currentSpawnTick);
                            if (nextSpecial != null)
                            {
                                endGate = nextSpecial.Entity as Gate;
                            }
                        }
                        LevelEntity nextEnemy = null;
                        do
                        {
                            nextEnemy = enemies.GetNextTriggered((int)currentSpawnTick);
                        } while (nextEnemy != null);
                    }
                }
            }

            while (true)
            {
                LevelEntity entry = enemies.GetNextTriggered((int)currentSpawnTick);
                if (entry == null)
                    break;
                // EnsureEntity runs first. An entry that still has no entity is filled from
                // EntityManager's pool by entity type.
                entry.EnsureEntity();
                IEnemy enemy;
                if (entry.Entity != null)
                {
                    enemy = (IEnemy)entry.Entity;
                }
                else
                {
                    enemy = (IEnemy)EntityManager.GetPooled(entry.entityType);
                }
                enemy.Level = this;
                EnqueueEnemy(enemy);
            }

            while (true)
            {
                var bkgElement = backgrounds.GetNextTriggered((int)currentSpawnTick);
                if (bkgElement == null)
                    break;
                var bkg = (IBackgroundElement)bkgElement.Entity;
                // Complete is called before the background joins liveBackgrounds, so it is ready
                // before its first TickBackground.
                bkg.Complete(this);
                liveBackgrounds.Add(bkg);
            }
        }

        /// <summary>
        /// Spawning runs first, then every queued enemy is marked Active and made live, including
        /// any queued by the previous frame's enemy ticks. Enemies tick in parallel sections split
        /// as in TestCollisions. After the wait, the items go back to the pool and the rest
        /// (backgrounds, players, both bullet sets, beams) update on this thread.
        /// </summary>
        protected virtual void MoveObjects(float dt)
        {
            HandleSpawning();

            while (queuedEnemies.Length > 0)
            {
                IEnemy enemy = queuedEnemies.PullOne();
                enemy.Active = true;
                liveEnemies.Add(enemy);
            }

            int numSections = System.Math.Max(1, System.Math.Min(6, liveEnemies.Length / 10));
            if (liveEnemies.Length == 0)
                numSections = 0;
            for (int i = 0; i < numSections; i++)
            {
                int minIndex = (liveEnemies.Length * i) / numSections;
                int maxIndex;
                if (i == numSections - 1)
                    maxIndex = liveEnemies.Length - 1;
                else
                    maxIndex = (liveEnemies.Length * (i + 1)) / (numSections) - 1;
                ProcyonContext.ThreadPool.EnqueueWork(EnemyTickItem.Get(minIndex, maxIndex, dt));
            }
            ProcyonContext.ThreadPool.WaitForWorkComplete();
            EnemyTickItem.FinishUpdate();

            for (int i = 0; i < liveBackgrounds.Count; i++)
            {
                liveBackgrounds[i].TickBackground(dt);
            }

            foreach (var p in Players)
            {
                p.Level = this;
                p.Tick(dt);
            }
            TickPlayerBullets(dt);

            for (int i = 0; i < enemyBullets.Length; i++)
            {
                enemyBullets[i].Tick(dt);
            }
            EnemyBeams.Update();
        }

        /// <summary>
        /// Steps the shared and per-player respawn countdowns. It kills hit players that are not
        /// invulnerable and clears every Collided flag. Enemies get their damage applied; inactive
        /// ones update the kill or loss counts on player 0, pass on EndLevel, return to their pool
        /// and are removed. Collided bullets are killed, and inactive ones are unspawned.
        /// </summary>
        private void ApplyCollisionResults(float dt)
        {
            if (RespawnTimerCount > 0)
            {
                RespawnTimerTick -= dt;
                // When the shared countdown expires, both values reset, and the dead player then
                // respawns through their own timer, which was started with the same length.
                if (RespawnTimerTick <= 0)
                    RespawnTimerTick = RespawnTimerCount = 0;
            }

            for (int j = 0; j < Players.Length; j++)
            {
                if (Players[j].RespawnTimer > 0)
                {
                    Players[j].RespawnTimer -= dt;
                    if (Players[j].RespawnTimer <= 0)
                        Players[j].Respawn();
                }
            }

            for (int j = 0; j < Players.Length; j++)
            {
                if (Players[j].Collided && !Players[j].Invulnerable)
                {
                    Players[j].Kill();
                    HandlePlayerDeath(j);
                }
                Players[j].Collided = false;
            }

            for (int j = 0; j < liveEnemies.Length; j++)
            {
                liveEnemies[j].ApplyDamage(Players);
                if (liveEnemies[j].Killed && !liveEnemies[j].KillRegistered)
                {
                    liveEnemies[j].KillRegistered = true;
                }
                if (!liveEnemies[j].Active)
                {
                    if (liveEnemies[j].Scored)
                    {
                        if (liveEnemies[j].Killed)
                        {
                            Players[0].Statistics.LevelEnemiesKilled++;
                        }
                        else
                        {
                            Players[0].Statistics.LevelEnemiesLost++;
                        }
                    }
                    if (liveEnemies[j].EndLevel)
                    {
                        liveEnemies[j].EndLevel = false;
                        endLevel = true;
                    }
                    if (liveEnemies[j].PoolName != null)
                        EntityManager.ReturnToPool(liveEnemies[j].PoolName, liveEnemies[j]);
                    liveEnemies.Remove(j);
                    // Removal moves another entry into slot j, so stepping j back makes the loop
                    // examine that entry. The bullet loops below do the same.
                    j--;
                }
            }

            for (int j = 0; j < enemyBullets.Length; j++)
            {
                if (enemyBullets[j].Collided)
                {
                    enemyBullets[j].Kill();
                    enemyBullets[j].Collided = false;
                }
                if (!enemyBullets[j].Active)
                {
                    enemyBullets.Unspawn(j);
                    j--;
                }
            }

            for (int j = 0; j < playerBullets.Length; j++)
            {
                if (playerBullets[j].Collided)
                {
                    playerBullets[j].Kill();
                    playerBullets[j].Collided = false;
                }
                if (!playerBullets[j].Active)
                {
                    playerBullets.Unspawn(j);
                    j--;
                }
            }
        }

        /// <summary>
        /// This is a full kill when playing alone or when the partner's shared countdown is already
        /// running. It clears enemy bullets, starts the self-destruct, sets both players to respawn
        /// after 120 and costs a life; game over follows when both counters are zero. Otherwise
        /// Practice just respawns this player after 120 and counts the death. Other modes start the
        /// 300 shared countdown without costing a life yet.
        /// </summary>
        private void HandlePlayerDeath(int i)
        {
            if (Players.Length == 1 || RespawnTimerCount != 0)
            {
                if (Players.Length == 1)
                    Player.HandleFullDeathMultiplier();
                else
                    Player.HandleHalfDeathMultiplier();
                // Full kill
                RemoveAllBullets();
                shouldKillEnemies = true;
                RespawnTimerTick = RespawnTimerCount = 0;
                Players[0].RespawnTimer = PlayerRespawnTime;
                if (Players.Length > 1)
                    Players[1].RespawnTimer = PlayerRespawnTime;
                HandleLifeLost(i);
                // In shared-lives modes both getters read commonLives, so this is reached when the
                // pool is empty. In Practice the counters only rise, so a death leaves at least
                // one of them nonzero.
                if (Lives1 == 0 && Lives2 == 0)
                    HandleGameOver(i);
            }
            else
            {
                if (LivesMode == LivesMode.Practice)
                {
                    Player.HandleHalfDeathMultiplier();
                    Players[i].RespawnTimer = PlayerRespawnTime;
                    HandleLifeLost(i);
                }
                else
                {
                    Player.HandleHalfDeathMultiplier();
                    RespawnTimerTick = RespawnTimerTime;
                    RespawnTimerCount = RespawnTimerTime;
                    Players[i].RespawnTimer = RespawnTimerTime;
                }
            }
        }

        /// <summary>
        /// With two players, the survivor is killed too, so the game-over screen follows with both
        /// down.
        /// </summary>
        private void HandleGameOver(int i)
        {
            if (Players.Length > 1)
                Players[1-i].Kill();
            gameOver = true;
        }

        /// <summary>
        /// In Practice the lives counters count deaths, so each loss adds 1 instead of taking 1
        /// away.
        /// </summary>
        private void HandleLifeLost(int i)
        {
            int lifeLost = -1;
            if (LivesMode == LivesMode.Practice)
                lifeLost = 1;
            if (i == 0)
                Lives1 += lifeLost;
            else
                Lives2 += lifeLost;
        }

        /// <summary>
        /// The spawn clock advances only while no gate holds it. The self-destruct kills up to four
        /// small, not-yet-killed enemies per frame from a shuffled list and stops once a pass finds
        /// none. The gate opens when its timer passes zero (a timeout of 0 waits for the enemies)
        /// or when no enemy is live or queued.
        /// </summary>
        protected virtual void Tick(IController player1Input, IController player2Input, float dt)
        {
            camera.AllowPortrait = !CameraOverridden;
            if (!clockGated)
                currentSpawnTick += dt;
            MoveObjects(dt);

            // Test self destruct
            if (shouldKillEnemies)
            {
                int numEnemies = 0;

                // Randomize the liveEnemies list to avoid runs of small enemies
                liveEnemies.Shuffle(ref killEnemyRand);
                for (int i = 0; i < liveEnemies.Length; i++)
                {
                    var enemy = liveEnemies[i];
                    if (enemy.IsSmallEnemy && !enemy.KillCalled)
                    {
                        enemy.Kill();
                        numEnemies++;
                        if (numEnemies == 4)
                            break;
                    }
                }
                if (numEnemies == 0)
                    shouldKillEnemies = false;
            }

            TestCollisions(dt);
            ApplyCollisionResults(dt);

            if (clockGated)
            {
                if (gateTimer > 0)
                {
                    gateTimer -= dt;
                    if (gateTimer <= 0)
                        clockGated = false;
                }
                if (liveEnemies.Length == 0 && queuedEnemies.Length == 0)
                {
                    clockGated = false;
                }
            }

            Player1Position = new ProcyonPlatform.Math.Vector2(Players[0].Transform.Translation.X, Players[0].Transform.Translation.Y);
            if (Players.Length > 1)
                Player2Position = new ProcyonPlatform.Math.Vector2(Players[1].Transform.Translation.X, Players[1].Transform.Translation.Y);

            AveragePlayerY = Players[0].Position.Y;
            float playerYDiff = 0.0f;
            if (Players.Length > 1)
            {
                AveragePlayerY = (Players[0].Position.Y + Players[1].Position.Y) / 2.0f;
                playerYDiff = System.Math.Abs(Players[0].Position.Y - Players[1].Position.Y);
            }
            // The camera follows the players' mean height. The divisor narrows as the players
            // spread apart, and the result is clamped to ±1 and scaled by 4. Example: one player
            // at Y 6 gives 6 / 12 = 0.5, so camera Y is 2. Two players at Y 8 and 2 give a mean of
            // 5 and a divisor of 9, so about 0.556 and camera Y ≈ 2.22.
            CameraMovementNorm = MathHelper.Clamp(AveragePlayerY / (12f - playerYDiff / 2.0f), -1, 1);
            float range = 4;
            float cameraY = CameraMovementNorm * range;
            if (!CameraOverridden)
            {
                camera.Position = new ProcyonPlatform.Math.Vector3(0, cameraY, camera.Position.Z);
            }
        }

        /// <summary>
        /// Runs only when the tester reports new targets. It returns the old fading bolts, swaps
        /// lists so the current chain becomes the fading one without allocating, and builds one
        /// bolt per non-null hit. With no hits, a null target at x = 30 (past ViewExtentX) still
        /// gives one bolt. In dual mode a linking bolt is also created.
        /// </summary>
        protected virtual void FindLightningRenderables()
        {
            if (lightningTester.NewTargets)
            {
                lightningTester.NewTargets = false;
                ReturnFadingBolts();
                var temp = fadingBolts;
                fadingBolts = activeBolts;
                activeBolts = temp;
                fadingLinkingBolt = linkingBolt;
                linkingBolt = null;

                enemyLightningHits.Clear();
                enemyLightningPositions.Clear();
                for (int i = 0; i < lightningTester.FoundCollisions.Count; i++)
                {
                    if (lightningTester.FoundCollisions[i] != null)
                    {
                        enemyLightningHits.Add(lightningTester.FoundCollisions[i]);
                        enemyLightningPositions.Add(lightningTester.FoundCollisionPositions[i]);
                    }
                }
                if (enemyLightningHits.Count == 0)
                {
                    enemyLightningHits.Add(null);
                    enemyLightningPositions.Add(new ProcyonPlatform.Math.Vector2(30.0f, 0.0f));
                }
                for (int i = 0; i < enemyLightningHits.Count; i++)
                {
                    var bolt = renderer.LightningSystem.GetBolt();
                    bolt.Color = lightningTester.DualMode ? new ProcyonPlatform.Math.Vector4(2,3.5f,5,1) : new ProcyonPlatform.Math.Vector4(5, 3.5f, 2, 1);
                    bolt.RecalculationFrequency = 1000;
                    bolt.FadeMultiplier = 0.89f;
                    bolt.EndJitter = 0;
                    bolt.RecalculateNow = true;
                    activeBolts.Add(bolt);
                }

                if (lightningTester.DualMode)
                {
                    linkingBolt = renderer.LightningSystem.GetBolt();
                    linkingBolt.Color = lightningTester.DualMode ? new ProcyonPlatform.Math.Vector4(2, 3.5f, 5, 1) : new ProcyonPlatform.Math.Vector4(5, 3.5f, 2, 1);
                    linkingBolt.RecalculationFrequency = 1000;
                    linkingBolt.FadeMultiplier = 0.89f;
                    linkingBolt.EndJitter = 0;
                    linkingBolt.RecalculateNow = true;
                }
            }
        }

        /// <summary>
        /// Bolt 0 runs from the owner to the first target, and bolt i runs from target i-1 to
        /// target i. Each target's position follows its structure while active and otherwise keeps
        /// its last value. Only the first fading bolt follows the owner. Bolts are returned to the
        /// lightning system once their brightness drops below 0.01, and the linking bolts go from
        /// partner to owner.
        /// </summary>
        private void UpdateLightningRenderables()
        {
            FindLightningRenderables();
            var ownerPosition = lightningTester.Owner == 0 ? Player1Position : Player2Position;
            var partnerPosition = lightningTester.Owner != 0 ? Player1Position : Player2Position;
            if (linkingBolt != null)
            {
                linkingBolt.Start = partnerPosition;
                linkingBolt.End = ownerPosition;
            }
            
            if (fadingLinkingBolt != null)
            {
                fadingLinkingBolt.Start = partnerPosition;
                fadingLinkingBolt.End = ownerPosition;
            }

            if (fadingBolts.Count > 0)
            {
                fadingBolts[0].Start = ownerPosition;
            }
            for (int i = 0; i < enemyLightningHits.Count; i++)
            {
                if (enemyLightningHits[i] != null && enemyLightningHits[i].Active)
                    enemyLightningPositions[i] = new ProcyonPlatform.Math.Vector2(enemyLightningHits[i].TransformedCenter.X, enemyLightningHits[i].TransformedCenter.Y);
            }
            for (int i = 1; i < activeBolts.Count; i++)
            {
                activeBolts[i].Start = enemyLightningPositions[i - 1];
                activeBolts[i].End = enemyLightningPositions[i];
            }
            if (activeBolts.Count > 0)
            {
                activeBolts[0].Start = ownerPosition;
                activeBolts[0].End = enemyLightningPositions[0];
                if (activeBolts[0].Brightness < 0.01f)
                {
                    // When the live chain's first bolt has dimmed out, the whole chain and any
                    // fading bolts are returned together.
                    ReturnFadingBolts();
                    foreach (var b in activeBolts)
                        renderer.LightningSystem.ReturnBolt(b);
                    activeBolts.Clear();
                }
            }
            else if (fadingBolts.Count > 0 && fadingBolts[0].Brightness < 0.01f)
                ReturnFadingBolts();
            if (linkingBolt != null && linkingBolt.Brightness < 0.01f)
            {
                renderer.LightningSystem.ReturnBolt(linkingBolt);
                linkingBolt = null;
            }
            else
            {
                if (fadingLinkingBolt != null && fadingLinkingBolt.Brightness < 0.01f)
                {
                    renderer.LightningSystem.ReturnBolt(fadingLinkingBolt);
                    fadingLinkingBolt = null;
                }
            }
        }

        protected void ReturnFadingBolts()
        {
            if (fadingLinkingBolt != null)
                renderer.LightningSystem.ReturnBolt(fadingLinkingBolt);
            fadingLinkingBolt = null;
            foreach (var b in fadingBolts)
                renderer.LightningSystem.ReturnBolt(b);
            fadingBolts.Clear();
        }

        /// <summary>
        /// Jitter is added after Tick has placed the camera. Tick rewrites X and Y every frame, so
        /// jitter does not build up. After the camera, backgrounds, players, enemies and lightning
        /// refresh their render state, in that order.
        /// </summary>
        protected virtual void UpdateRenderables()
        {
            if (!CameraOverridden)
            {
                if (CameraJitterScale > 0f)
                {
                    var jitter = jitterRand.NextDirection() * jitterRand.NextFloat(0, CameraJitterScale);
                    camera.Position += new ProcyonPlatform.Math.Vector3(jitter, 0);
                }
                renderer.Camera = camera;
            }

            for (int i = 0; i < liveBackgrounds.Count; i++)
            {
                liveBackgrounds[i].UpdateRenderables();
            }

            for (int i = 0; i < Players.Length; i++)
                Players[i].UpdateRenderables();

            for (int j = 0; j < liveEnemies.Length; j++)
            {
                liveEnemies[j].UpdateRenderables();
            }

            UpdateLightningRenderables();
        }

        /// <summary>
        /// Sets fromMenu so the next Tick resumes or restarts, pauses sound, rumble and music, and
        /// pushes the main menu with the controller that paused.
        /// </summary>
        protected virtual void OnPause(IFont font, IController controller)
        {
            fromMenu = true;
            ProcyonContext.SoundEffects.Pause();
            ProcyonContext.Rumble.PauseAll();
            ProcyonContext.Music.Pause();
            LayerManager.Push(new Main(null, renderer, content, font, controller, false));
        }

        public bool IsBackgroundFinalStage
        {
            get
            {
                for (int i = 0; i < liveBackgrounds.Count; i++)
                {
                    if (liveBackgrounds[i].IsFinalStage)
                        return true;
                }
                return false;
            }
        }

        protected virtual void OnUnpause()
        {
            ProcyonContext.Rumble.UnpauseAll();
            ProcyonContext.SoundEffects.Resume();
            ProcyonContext.Music.Unpause();
            // Prevent disconnect one-frame cursor
            foreach (var p in Players)
                p.CursorLockTimer = 1;
        }

        public IFont Font { get; private set; }

        public void GenerateShockwave(Vector3 position, Vector3 normal, float startRadOuter, float startRadInner, float endRadOuter, float endRadInner, int lifetime)
        {
            renderer.ShockwaveSystem.GenerateShockwave(position, normal, startRadOuter, startRadInner, endRadOuter, endRadInner, lifetime);
        }

        const float MultiplayerDamageMultiplier = 0.65f;

        /// <summary>
        /// Scales dt by the speed multiplier before any system sees it, and brackets the frame with
        /// the GPU particle BeginUpdate and EndUpdate calls. A requested restart pops every layer
        /// and retries, returning before any simulation. OnPause does not return, so the rest of
        /// the frame still runs.
        /// </summary>
        public virtual void Tick(IFont font, float dt)
        {
            dt *= speedMultiplier;
            Font = font;
            PlayerInfo player1 = PlayerManager.Player1;
            PlayerInfo player2 = PlayerManager.Player2;
            renderer.GpuParticles.BeginUpdate(dt);

            if (fromMenu)
            {
                if (Restart)
                {
                    while (LayerManager.Top() != null)
                        LayerManager.Pop();
                    OnLevelEndRetry(font);
                    return;
                }
                OnUnpause();
                fromMenu = false;
            }
            else
            {
                // Player 1 pauses on the pause button, a controller disconnect or a global pause
                // request; player 2 only on their own pause button or disconnect.
                if (CanPause && (player1.Controller.Pause || player1.Controller.Disconnected || ProcyonContext.ControlManager.ShouldPause))
                {
                    OnPause(font, player1.Controller);
                }
                else if (CanPause && player2 != null && (player2.Controller.Pause || player2.Controller.Disconnected))
                {
                    OnPause(font, player2.Controller);
                }
            }



            if (flashes != null)
                flashes.Tick(dt);
            Tick(player1.Controller, player2 != null ? player2.Controller : null, dt);

            UpdateRenderables();

            renderer.ShockwaveSystem.Update(dt);
            renderer.ParticleSystem.Update();
			renderer.LightningSystem.Update(ProcyonContext.ThreadPool, dt);
            // Both beam points start at player 1, so in single player they coincide. W carries a
            // player's shield radius while the shield is active and 0 otherwise.
            if (renderer.BeamSystem != null)
            {
                Vector4 beamPoint1 = new Vector4(Players[0].Position, 0);
                Vector4 beamPoint2 = new Vector4(Players[0].Position, 0);
                if (Players[0].Shield.Active)
                    beamPoint1.W = Players[0].Shield.Radius;
                if (Players.Length > 1)
                {
                    beamPoint2 = new Vector4(Players[1].Position, 0);
                    if (Players[1].Shield.Active)
                        beamPoint2.W = Players[1].Shield.Radius;
                }
                renderer.BeamSystem.Update(beamPoint1, beamPoint2, dt);
            }
			debrisManager.Update(dt);
            StraightBeamShot.Tick();

            // Music stops on the first game-over frame, which is when the counter is still 0.
            // After 90 units of dt, audio and rumble stop and the game-over screen is pushed with
            // the retry, practice and cancel callbacks.
            if (gameOver)
            {
                if (gameOverCount == 0)
                    ProcyonContext.Music.Stop();
                gameOverCount += dt;
                if (gameOverCount >= 90)
                {
                    // show game over
                    gameOver = false;
                    ProcyonContext.Music.Stop();
                    ProcyonContext.SoundEffects.Unload();
					ProcyonContext.Rumble.StopAll();
                    LayerManager.Push(new GameOverScreen(renderer, content, font, Difficulty, LivesMode, LevelIndex, Players[0].Statistics, Players.Length > 1 ? Players[1].Statistics : null, new OnLevelEndRetry(OnLevelEndRetry), new OnLevelEndRetryPractice(OnLevelEndPractice), new OnLevelEndCancel(OnLevelEndCancel)));
                }
            }
            
            if (endLevel)
            {
                endLevel = false;
                ProcyonContext.SoundEffects.Unload();
				ProcyonContext.Rumble.StopAll();
                PlayerSettings player1Settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
                PlayerSettings player2Settings = null;
                if (Players.Length > 1)
                    player2Settings = PlayerSettingsManager.GetSettings(PlayerManager.Player2);
                // Unlocks the next level unless this is Practice or the index is 5 or more. It
                // never lowers an unlock; for example, LevelIndex 2 with unlocked level 2 becomes
                // 3.
                if (LivesMode != LivesMode.Practice && LevelIndex < 5)
                {
                    player1Settings.UnlockedLevel = System.Math.Max(LevelIndex + 1, player1Settings.UnlockedLevel);
                    if (player2Settings != null)
                        player2Settings.UnlockedLevel = System.Math.Max(LevelIndex + 1, player2Settings.UnlockedLevel);
                }
                // A tutorial fades out to the main menu. Other levels show the end screen, with
                // the enemy total taken from player 0's killed and lost counts.
                if (tutorial)
                {
                    ProcyonContext.Music.FadeOut();
                    LayerManager.Push(new LevelFadeOutScreen(renderer, content, font, OnLevelEndCancel));
                }
                else
                {
                    LayerManager.Push(new LevelEndScreen(renderer, content, font, Difficulty, LivesMode, LevelIndex, new OnLevelEndNext(OnLevelEndNext), new OnLevelEndRetry(OnLevelEndRetry), new OnLevelEndCancel(OnLevelEndCancel), Players[0].Statistics, Players.Length > 1 ? Players[1].Statistics : null, Players[0].Statistics.LevelEnemiesKilled + Players[0].Statistics.LevelEnemiesLost));
                }
            }

            ProcyonContext.Rumble.Tick(dt);

            renderer.GpuParticles.EndUpdate();
        }
    }
}
