/*
 * Pools a fixed number of enemy beams, each pairing collision state with an optional graphics beam
 * from an IBeamSystem. Get pulls a beam from the unassigned pool under a lock, resets it, parks it
 * disarmed and moves it to the assigned list; callers then shape it through IEnemyBeam. ReturnBeam
 * only clears Active. The next Update hands the graphics beam back and returns the object to the
 * pool, while active beams push their changed settings to their graphics beams. Collides tests a
 * circle against every armed assigned beam, optionally skipping shieldable ones.
 */
namespace DallaLio.Game
{
    using System;
    using ProcyonPlatform.Math;
    using DallaLio.Link;
    using DallaLio.Math;
    using DallaLio.Utility;

    public class EnemyBeamManager
    {
        /// <summary>
        /// Setters for the endpoints and colours only store values and set a dirty flag; Update
        /// copies them to the graphics beam and the collision segment, so changes take effect at
        /// the next Update.
        /// </summary>
        class Beam : IEnemyBeam
        {
            ///
            /// IEnemyBeam required implementation
            ///

            public bool Active { get; set; }

            private Vector3 p0, p1;
            public Vector3 Start
            {
                get
                {
                    return p0;
                }
                set
                {
                    p0 = value;
                    controlPointsDirty = true;
                }
            }
            public Vector3 End
            {
                get
                {
                    return p1;
                }
                set
                {
                    p1 = value;
                    controlPointsDirty = true;
                }
            }
            public bool Shieldable { get; set; }
            public bool Armed { get; set; }
            public float JitterScale { get; set; }

            public float CoreInnerRadius { get; set; }
            public float CoreOuterRadius { get; set; }
            public float BloomInnerRadius { get; set; }
            public float BloomOuterRadius { get; set; }
            public float ThicknessScale { get; set; }

            /// <summary>
            /// Colours and brightness are kept separately and combined only when sent to the
            /// graphics beam.
            /// </summary>
            private Vector4 coreColor;
            public Vector4 CoreColor
            {
                get
                {
                    return coreColor;
                }
                set
                {
                    coreColor = value;
                    colorDirty = true;
                }
            }
            private Vector4 bloomColor;
            public Vector4 BloomColor
            {
                get
                {
                    return bloomColor;
                }
                set
                {
                    bloomColor = value;
                    colorDirty = true;
                }
            }
            private float brightness;
            public float Brightness
            {
                get
                {
                    return brightness;
                }
                set
                {
                    brightness = value;
                    colorDirty = true;
                }
            }

            /// <summary>
            /// Beam thickness for collision.
            /// </summary>
            private float collisionThickness;

            /// <summary>
            /// The beam we're actually drawing.
            /// </summary>
            public IBeam GraphicsBeam;

            /// <summary>
            /// If true, parameters were changed and we need to update the
            /// graphics beam.
            /// </summary>
            bool controlPointsDirty, colorDirty;

            SmallRandom rand = new SmallRandom();

            /// <summary>
            /// Radii are pushed on every call, and ThicknessScale gets fresh jitter each call:
            /// ThicknessScale 1 with JitterScale 0.1 draws 0.9 to 1.1. Colours are sent multiplied
            /// by brightness only when changed.
            /// </summary>
            public void Update()
            {
                if (GraphicsBeam != null)
                {
                    GraphicsBeam.CoreInnerRadius = CoreInnerRadius;
                    GraphicsBeam.CoreOuterRadius = CoreOuterRadius;
                    GraphicsBeam.BloomInnerRadius = BloomInnerRadius;
                    GraphicsBeam.BloomOuterRadius = BloomOuterRadius;
                    float jitter = rand.NextFloat(-JitterScale, JitterScale);
                    GraphicsBeam.ThicknessScale = ThicknessScale + jitter;

                    if (colorDirty)
                    {
                        colorDirty = false;
                        GraphicsBeam.CoreColor = coreColor * brightness;
                        GraphicsBeam.BloomColor = bloomColor * brightness;
                    }
                }
                // The collision segment is refreshed here even without a graphics beam, so
                // Collides uses the endpoints as of the last Update.
                if (controlPointsDirty)
                {
                    controlPointsDirty = false;
                    if (GraphicsBeam != null)
                    {
                        GraphicsBeam.SetControlPoints(p0, p1);
                    }

                    points[0].X = p0.X;
                    points[0].Y = p0.Y;
                    points[1].X = p1.X;
                    points[1].Y = p1.Y;
                }

                // Collision half-width uses the unjittered ThicknessScale times the mean core
                // radius: inner 0.2 and outer 0.4 at scale 1 give 0.3.
                collisionThickness = ThicknessScale * ((CoreInnerRadius + CoreOuterRadius) * 0.5f);
            }

