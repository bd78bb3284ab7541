using System;
using System.Collections.Generic;
using ProcyonPlatform.Math;

namespace DallaLio.Game
{
    public class Path
    {
        private const int NumSubdivisions = 20;

        private static List<Vector2> deCastelJauScratch1 = new List<Vector2>(NumSubdivisions);
        private static List<Vector2> deCastelJauScratch2 = new List<Vector2>(NumSubdivisions);

        /// <summary>
        /// For synchronization only
        /// </summary>
        public Vector2[] ControlPoints;
        Vector2[] vertices;
        public float[] TriggerDists;
        Vector2[] tangents;
        float[] totalLengths; // totalLength[t] = total length of path from 0 to t
        float[] tilts;

        public Vector2 Start { get { return vertices[0]; } }
        public Vector2 End { get { return vertices[vertices.Length - 1]; } }
        public float MaxPathTime { get { return vertices.Length - 1; } }

        #region Eventing
        bool triggered;
        int currentTrigger;

        public void Reset()
        {
            triggered = false;
            currentTrigger = 0;
        }

        public int TriggerCount()
        {
            return TriggerDists.Length;
        }

        /// <summary>
        /// Reading clears the flag, so each crossed trigger is reported once.
        /// </summary>
        public bool WasTriggered()
        {
            bool ret = triggered;
            triggered = false;
            return ret;
        }

        public float DistanceToTriggerDistance(float currentT, float dist)
        {
            return dist - DistanceAlongCurve(currentT);
        }

        public float DistanceToNextTrigger(float currentT)
        {
            // MaxValue means no trigger remains.
            if (currentTrigger >= TriggerDists.Length)
                return float.MaxValue;

            return DistanceToTriggerDistance(currentT, TriggerDists[currentTrigger]);
        }
        #endregion

        /// <summary>
        /// Vertices define the initial path from which the actual path is
        /// interpolated.  Each vertex should be approximately one screen
        /// width away from its neighbors, depending how much you want to
        /// curve the path
        /// </summary>
        /// <param name="vertices"></param>
        /// <param name="triggers"></param>
        public Path(Vector2[] vertices, float[] triggers)
        {
            SetData(vertices, triggers);
        }

        public void SetData(Vector2[] vertices, float[] triggers)
        {
            ControlPoints = vertices;
            // Each input segment becomes 16 sampled segments, so three control points give 33
            // vertices and MaxPathTime 32; t is measured in sample steps.
            int numVerts = 16 * (vertices.Length - 1) + 1;

            this.vertices = new Vector2[numVerts];
            tangents = new Vector2[numVerts];
            tilts = new float[numVerts];
            totalLengths = new float[numVerts];

            // The scratch lists are static, so concurrent SetData calls on different paths would
            // corrupt each other.
            deCastelJauScratch1.Clear();

            List<Vector2> deCastelJauPts = deCastelJauScratch1;
            List<Vector2> deCastelJauNextPts = deCastelJauScratch2;
            for (int i = 0; i < numVerts; ++i)
            {
                // param is between 0 and 1 going across the whole curve
                float param = (float)i / (numVerts - 1);
                deCastelJauPts.Clear();
                foreach (Vector2 v in vertices)
                    deCastelJauPts.Add(v);
                // De Castel Jau algorithm
                {
                    // Stops at two points so the final pair gives both the curve point and the
                    // tangent direction from one pass.
                    while (deCastelJauPts.Count > 2)
                    {
                        deCastelJauNextPts.Clear();
                        for (int j = 0; j < deCastelJauPts.Count - 1; ++j)
                            deCastelJauNextPts.Add(Vector2.Lerp(deCastelJauPts[j], deCastelJauPts[j + 1], param));
                        List<Vector2> swap = deCastelJauPts;
                        deCastelJauPts = deCastelJauNextPts;
                        deCastelJauNextPts = swap;
                    }
                    this.vertices[i] = Vector2.Lerp(deCastelJauPts[0], deCastelJauPts[1], param);
                    // Normalizing fails to give a direction when the last two points coincide,
                    // such as with repeated control points.
                    tangents[i] = Vector2.Normalize(deCastelJauPts[1] - deCastelJauPts[0]);
                }
            }

            // compute path lengths to allow for constant velocity movement
            {
                float d = 0.0f;
                for (int i = 0; i < this.vertices.Length - 1; ++i)
                {
                    totalLengths[i] = d;
                    d += Vector2.Distance(this.vertices[i + 1], this.vertices[i]);
                }
                // The last entry holds the full length; e.g. trigger 0.5 on a path 800 long
                // becomes distance 400.
                totalLengths[totalLengths.Length - 1] = d;

                // convert trigger dists between 0 and 1 into actual distances
                TriggerDists = new float[triggers.Length];
                for (int i = 0; i < triggers.Length; ++i)
                    TriggerDists[i] = triggers[i] * d;
            }

            // approximate tilt at each point for a "banking" affect by looking at the last and next tangent
            tilts[0] = 0.0f;
            tilts[tilts.Length - 1] = 0.0f;
            for (int i = 1; i < tilts.Length - 1; ++i)
            {
                Vector2 last = Vector2.Normalize(this.vertices[i] - this.vertices[i - 1]);
                Vector2 next = Vector2.Normalize(this.vertices[i + 1] - this.vertices[i]);

                float tilt;
                // The cross product of unit directions is the sine of the turn angle between
                // neighbouring segments, signed by turn direction and scaled by NumSubdivisions.
                Vector2.Cross(ref next, ref last, out tilt);
                tilts[i] = tilt * NumSubdivisions;
            }
        }

