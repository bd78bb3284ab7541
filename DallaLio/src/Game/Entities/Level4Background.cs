/*
 * Level-four lava background on TileBackground: seven terrain tiles lead into a single looping
 * tile, scrolled at 0.1 with camera distance 70. Each tick the base runs first. Then, whenever the
 * random 10 to 40 unit wait runs out, 15 dim cloud particles are scattered in a box around x = 30.
 */
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Game.Level;
using DallaLio.Utility;

namespace DallaLio.Game.Entities
{
    [Entity(EntityType.Background)]
    class Level4Background : TileBackground
    {
        private const float cloudScrollSpeed = 0.3f;
        private const float scrollSpeed = 0.5f;
        private const int MinCloudFrequency = 10;
        private const int MaxCloudFrequency = 40;
        private IRenderer renderer;
        private ILoader content;
        private float cloudticks;

        SmallRandom rand = new SmallRandom(487373);

        public Level4Background(IRenderer renderer, ILoader content)
            : base(renderer, content)
        {
            this.renderer = renderer;
            this.content = content;
        }

        protected override void SetupTiles()
        {
            SetScrollSpeed(0.1f);
            SetCameraDistance(70);
            SetMusic("Level4");

            Tile("Backgrounds/LavaTerrain1");
            Tile("Backgrounds/LavaTerrain2");
            Tile("Backgrounds/LavaTerrain3");
            Tile("Backgrounds/LavaTerrain4");
            Tile("Backgrounds/LavaTerrain5");
            Tile("Backgrounds/LavaTerrain6");
            Tile("Backgrounds/LavaTerrain7");            

            BeginLoop();

            Tile("Backgrounds/LavaTerrainLoop");

            EndLoop();
        }        

        /// <summary>
        /// Offsets are uniform in a box of half-size scaleX by scaleY rather than an ellipse. Depth
        /// lies between -8.8 and 1.8, size between 7.2 and 23.04, and color is scaled by 0.25 to
        /// land between 0.1 and 0.175.
        /// </summary>
        private void SpawnCloudParticle(float cloudX, float cloudY, float scaleX, float scaleY)
        {
            float dx = rand.NextFloat(-scaleX, scaleX);
            float dy = rand.NextFloat(-scaleY, scaleY);
            float dz = rand.NextFloat(-8.8f, 1.8f);

            float rot = rand.NextFloat(0, MathHelper.Pi * 2);

            Vector3 position = new Vector3(dx + cloudX, dy + cloudY, dz);
            int startTex = rand.NextInt(56, 59);
            float size = rand.NextFloat(0.5f, 1.6f) * 4.8f * 3;
            float color = rand.NextFloat(0.4f, 0.7f) * 0.25f;

            renderer.BackgroundParticleSystem.SpawnParticle(position, new Vector3(-18, 0, 0), default(Vector3), new Vector2(size, size), new Vector2(size, size), rot, 0, color, color, startTex, 250, 0, 500);
        }

        public override void TickBackground(float dt)
        {
            base.TickBackground(dt);

            renderer.BackgroundParticleSystem.BeginUpdate(dt);

            // cloudticks starts at zero, so the first tick spawns a cloud at a random height
            // between -9 and 9.
            if (cloudticks <= 0)
            {
                float dy = rand.NextFloat(-9, 9);

                float scaleX = rand.NextFloat(5, 2) * 2;
                float scaleY = rand.NextFloat(5, 2) * 2;

                for (int i = 0; i < 15; i++)
                {
                    SpawnCloudParticle(30, dy, scaleX, scaleY);
                }

                cloudticks = rand.NextInt(MinCloudFrequency, MaxCloudFrequency);
            }
            cloudticks -= dt;

            renderer.BackgroundParticleSystem.EndUpdate();
        }

        public override void Initialize(Level.Level level)
        {
            base.Initialize(level);
            // Resets the particle size after the base setup; Level3Background's Complete switches
            // it to Level3Stars.
            renderer.SetBackgroundParticleSize(BackgroundParticleSize.Default);
        }

        /// <summary>
        /// Empty override, so the base Complete does not run.
        /// </summary>
        public override void Complete(Level.Level level)
        {
        }
    }
}
