using DallaLio.Game.Entities;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Hit points for the owner. Hits lower HitPoints as they land (on worker threads, so under a
    /// lock); the blow that takes them to zero or below is remembered, and the next ApplyDamage on
    /// the logic thread marks the owner Killed, pays out the points and kills it, once.
    /// HitPoints are not clamped, so an overkill leaves them negative.
    /// </summary>
    public class StandardDamageModel : Component
    {
        private readonly int points;
        private readonly float energy;
        private readonly int maxHitPoints;

        /// <summary>
        /// Damage each player has dealt; the kill's energy is shared out in these proportions.
        /// </summary>
        private float[] contributions = new float[2];
        private int lastPlayer;
        private bool killPending;
        private int desiredHitPoints;
        private bool hasDesiredHitPoints;

        public int HitPoints { get; private set; }

        public override void Reset()
        {
            HitPoints = maxHitPoints;
            contributions[0] = contributions[1] = 0;
            lastPlayer = 0;
            killPending = false;
        }

        /// <summary>
        /// Without an energy value the kill gives 1 energy, the value of a boss wing.
        /// </summary>
        public StandardDamageModel(ComponentEnemy e, int points, int hitPoints)
            : this(e, points, 1f, hitPoints)
        {
        }

        public StandardDamageModel(ComponentEnemy e, int points, float energy, int hitPoints) : base(e)
        {
            this.points = points;
            this.energy = energy;
            maxHitPoints = hitPoints;
            Reset();

            // Returns true only for the blow that destroys the owner; the level then leaves out
            // the hit sound, as the death makes its own.
            e.OnDealDamage += (playerIndex, amount, collisionIndex) =>
            {
                lock (this)
                {
                    // Amounts of zero or less are beam touches between damage ticks.
                    if (amount <= 0 || HitPoints <= 0)
                    {
                        return false;
                    }
                    int newHitPoints = HitPoints - amount;
                    // A desired value stops the first hit that would pass it, then is used up.
                    if (hasDesiredHitPoints && HitPoints > desiredHitPoints && newHitPoints < desiredHitPoints)
                    {
                        newHitPoints = desiredHitPoints;
                        hasDesiredHitPoints = false;
                    }
                    contributions[playerIndex] += HitPoints - newHitPoints;
                    lastPlayer = playerIndex;
                    HitPoints = newHitPoints;
                    if (HitPoints <= 0)
                    {
                        killPending = true;
                        return true;
                    }
                    return false;
                }
            };

            e.OnApplyDamage += (players) =>
            {
                if (!killPending)
                {
                    return;
                }
                killPending = false;
                // An enemy already dying (a self-destruct, say) earns nothing.
                if (Entity.KillCalled)
                {
                    return;
                }
                Entity.Killed = true;
                (players.Length == 1 ? players[0] : players[lastPlayer]).Statistics.Kills++;
                DealPoints();
                Entity.Kill();
            };

            e.OnGetPlayerEnergyContribution += (index) =>
            {
                return contributions[index];
            };
            e.OnSetPlayerEnergyContribution += (index, contribution) =>
            {
                contributions[index] = contribution;
            };
        }

        /// <summary>
        /// Pays the score to the player who dealt the last blow and shares the energy by damage
        /// dealt. Bosses call this at the end of each phase as well as on death.
        /// </summary>
        public void DealPoints()
        {
            Player[] players = Entity.Level.Players;
            // In a one-player game every hit belongs to that player.
            if (players.Length == 1)
            {
                players[0].GivePoints(points, energy);
                return;
            }
            float total = contributions[0] + contributions[1];
            for (int i = 0; i < players.Length; i++)
            {
                // With no damage recorded, the last player to hit takes all the energy.
                float share = total > 0 ? contributions[i] / total : (i == lastPlayer ? 1 : 0);
                players[i].GivePoints(i == lastPlayer ? points : 0, energy * share);
            }
        }

        /// <summary>
        /// Makes the next hit that would take HitPoints below hitPoints stop exactly there.
        /// </summary>
        public void SetDesiredHitPoints(int hitPoints)
        {
            lock (this)
            {
                desiredHitPoints = hitPoints;
                hasDesiredHitPoints = true;
            }
        }
    }
}
