/*
 * Level-one background built on TileBackground: SetupTiles only declares scroll speed, camera
 * distance, music and the tile sequence, and the base class drives them. On each tick the base
 * runs first. This class then adds the same elliptical cloud bursts as Level1Background, 30
 * particles at a time, inside its own BeginUpdate and EndUpdate pair on the background particle
 * system.
 */
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Game.Level;
using DallaLio.Utility;

namespace DallaLio.Game.Entities
{
    [Entity(EntityType.Background)]
    class Level1BackgroundNew : TileBackground
    {
        private const float cloudScrollSpeed = 0.35f;
        private const int MinCloudFrequency = 30;
        private const int MaxCloudFrequency = 90;

        private IRenderer renderer;
        private ILoader content;
        private float cloudticks;

        public Level1BackgroundNew(IRenderer renderer, ILoader content)
            : base(renderer, content)
        {
            this.renderer = renderer;
            this.content = content;
        }

        /// <summary>
        /// Six lead-in tiles are listed once, then three copies of the sand tile sit between
        /// BeginLoop and EndLoop.
        /// </summary>
        protected override void SetupTiles()
        {
            SetScrollSpeed(0.25f);
            SetCameraDistance(215);
            SetMusic("Level1");

            Tile("Backgrounds/Level1-Main1");
            Tile("Backgrounds/Level1-MainTile");
            Tile("Backgrounds/Level1-Main2");
            Tile("Backgrounds/Level1-Main3");
            Tile("Backgrounds/Level1-Main4");
            Tile("Backgrounds/Level1-Main5");

            BeginLoop();

            Tile("Backgrounds/Level1-SandTile");
            Tile("Backgrounds/Level1-SandTile");
            Tile("Backgrounds/Level1-SandTile");
            
            EndLoop();
        }

        public override void Initialize(Level.Level level)
        {
            base.Initialize(level);
        }

        SmallRandom rand = new SmallRandom(487373);

        /// <summary>
        /// A random direction, stretched by scaleX and scaleY and shrunk by a random factor,
        /// offsets the particle from the cloud center. Depth ends up between 3 and 8.6 and size
        /// between 3.4 and 10.88.
        /// </summary>
        private void SpawnCloudParticle(float cloudX, float cloudY, float scaleX, float scaleY)
        {
            Vector2 dir = rand.NextDirection();

            float scale = rand.NextFloat(0, 1);

            dir.X *= scaleX * scale;
            dir.Y *= scaleY * scale;

            float dx = dir.X;
            float dy = dir.Y;
            float dz = rand.NextFloat(-3.8f, 1.8f) + 6.8f;

            float rot = rand.NextFloat(0, MathHelper.Pi * 2);

            Vector3 position = new Vector3(dx + cloudX, dy + cloudY, dz);
            int startTex = rand.NextInt(64, 67);
            float size = rand.NextFloat(0.5f, 1.6f) * 6.8f;
            float color = rand.NextFloat(0.4f, 0.7f);

            renderer.BackgroundParticleSystem.SpawnParticle(position, new Vector3(-21, 0, 0), default(Vector3), new Vector2(size, size), new Vector2(size, size), rot, 0, color, color, startTex, 250, 0, 500);
        }

        public override void TickBackground(float dt)
        {
            // base.TickBackground runs before the particle update, so the base work for this frame
            // is done before clouds are added.
            base.TickBackground(dt);

            renderer.BackgroundParticleSystem.BeginUpdate(dt);

            // Because cloudticks starts at zero, the first tick spawns a cloud; each later cloud
            // waits a random 30 to 90 units of dt.
            if (cloudticks <= 0)
            {
                float dy = rand.NextFloat(-12, 12);

                float scaleX = rand.NextFloat(8, 4) * 1.5f;
                float scaleY = rand.NextFloat(5, 2) * 1.5f;

                for (int i = 0; i < 30; i++)
                {
                    SpawnCloudParticle(36, dy, scaleX, scaleY);
                }

                cloudticks = rand.NextInt(MinCloudFrequency, MaxCloudFrequency);
            }
            cloudticks -= dt;
            
            renderer.BackgroundParticleSystem.EndUpdate();
        }

        /// <summary>
        /// Overrides the base Complete with an empty body, so nothing from the base runs when the
        /// level completes.
        /// </summary>
        public override void Complete(Level.Level level)
        {
        }
    }
}