            /// <summary>
            /// Two dimensional line drawn between the points.
            /// </summary>
            Vector2[] points = new Vector2[2];

            /// <summary>
            /// Works in the XY plane only. When the other circle is smaller than this one, the
            /// circle is tested against the segment widened by its radius. Otherwise this circle is
            /// compared with the other circle in coordinates along and across the beam.
            /// </summary>
            public bool Collides(ref Vector3 center, float radius, ref Vector3 otherCenter, float otherRad)
            {
                Vector2 xyCenter = new Vector2();

                xyCenter.X = center.X;
                xyCenter.Y = center.Y;

                // The shorter manager overload passes an other radius of 0, so any positive radius
                // takes this branch.
                if (otherRad < radius)
                { // we're the "big one"
                    float thickness = collisionThickness + radius;
                    if (Collision.CircleVsLine(ref xyCenter, thickness, ref points[0], ref points[1]))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                { // the other is the "big one"
                    Vector2 otherXY = new Vector2();
                    Vector2 xyDistVec = new Vector2(), otherDistVec = new Vector2();
                    Vector2 line = new Vector2(), normal = new Vector2();

                    otherXY.X = otherCenter.X;
                    otherXY.Y = otherCenter.Y;

                    // figure out line parameters
                    Vector2.Subtract(ref points[1], ref points[0], out line);
                    Vector2.Normalize(ref line, out line);

                    // normal to line
                    normal.X = -line.Y;
                    normal.Y = line.X;

                    // twiddle
                    Vector2.Subtract(ref xyCenter, ref points[0], out xyCenter);
                    Vector2.Subtract(ref otherXY, ref points[0], out otherXY);
                    // Coordinates relative to the start point: X is distance along the beam, Y is
                    // signed distance across it.
                    Vector2.Dot(ref xyCenter, ref line, out xyDistVec.X);
                    Vector2.Dot(ref xyCenter, ref normal, out xyDistVec.Y);
                    Vector2.Dot(ref otherXY, ref line, out otherDistVec.X);
                    Vector2.Dot(ref otherXY, ref normal, out otherDistVec.Y);

                    // hit receding tip?
                    if (xyDistVec.X + radius < 0)
                        return false;

                    // calculate endpoints of swept player segment
                    float sweptMaxPY = Math.Min(xyDistVec.Y + radius, collisionThickness);
                    // This circle's extent across the beam, clipped to the beam's half-width band;
                    // an empty result means it does not reach the band.
                    float sweptMinPY = Math.Max(xyDistVec.Y - radius, -collisionThickness);

                    // no new overlap
                    if (sweptMinPY > sweptMaxPY)
                        return false;

                    // evaluate against unswept player segment
                    float unsweptMaxPY = Math.Min(otherDistVec.Y + otherRad, collisionThickness);
                    // Same clipping for the other circle; any part of this circle's clipped span
                    // lying outside the other's counts as a hit.
                    float unsweptMinPY = Math.Max(otherDistVec.Y - otherRad, -collisionThickness);

                    // swept segment reaches past the unswept one
                    if (sweptMinPY < unsweptMinPY || sweptMaxPY > unsweptMaxPY)
                        return true;

                    // are we inside the radius of the player while sweeping?
                    float radDifference = otherRad - radius;
                    Vector2 centerOffset = new Vector2();
                    Vector2.Subtract(ref xyDistVec, ref otherDistVec, out centerOffset);
                    // Last case: this circle lies behind the other along the beam and its center
                    // is farther from the other's than the difference of their radii.
                    if (xyDistVec.X < otherDistVec.X && centerOffset.LengthSquared() > radDifference * radDifference)
                        return true;

                    // no hit
                    return false;
                }
            }
        }

