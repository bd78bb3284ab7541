/*
 * Mixes timed and open-ended vibration requests for two controllers into one motor level per side
 * per player. Requests take records from a fixed pool and move them into an active list. Tick
 * advances every active record, keeps the strongest left and right value per player, sends those
 * values to the controllers and returns finished records to the pool. PauseAll freezes the records
 * and silences the motors, StopAll drops every record, and UnpauseAll lets Tick resume advancing
 * them.
 */
using DallaLio.Game;
using ProcyonPlatform.Math;
using System;
using System.Collections.Generic;
using DallaLio.Link;

namespace Procyon.Input
{
    public class Rumble : IRumble
    {
        /// <summary>
        /// Cap on simultaneous requests; once all of them are active, further Add calls are
        /// dropped.
        /// </summary>
        private const int MaxItems = 100;

        bool paused = false;

        /// <summary>
        /// Records only move between these two lists and are never discarded, so after construction
        /// the two lists together always hold MaxItems records.
        /// </summary>
        private List<RumbleItem> unusedPool = new List<RumbleItem>(MaxItems);
        private List<RumbleItem> usedPool = new List<RumbleItem>(MaxItems);

        public Rumble()
        {
            usedPool.Clear();
            unusedPool.Clear();

            for (int i = 0; i < MaxItems; ++i)
            {
                unusedPool.Add(new RumbleItem());
            }
        }

        /// <summary>
        /// Only sets the flag and zeroes the motors. Active records keep their elapsed time because
        /// Tick does not advance them while paused, and Tick keeps sending zero on every call
        /// meanwhile.
        /// </summary>
        public void PauseAll()
        {
            paused = true;

            PlayerInfo player1 = PlayerManager.Player1;
            PlayerInfo player2 = PlayerManager.Player2;

            if (player2 != null)
            {
                player2.Controller.SetVibration(0, 0);
            }

            if (player1 != null)
            {
                player1.Controller.SetVibration(0, 0);
            }
        }

        public void UnpauseAll()
        {
            paused = false;
        }

        /// <summary>
        /// Returns every active record to the free list, indefinite ones included, and then zeroes
        /// both controllers.
        /// </summary>
        public void StopAll()
        {
            RumbleItem item;

            while (usedPool.Count > 0)
            {
                item = usedPool[usedPool.Count - 1];

                usedPool.RemoveAt(usedPool.Count - 1);
                unusedPool.Add(item);
            }

            PlayerInfo player1 = PlayerManager.Player1;
            PlayerInfo player2 = PlayerManager.Player2;

            if (player2 != null)
            {
                player2.Controller.SetVibration(0, 0);
            }

            if (player1 != null)
            {
                player1.Controller.SetVibration(0, 0);
            }
        }

        /// <summary>
        /// Takes the last free record, moves it to the active list and clears its curve and timing
        /// so no values from an earlier use remain. The caller sets the duration. Returns null when
        /// the pool is empty.
        /// </summary>
        private RumbleItem GetUnused(int playerIndex)
        {
            if (unusedPool.Count > 0)
            {
                RumbleItem item = unusedPool[unusedPool.Count - 1];

                unusedPool.RemoveAt(unusedPool.Count - 1);
                usedPool.Add(item);

                item.tick = 0.0f;
                item.indefinite = false;
                item.leftA = item.leftB = item.leftC = item.rightA = item.rightB = item.rightC = 0.0f;
                item.playerIndex = playerIndex;

                return item;
            }

            return null;
        }


        /* IRumble */

        public IRumbleItem AddIndefinite(int playerIndex, float left, float right)
        {
            // Duration 1 together with the indefinite flag keeps the record at t = 1 for good. Its
            // squared and linear terms are zero, so it outputs left and right unchanged. Returns
            // null when the pool is full.
            RumbleItem item = GetUnused(playerIndex);

            if (item != null)
            {
                item.indefinite = true;
                item.duration = 1;
                item.leftC = left;
                item.rightC = right;
            }

            return item;
        }

        /// <summary>
        /// Clearing the flag lets Dead turn true once tick reaches the duration of 1. The record
        /// still outputs its level during the Tick in which that happens, and is freed at the end
        /// of it.
        /// </summary>
        public void RemoveIndefinite(IRumbleItem inItem)
        {
            if (inItem == null)
            {
                return;
            }

            RumbleItem item = (RumbleItem)inItem;
            item.indefinite = false;
        }

