using System.Collections.Generic;
using DallaLio.Link;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Level
{
    /// <summary>
    /// Short sprite flashes, such as a shot glancing off armour. Each flash takes a particle from
    /// the system, fades out over its lifetime and gives the particle back.
    /// </summary>
    public class FlashManager
    {
        private class Flash
        {
            public IParticle Particle;
            public float Life;
            public float Lifetime;
        }

        private IParticleSystem system;
        private List<Flash> flashes = new List<Flash>();

        public FlashManager(IParticleSystem system)
        {
            this.system = system;
        }

        /// <summary>
        /// Shows the sprite at position for lifetime ticks.
        /// </summary>
        public void MakeFlash(Vector3 position, int spriteIndex, int lifetime)
        {
            IParticle particle = system.GetParticle();
            particle.Position = position;
            particle.SpriteIndex = spriteIndex;
            particle.Rotation = 0;
            particle.Scale = 1;
            particle.Alpha = 1;
            flashes.Add(new Flash { Particle = particle, Life = lifetime, Lifetime = lifetime });
        }

        public void Tick(float dt)
        {
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                Flash flash = flashes[i];
                flash.Life -= dt;
                if (flash.Life <= 0)
                {
                    system.ReturnParticle(flash.Particle);
                    flashes.RemoveAt(i);
                }
                else
                {
                    flash.Particle.Alpha = flash.Life / flash.Lifetime;
                }
            }
        }
    }
}
