/*
 * Turns a heading toward a target using a limited turn acceleration. Update refreshes the cached
 * target from time to time and runs down an engagement timer; when the timer runs out, it holds
 * the heading recorded at that moment. Since this is a struct, only the instance Update is called
 * on keeps the changes.
 */
using System;
using ProcyonPlatform.Math;

namespace DallaLio.Game
{
    public struct SeekState
    {
        private float reacquireTime;
        private bool seeking;
        private float turnRate;
        private Vector2 targetPos;
        private float disengageAngle;
        private float disengageTimer;

        public void Reset(int maxDisengageTime)
        {
            seeking = true;
            // Zero makes the next Update take a fresh target at once.
            reacquireTime = 0.0f;
            turnRate = 0.0f;
            disengageTimer = maxDisengageTime;
        }

        public void Disengage(Vector2 myForward)
        {
            disengageAngle = (float)System.Math.Atan2(myForward.Y, myForward.X);
            seeking = false;
        }

        public void Update(
            Vector2 myPos,
            ref Vector2 myForward,
            Vector2 targetPosIn,
            float turnAccel,
            float maxTurnRate,
            int reacquireTicks,
            float disengageDistance,
            int disengageTicks,
            float dt)
        {
            reacquireTime -= dt;
            // The target is refreshed, and the countdown restarts at reacquireTicks, when the
            // timer expires or the cached point is within one unit.
            if (reacquireTime <= 0.0f || Vector2.DistanceSquared(myPos, targetPos) < 1.0f)
            {
                reacquireTime = reacquireTicks;
                targetPos = targetPosIn;
            }

            // compute target angle based on target position
            float targetAngle = (float)System.Math.Atan2(targetPos.Y - myPos.Y, targetPos.X - myPos.X);

            // if engaging, tick the timer
            if (seeking)
            {
                disengageTimer -= dt;
                if (disengageTimer <= 0.0f)
                    Disengage(myForward);
                // Being within disengageDistance caps the remaining time at disengageTicks, so a
                // close target can only shorten the chase.
                if (Vector2.DistanceSquared(myPos, targetPos) < disengageDistance * disengageDistance)
                    disengageTimer = System.Math.Min((float)disengageTicks, disengageTimer);
            }

            if (!seeking)
                targetAngle = disengageAngle;

            float curAngle = (float)System.Math.Atan2(myForward.Y, myForward.X);
            float deltaAngle = MathHelper.WrapAngle(targetAngle - curAngle);

            // Only the sign of the error is used, and turnRate carries over between calls, so
            // overshooting slows the turn before it reverses; with turnAccel 2 and dt 0.5, each
            // call moves turnRate by 1.
            turnAccel = System.Math.Sign(deltaAngle) * turnAccel;

            // integrate acceleration
            turnRate += turnAccel * dt;

            // cap turn rate
            if (turnRate > maxTurnRate)
                turnRate = maxTurnRate;
            if (turnRate < -maxTurnRate)
                turnRate = -maxTurnRate;

            curAngle += turnRate * dt;

            // Rebuilt as a unit vector, so the length of the incoming forward is discarded.
            myForward = Vector2.Rotate(new Vector2(1.0f, 0.0f), curAngle);
        }
    }
}