        /// <summary>
        /// Sums straight-line distance from t to the end over sampled segments; the fraction
        /// applies only to the first segment.
        /// </summary>
        public float DistanceFrom(float t)
        {
            int v = (int)System.Math.Floor(t);
            t -= v;
            float d = 0.0f;
            for (int i = v; i < vertices.Length - 1; ++i)
            {
                Vector2 a = Vector2.Lerp(vertices[i], vertices[i + 1], t);
                Vector2 b = vertices[i + 1];
                d += (b - a).Length();
                t = 0.0f;
            }
            return d;
        }

        /// <summary>
        /// Returns the T-value which is the given distance away from the end of our path.  This is used for episoding
        /// where after everything is done, the "player" object has to fly back off the screen, and we need to know
        /// what t-value to set so that it's returning
        /// </summary>
        /// <param name="distance"></param>
        /// <returns></returns>
        public float FindTAtDistanceFromEnd(float distance)
        {
            // loop backwards over each segment in the curve, looking for the one that contains the value d.
            for (int i = vertices.Length - 2; i >= 0; --i)
            {
                Vector2 A = vertices[i + 1];
                Vector2 B = vertices[i];
                Vector2 segmentVec = A - B;
                float segLen = segmentVec.Length();
                // Walks back from the end, subtracting whole segments until the remaining distance
                // falls inside one.
                if (segLen >= distance)
                {
                    // this is the segment that contains the desired distance
                    // solve for the value of R in:
                    // totalDistAlongSegment * R = distance
                    // then subtracting that from i + 1 to get the actual path parameter t
                    float R = (float)System.Math.Sqrt(distance * distance / Vector2.Dot(segmentVec, segmentVec));
                    return i + 1 - R;
                }
                else
                {
                    distance -= segLen;
                }
            }
            // Requests longer than the whole path clamp to the start.
            return 0.0f;
        }

        public float Move(float initialT, float speed, out Vector2 position)
        {
            Vector2 tangent;
            float tilt;
            return Move(initialT, speed, 0.0f, out position, out tangent, out tilt);
        }

        // given a path parameter, find the distance down the curve we are
        float DistanceAlongCurve(float t)
        {
            int lowIndex = (int)System.Math.Floor(t);
            // At the final vertex there is no next entry to interpolate toward.
            if (lowIndex == totalLengths.Length - 1)
                return totalLengths[lowIndex];

            float lowDist = totalLengths[lowIndex];
            float highDist = totalLengths[lowIndex + 1];

            float p = t - lowIndex; // percent toward the next vertex
            return DallaLio.Math.Interpolation.Linear(lowDist, highDist, p);
        }

        /// <summary>
        /// Move along the path from the initial t position.
        /// Returns the new t, position, tangent and tilt along the path
        /// </summary>
        /// <param name="initialT"></param>
        /// <param name="speed"></param>
        /// <param name="position"></param>
        /// <param name="tangent"></param>
        /// <param name="tilt"></param>
        /// <returns></returns>
        public float Move(float initialT, float speed, float sideOffset, out Vector2 position, out Vector2 tangent, out float tilt)
        {
            // Past the end, the result pins to the last vertex and returns MaxPathTime, so callers
            // can keep calling Move safely.
            if (initialT >= vertices.Length - 1)
            {
                position = vertices[vertices.Length - 1];
                tangent = tangents[vertices.Length - 1];
                Vector2 endNormal = ProcyonPlatform.Math.Vector2.Perp(tangent);
                position = position + sideOffset * endNormal;
                tilt = tilts[vertices.Length - 1];
                return vertices.Length - 1;
            }

            int idx = (int)System.Math.Floor(initialT);
            float perc = initialT - idx;
            Vector2 cur = vertices[idx];
            Vector2 next = vertices[idx + 1];

            // find T which is directly after the 'speed' amount has been traveled along
            // find current length
            float len = (next - cur).Length();
            // Zero-length segments make delT infinite here.
            float delT = speed / len;

            // Overshooting the segment recurses into the next one with the leftover speed, one
            // call per crossed segment.
            if (perc + delT > 1)
            {
                // move up to end of range and try again
                float remainingDist = (1 - perc) * len;
                return Move(idx + 1, speed - remainingDist, sideOffset, out position, out tangent, out tilt);
            }

            position = cur + (next - cur) * (perc + delT);
            tangent = Vector2.Normalize(tangents[idx] + (tangents[idx + 1] - tangents[idx]) * (perc + delT));
            Vector2 normal = ProcyonPlatform.Math.Vector2.Perp(tangent);
            position = position + sideOffset * normal;
            tilt = tilts[idx] + (tilts[idx + 1] - tilts[idx]) * (perc + delT);

            // see if this moves us past a render trigger marker
            float t = initialT + delT; // t after moving forward
            float d = DistanceAlongCurve(t);
            // At most one trigger advances per call, so a large step past several markers reports
            // them over later calls.
            if (currentTrigger < TriggerDists.Length && d >= TriggerDists[currentTrigger])
            {
                triggered = true;
                ++currentTrigger;
            }

            return t;
        }


    }
}
