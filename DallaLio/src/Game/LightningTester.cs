using System.Collections.Generic;
using DallaLio.Game.Entities;
using DallaLio.Game.Weapons;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game
{
    /// <summary>
    /// Target search for the lightning weapon. While a player's lightning is active it strikes
    /// every StrikeTicks: starting at that player, each bolt jumps to the nearest enemy hit zone
    /// within Range of the previous point, on screen and not yet struck this time, up to
    /// Lightning.MaxBolts enemies. Every zone found takes damage, and NewTargets tells the level
    /// to rebuild its bolts from FoundCollisions and FoundCollisionPositions.
    /// </summary>
    public class LightningTester
    {
        public const int StrikeTicks = 20;
        public const float Range = 16f;
        public const int Damage = 400;

        private float strikeTimer;
        private List<IEnemy> struck = new List<IEnemy>(Lightning.MaxBolts);

        /// <summary>
        /// Both players' lightning is active; the level links the two ships with an extra bolt.
        /// </summary>
        public bool DualMode { get; private set; }

        public bool NewTargets { get; set; }

        /// <summary>
        /// Index of the player the bolts start from.
        /// </summary>
        public int Owner { get; private set; }

        public List<IEnemyCollision> FoundCollisions { get; private set; }
        public List<Vector2> FoundCollisionPositions { get; private set; }

        public LightningTester()
        {
            FoundCollisions = new List<IEnemyCollision>(Lightning.MaxBolts);
            FoundCollisionPositions = new List<Vector2>(Lightning.MaxBolts);
        }

        /// <summary>
        /// Called when a player's lightning comes on; the first strike follows at once.
        /// </summary>
        public void StartLightning(int player)
        {
            Owner = player;
            strikeTimer = 0;
        }

        /// <summary>
        /// player1 must be the player with index 0; player2 is null in a one-player game.
        /// </summary>
        public void Test(Player player1, Player player2, OrderlessList<IEnemy> enemies, float damageMultiplier, float dt)
        {
            bool active1 = player1.Lightning.Active;
            bool active2 = player2 != null && player2.Lightning.Active;
            player1.Lightning.JustFired = false;
            if (player2 != null)
            {
                player2.Lightning.JustFired = false;
            }
            DualMode = active1 && active2;
            if (!active1 && !active2)
            {
                return;
            }
            // When the owner's lightning ends first, the other player's carries on.
            if (Owner == 0 ? !active1 : !active2)
            {
                Owner = active1 ? 0 : 1;
            }

            strikeTimer -= dt;
            if (strikeTimer > 0)
            {
                return;
            }
            strikeTimer += StrikeTicks;

            Player owner = Owner == 0 ? player1 : player2;
            FindTargets(new Vector2(owner.Position.X, owner.Position.Y), enemies);

            for (int i = 0; i < FoundCollisions.Count; i++)
            {
                IEnemyCollision collision = FoundCollisions[i];
                int amount = (int)(Damage * damageMultiplier * collision.DamageMultiplier * collision.Owner.LightningMultiplier);
                collision.Owner.DealDamage(Owner, amount, collision.Identifier);
                owner.Statistics.LightningDamage += amount;
            }

            owner.Lightning.JustFired = true;
            NewTargets = true;
        }

        private void FindTargets(Vector2 from, OrderlessList<IEnemy> enemies)
        {
            FoundCollisions.Clear();
            FoundCollisionPositions.Clear();
            struck.Clear();

            while (FoundCollisions.Count < Lightning.MaxBolts)
            {
                IEnemyCollision best = null;
                Vector2 bestPosition = new Vector2();
                float bestDistance = Range * Range;
                for (int i = 0; i < enemies.Length; i++)
                {
                    IEnemy enemy = enemies[i];
                    if (!enemy.Active || enemy.KillCalled || struck.Contains(enemy))
                    {
                        continue;
                    }
                    foreach (IEnemyCollision collision in enemy.CollisionStructures)
                    {
                        if (!collision.Active || collision.DamageMultiplier <= 0)
                        {
                            continue;
                        }
                        Vector2 position = new Vector2(collision.TransformedCenter.X, collision.TransformedCenter.Y);
                        if (System.Math.Abs(position.X) > Level.Level.ViewExtentX || System.Math.Abs(position.Y) > Level.Level.ViewExtentY)
                        {
                            continue;
                        }
                        float distance = Vector2.DistanceSquared(from, position);
                        if (distance <= bestDistance)
                        {
                            best = collision;
                            bestPosition = position;
                            bestDistance = distance;
                        }
                    }
                }
                if (best == null)
                {
                    break;
                }
                FoundCollisions.Add(best);
                FoundCollisionPositions.Add(bestPosition);
                struck.Add(best.Owner);
                from = bestPosition;
            }
        }
    }
}
