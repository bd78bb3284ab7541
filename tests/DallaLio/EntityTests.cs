/*
 * Builds small enemies from the game's real components and checks the rules they follow without a
 * running level. It covers registry and pooling through EntityManager under a GameDriver, and a
 * StandardDamageModel that pays its score once. It also covers a compound enemy that passes its
 * level down and ticks only its controlled child, and a lightning search that chains from the ship
 * through enemies in range. Part serves the last three tests; MakePlayer and MakeLevel supply just
 * enough of a player and a level for DealDamage, ApplyDamage and the lightning tester to run.
 */
using System.Runtime.Serialization;
using DallaLio;
using DallaLio.Game;
using DallaLio.Game.Components;
using DallaLio.Game.Enemies;
using DallaLio.Game.Entities;
using DallaLio.Game.Weapons;
using DallaLio.Link;
using DallaLio.Utility;
using Procyon.Tests.Procyon;
using ProcyonPlatform.Math;
using Xunit;
using GameLevel = DallaLio.Game.Level.Level;

namespace Procyon.Tests.DallaLio
{
    /// <summary>
    /// The entity registry, the damage model, compound enemies and the lightning search.
    /// Level and Player are far too heavy to build here (device, content, controllers), so the
    /// damage and lightning tests take them uninitialized and fill in only the members these
    /// paths read.
    /// </summary>
    public class EntityTests
    {
        /// <summary>
        /// An enemy with one collision sphere at center and a damage model; the damage test expects
        /// its kill to pay 100 score. Ticks counts OnTick calls so the compound test can see which
        /// child was ticked.
        /// </summary>
        class Part : ComponentEnemy
        {
            public int Ticks;

            public Part(Vector3 center, int hitPoints)
            {
                RegisterComponent(new Positionable(this));
                RegisterComponent(new CollisionController(this, new EnemyCollisionSphere(center, 1, 1, this)));
                RegisterComponent(new StandardDamageModel(this, 100, 0.5f, hitPoints));
                FinishRegistration();
                // The controller holds damage back until the first tick on screen.
                CollisionStructures[0].DamageMultiplier = 1;
                OnTick += dt => Ticks++;
            }

            public override bool IsSmallEnemy { get { return true; } }
            protected override void ResetInternal() { }
        }

        class Compound : CompoundComponentEnemy
        {
            public Part Free = new Part(new Vector3(), 10), Held = new Part(new Vector3(), 10);

            public Compound()
            {
                // Held is marked controlled before it is added, while Free stays uncontrolled; the
                // tick test relies on that difference.
                Held.Controlled = true;
                AddEnemy(Free);
                AddEnemy(Held);
            }

            public override bool IsSmallEnemy { get { return false; } }
            protected override void ResetInternal() { }
        }

        static Player MakePlayer(int index, Vector3 position)
        {
            // GetUninitializedObject skips Player's constructor, so every member the tested paths
            // read is set by hand below.
            var player = (Player)FormatterServices.GetUninitializedObject(typeof(Player));
            player.Statistics = new PlayerStatistics();
            player.Position = position;
            typeof(Player).GetProperty("Index").SetValue(player, index);
            // Lightning is built for this player with null as its second argument, and it is set
            // through reflection like Index.
            typeof(Player).GetProperty("Lightning").SetValue(player, new Lightning(player, null));
            // With a charge callback the player skips its own meters.
            player.OnAddPlayerCharge = (float energy, out float weapon, out float super) => { weapon = super = energy; };
            return player;
        }

        static GameLevel MakeLevel(params Player[] players)
        {
            // An uninitialized Level whose only filled member is Players, the array ApplyDamage is
            // given.
            var level = (GameLevel)FormatterServices.GetUninitializedObject(typeof(GameLevel));
            level.Players = players;
            return level;
        }

        [Fact]
        public void EntityManagerBuildsEntitiesByNameAndReusesPooledOnes()
        {
            // Over the real program's renderer and loader and the generated Content.
            using (new GameDriver())
            {
                IRenderer renderer = ProcyonContext.Renderer;
                ILoader loader = ProcyonContext.Loader;
                EntityManager.Initialize(renderer, loader);

                Assert.IsType<Kamikase>(EntityManager.Create<object>("Kamikase", renderer, loader));
                Assert.IsType<QuickTutorial>(EntityManager.Create<object>("QuickTutorial", renderer, loader));
                var gate = EntityManager.Create<Gate>("Gate", null, null);
                Assert.Equal(EntityType.Special, EntityManager.EntityClassification("Gate"));
                Assert.False(EntityManager.IsPooled("Gate"));
                // Level files store numbers as floats.
                EntityManager.SetProperty(gate, "Timeout", 120f);
                Assert.Equal(120, gate.Timeout);

                Assert.True(EntityManager.IsPooled("Kamikase"));
                // The pool hands out a Kamikase tagged with its pool name, which is the key
                // ReturnToPool takes it back under.
                var first = (IEnemy)EntityManager.GetPooled("Kamikase");
                Assert.Equal("Kamikase", first.PoolName);
                EntityManager.ReturnToPool(first.PoolName, first);
                // The returned instance is handed out once more; a second request then gets a
                // different object.
                Assert.Same(first, EntityManager.GetPooled("Kamikase"));
                Assert.NotSame(first, EntityManager.GetPooled("Kamikase"));
            }
        }

