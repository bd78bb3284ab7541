/*
 * Fires a short series of enemy bullets, either aimed at one player or along the enemy's forward
 * direction. A state machine idles in Nothing and switches to Firing when Fire is called. Each
 * Firing pass spawns at most one bullet and then either sleeps for the delay or returns to
 * Nothing.
 */
using System;
using DallaLio.Game.Entities;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    public class AimedBulletShot : Component
    {
        public bool Aimed { get; set; }

        readonly float BulletSpeed, MinFireDistance;
        private StateMachine machine;
        private int fireCount = 1, fireDelay;
        SmallRandom rand = new SmallRandom();
        int whichPlayer;

        public AimedBulletShot(ComponentEnemy e, float minFireDistance) : base(e)
        {
            MinFireDistance = minFireDistance;
            // Bullet speed is read from DifficultyManager once, at construction.
            BulletSpeed = DifficultyManager.AimedBulletSpeed;

            machine = new StateMachine(this, "Nothing");
            e.OnTick += dt => machine.Tick(dt);

            Reset();
        }

        [State]
        void Nothing(StateInfo info)
        {
            //nothing!
        }

        [State]
        void Firing(StateInfo info)
        {
            info.OnTick += (dt) =>
            {
                float angle = 0f;
                Positionable pos = Entity.GetFirstComponent<Positionable>();
                Vector3 fullPosition = pos.GetFullPosition();
                Vector2 shotOrigin = new Vector2(fullPosition.X, fullPosition.Y);
                // Aiming uses only the X and Y of both positions and turns the direction into an
                // angle with Atan2.
                if (Aimed)
                {
                    Player target = Entity.Level.Players[whichPlayer];
                    Vector2 targetPos = new Vector2(target.Position.X, target.Position.Y);
                    Vector2 aimVector = Vector2.Normalize(targetPos - shotOrigin);
                    angle = (float)System.Math.Atan2(aimVector.Y, aimVector.X);
                }
                else
                {
                    Vector2 forward = pos.Forward;
                    angle = (float)System.Math.Atan2(forward.Y, forward.X);
                }
                // Comparing squared lengths avoids a square root. A single player closer than
                // MinFireDistance suppresses this shot, but the pass still counts toward
                // fireCount.
                float square = MinFireDistance * MinFireDistance;
                bool farEnough = true;
                foreach (Player p in Entity.Level.Players)
                {
                    if ((p.Position - pos.Position3).LengthSquared() < square)
                    {
                        farEnough = false;
                        break;
                    }
                }
                if (farEnough)
                {
                    Entity.Level.SpawnEnemyBullet(Entity, new Vector3(shotOrigin, 0f), BulletSpeed, angle, 0.15f, ParticleIndex.PinkEnemyShotIndex);
                    Entity.Level.Play("AimedShot");
                }
                // For example, Fire(3, 20) gives three passes with two Sleep(20) calls between
                // them, then a return to Nothing.
                fireCount--;
                if (fireCount <= 0)
                {
                    machine.State = "Nothing";
                }
                else
                {
                    machine.Sleep(fireDelay);
                }
            };
        }

        public void Fire(int count, int delay)
        {
            // Picks the target with rand.NextInt over the player count.
            Fire(count, delay, rand.NextInt(Entity.Level.Players.Length));
        }

        public void Fire(int count, int delay, int whichPlayer)
        {
            // Calling Fire again overwrites any series that is still running.
            this.whichPlayer = whichPlayer;
            fireCount = count;
            fireDelay = delay;
            
            machine.State = "Firing";
        }

        public override void Reset()
        {
            Aimed = true;
            machine.Reset();
        }
    }
}