        /// <summary>
        /// Holds left and right unchanged for duration, counted in the same units as the dt passed
        /// to Tick.
        /// </summary>
        public void AddRumbleConstant(int playerIndex, float left, float right, int duration)
        {
            RumbleItem item = GetUnused(playerIndex);

            if (item != null)
            {
                item.leftC = left;
                item.rightC = right;
                item.duration = duration;
            }
        }

        /// <summary>
        /// Output is max times (1 - t squared), where t runs from 0 to 1 over duration. With
        /// leftMax 0.8 it gives 0.8 at the start, 0.6 halfway and 0 at the end.
        /// </summary>
        public void AddRumbleExp(int playerIndex, float leftMax, float rightMax, int duration)
        {
            RumbleItem item = GetUnused(playerIndex);

            if (item != null)
            {
                item.leftA = -leftMax;
                item.leftC = leftMax;
                item.rightA = -rightMax;
                item.rightC = rightMax;
                item.duration = duration;
            }
        }

        /// <summary>
        /// Output falls in a straight line as max times (1 - t). With leftMax 0.8 it gives 0.4
        /// halfway and 0 at the end.
        /// </summary>
        public void AddRumbleLinear(int playerIndex, float leftMax, float rightMax, int duration)
        {
            RumbleItem item = GetUnused(playerIndex);

            if (item != null)
            {
                item.leftB = -leftMax;
                item.leftC = leftMax;
                item.rightB = -rightMax;
                item.rightC = rightMax;
                item.duration = duration;
            }
        }

        /* Sys */

        float[] maxLefts = new float[2];
        /// <summary>
        /// Per-player peaks: index 0 is player 1 and index 1 is player 2. A record's playerIndex
        /// must be 0 or 1, or the indexing in Tick throws.
        /// </summary>
        float[] maxRights = new float[2];

        public void Tick(float dt)
        {
            // Reset on every call, so while paused or with no active records both players receive
            // zero.
            maxLefts[0] = maxLefts[1] = maxRights[0] = maxRights[1] = 0.0f;

            if (!paused)
            {
                int i = 0;

                // The index advances only when the record is kept, because RemoveAt shifts the
                // next record into slot i.
                while (i < usedPool.Count)
                {
                    RumbleItem item = usedPool[i];
                    float left;
                    float right;

                    item.Tick(out left, out right, dt);

                    // Overlapping requests combine by taking the strongest, not by adding: a 0.5
                    // and a 0.7 on the left give 0.7.
                    maxLefts[item.playerIndex] = Math.Max(maxLefts[item.playerIndex], left);
                    maxRights[item.playerIndex] = Math.Max(maxRights[item.playerIndex], right);

                    if (item.Dead)
                    {
                        usedPool.RemoveAt(i);
                        unusedPool.Add(item);
                    }
                    else
                    {
                        ++i;
                    }
                }
            }

            PlayerInfo player1 = PlayerManager.Player1;
            PlayerInfo player2 = PlayerManager.Player2;

            if (player1 != null)
            {
                player1.Controller.SetVibration(maxLefts[0], maxRights[0]);
            }

            if (player2 != null)
            {
                player2.Controller.SetVibration(maxLefts[1], maxRights[1]);
            }
        }

        /// <summary>
        /// One request, evaluated per side as A·t² + B·t + C, where t is the clamped fraction of
        /// the duration that has elapsed.
        /// </summary>
        private class RumbleItem : IRumbleItem
        {
            public float leftA, leftB, leftC, rightA, rightB, rightC;

            public bool indefinite;
            public int duration;
            public float tick;

            public int playerIndex;

            /// <summary>
            /// Replaces only the constant terms; any squared or linear terms already set stay as
            /// they are.
            /// </summary>
            public void ChangeValue(float left, float right)
            {
                leftC = left;
                rightC = right;
            }

            public bool Dead
            {
                // An indefinite record never dies however long it runs; any other record dies once
                // tick reaches duration.
                get { return tick >= duration && !indefinite; }
            }

            public void Tick(out float left, out float right, float dt)
            {
                tick += dt;

                // Clamping keeps t at most 1, so a finished curve rests at its end value and an
                // indefinite record stays at t = 1.
                if (tick > duration)
                {
                    tick = duration;
                }

                float t = tick / duration;
                float tSquared = t * t;

                left = leftA * tSquared + leftB * t + leftC;
                right = rightA * tSquared + rightB * t + rightC;

                // Each side is limited to the range 0 to 1 before mixing, so inputs above 1 and
                // negative curve values do not reach the controllers.
                left = MathHelper.Clamp(left, 0.0f, 1.0f);
                right = MathHelper.Clamp(right, 0.0f, 1.0f);
            }
        }
    }
}