        [Fact]
        public void DamageModelKillsAtZeroAndPaysOnce()
        {
            // The multiplier is static, so it is cleared first for the score check below to see
            // exactly 100.
            Player.ClearMultiplier();
            Player player = MakePlayer(0, new Vector3());
            var part = new Part(new Vector3(), 50);
            part.Level = MakeLevel(player);

            // 50 hit points less 30 leaves 20, so DealDamage reports no kill and ApplyDamage calls
            // none.
            Assert.False(part.DealDamage(0, 30, 0));
            part.ApplyDamage(part.Level.Players);
            Assert.False(part.KillCalled);

            // Another 30 takes the remaining 20 below zero: DealDamage reports the kill, and
            // ApplyDamage kills the part and credits the player with 100 score and one kill.
            Assert.True(part.DealDamage(0, 30, 0));
            part.ApplyDamage(part.Level.Players);
            Assert.True(part.Killed);
            Assert.True(part.KillCalled);
            Assert.Equal(100, player.Score);
            Assert.Equal(1, player.Statistics.Kills);

            // A third hit on the dead part reports false and the score stays at 100.
            Assert.False(part.DealDamage(0, 30, 0));
            part.ApplyDamage(part.Level.Players);
            Assert.Equal(100, player.Score);
        }

        [Fact]
        public void CompoundEnemyCarriesItsChildren()
        {
            var compound = new Compound();
            GameLevel level = MakeLevel();
            compound.Level = level;
            // Setting the compound's level also sets the level of its children.
            Assert.Same(level, compound.Free.Level);

            // Only the controlled child is left to its parent by the level.
            compound.Free.Active = compound.Held.Active = true;
            compound.Tick(1);
            Assert.Equal(0, compound.Free.Ticks);
            Assert.Equal(1, compound.Held.Ticks);

            compound.Free.Kill();
            // Reset clears the killed child's kill and its level, while Held stays controlled.
            compound.Reset();
            Assert.False(compound.Free.KillCalled);
            Assert.Null(compound.Free.Level);
            Assert.True(compound.Held.Controlled);
        }

        [Fact]
        public void LightningStrikesOnlyTargetsInRange()
        {
            Player player = MakePlayer(0, new Vector3(-10, 0, 0));
            // 10 from the ship; 12 on from there; 16.1 from the ship and further from the rest;
            // 12 from the second hit but off screen.
            var near = new Part(new Vector3(0, 0, 0), 1000);
            var chained = new Part(new Vector3(12, 0, 0), 1000);
            // far is sqrt(8^2 + 14^2) = sqrt(260), about 16.1, from the ship at x = -10.
            var far = new Part(new Vector3(-18, 14, 0), 1000);
            var offscreen = new Part(new Vector3(24, 0, 0), 1000);
            var enemies = new OrderlessList<IEnemy>(4);
            // The parts are added in reverse of the expected hit order, so the order found comes
            // from the search and not from the list.
            foreach (var part in new[] { far, offscreen, chained, near })
            {
                part.Active = true;
                enemies.Add(part);
            }

            var tester = new LightningTester();
            player.Lightning.Active = true;
            // Lightning is switched on and started for player 0 before Test runs the search.
            tester.StartLightning(0);
            tester.Test(player, null, enemies, 1, 1);

            Assert.True(tester.NewTargets);
            Assert.True(player.Lightning.JustFired);
            // Hits come back in chain order, first near and then chained; far and offscreen are
            // not hit.
            Assert.Equal(new[] { near.CollisionStructures[0], chained.CollisionStructures[0] }, tester.FoundCollisions);
            // Only near's hit points are checked against Damage, while far and offscreen keep all
            // 1000.
            Assert.Equal(1000 - LightningTester.Damage, near.GetFirstComponent<StandardDamageModel>().HitPoints);
            Assert.Equal(1000, far.GetFirstComponent<StandardDamageModel>().HitPoints);
            Assert.Equal(1000, offscreen.GetFirstComponent<StandardDamageModel>().HitPoints);
        }
    }
}