        /// <summary>
        /// List of beams we're using.
        /// </summary>
        OrderlessList<Beam> assignedBeams;
        /// <summary>
        /// List of beams we're not using.
        /// </summary>
        OrderlessList<Beam> unassignedBeams;
        IBeamSystem system;

        /// <summary>
        /// Allocates all maxBeams objects up front; both lists are sized to hold every beam.
        /// </summary>
        public EnemyBeamManager(IBeamSystem system, int maxBeams)
        {
            this.system = system;

            // Create beam object pool
            assignedBeams = new OrderlessList<Beam>(maxBeams);
            unassignedBeams = new OrderlessList<Beam>(maxBeams);
            for (int i = 0; i < maxBeams; i++)
            {
                unassignedBeams.Add(new Beam());
            }
        }

        /// <summary>
        /// Resets only the fields listed here. Endpoints are parked at 1000 on every axis and Armed
        /// is false, so the beam cannot collide until the caller arms it. Setting Start, End and
        /// Brightness marks it dirty, so the next Update pushes points and colours.
        /// </summary>
        private Beam Get()
        {
            Beam retVal;
            lock (this)
            {
                retVal = unassignedBeams.PullOne();
                retVal.Shieldable = false;
                retVal.Active = true;
                retVal.JitterScale = 0;
                if (system != null)
                {
                    retVal.GraphicsBeam = system.GetBeam();
                    retVal.GraphicsBeam.BloomColor = new Vector4(0, 0, 0, 0);
                    retVal.GraphicsBeam.BloomInnerRadius = 0;
                    retVal.GraphicsBeam.BloomOuterRadius = 0;
                    retVal.GraphicsBeam.CoreColor = new Vector4(0, 0, 0, 0);
                    retVal.GraphicsBeam.SetControlPoints(new Vector3(1000, 1000, 1000f), new Vector3(1000, 1000, 1000f));
                }
                retVal.Start = new Vector3(1000, 1000, 1000f);
                retVal.End = new Vector3(1000, 1000, 1000f);
                retVal.ThicknessScale = 1;
                retVal.Brightness = 1;
                retVal.Armed = false;
                assignedBeams.Add(retVal);
            }
            return retVal;
        }

        /// <summary>
        /// Spawn a straight beam.
        /// </summary>
        /// <returns>An IEnemyBeam interface so the beam can be customized.</returns>
        public IEnemyBeam GetStraightBeam()
        {
            return Get();
        }
        /// <summary>
        /// The beam stays in the assigned list until the next Update, so Collides still sees it
        /// while it is Armed.
        /// </summary>
        public void ReturnBeam(IEnemyBeam b)
        {
            ((Beam)b).Active = false;
        }

        public bool Collides(ref Vector3 center, float radius, bool shielded)
        {
            Vector3 dummy = new Vector3();
            return Collides(ref center, radius, shielded, ref dummy, 0);
        }

        /// <summary>
        /// Shielded callers skip only beams marked Shieldable; returns on the first armed beam that
        /// hits.
        /// </summary>
        public bool Collides(
            ref Vector3 center, 
            float radius, 
            bool shielded,
            ref Vector3 otherPlayerPos,
            float otherPlayerRad)
        {
            for (int i = 0; i < assignedBeams.Length; i++)
            {
                if (!shielded || !assignedBeams[i].Shieldable)
                {
                    if (assignedBeams[i].Armed &&
                        assignedBeams[i].Collides(
                            ref center, radius, 
                            ref otherPlayerPos, otherPlayerRad))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Updates beams and returns inactive ones to-pool.
        /// </summary>
        public void Update()
        {
            // Walks the assigned list; an inactive beam is removed, its graphics beam is returned
            // to the system and cleared, and the object is added back to the free pool.
            for (int i = 0; i < assignedBeams.Length; i++)
            {
                if (assignedBeams[i].Active)
                {
                    assignedBeams[i].Update();
                }
                else
                {
                    // Unassign
                    Beam b = assignedBeams[i];
                    assignedBeams.Remove(i);

                    // Back to graphics pool
                    if (system != null)
                    {
                        system.ReturnBeam(b.GraphicsBeam);
                    }
                    b.GraphicsBeam = null;

                    // Back to our own pool
                    unassignedBeams.Add(b);

                    // Redo current index
                    i--;
                }
            }
        }
    }
}
