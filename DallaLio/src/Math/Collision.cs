/*
 * Collision tests between circles, spheres, rays and segments and the line and triangle trees of
 * enemy shapes. Each tree walk recurses from a node: it drops the node when the query cannot reach
 * its box, tests the node's own segments or triangles, then visits the children. The boolean tests
 * stop at the first touch. The ray and segment searches pass the nearest hit t down by ref, so
 * every later box is clipped to the best hit found so far. The public wrappers seed t with
 * float.MaxValue and turn a search that never lowered it into a miss.
 */
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Math
{
    /// <summary>
    /// Intersection tests for enemy collision shapes. Boxes in both trees are centre plus half
    /// extent. A line tree node holds its segments as vertex pairs (0-1, 2-3, ...); a collision
    /// tree node holds triangles as index triples into the shared vertex array. Every node of a
    /// tree is tested, not only the leaves. Misses report t = 1.
    /// </summary>
    public static class Collision
    {
        /// <summary>
        /// True when the circle touches the segment from a to b.
        /// </summary>
        public static bool CircleVsLine(ref Vector2 center, float radius, ref Vector2 a, ref Vector2 b)
        {
            // ab runs from a to b and ap from a to the centre; the closest point on the segment is
            // a + ab * s.
            float abX = b.X - a.X;
            float abY = b.Y - a.Y;
            float apX = center.X - a.X;
            float apY = center.Y - a.Y;

            // Projection of the centre onto the segment, clamped to its ends.
            float lengthSquared = abX * abX + abY * abY;
            float s = 0;
            // When a and b coincide the length is zero, so s stays 0 and the test measures the
            // distance to a instead of dividing by zero.
            if (lengthSquared > 0)
            {
                // With a = (0,0), b = (4,0) and centre (6,1), s = 24 / 16 = 1.5, clamped to 1, so
                // the closest point is b and the squared distance is 2² + 1² = 5.
                s = (apX * abX + apY * abY) / lengthSquared;
                s = s < 0 ? 0 : (s > 1 ? 1 : s);
            }

            // The offset from the closest point to the centre, compared squared so no square root
            // is needed; touching counts as a hit.
            float dx = apX - abX * s;
            float dy = apY - abY * s;
            return dx * dx + dy * dy <= radius * radius;
        }

        public static bool CircleVsLineTree(ref Vector2 center, float radius, LineTreeNode node)
        {
            if (node == null)
            {
                return false;
            }

            // The box is widened by the radius on each axis. Near a corner this can let a circle
            // through that misses the box, but the segment tests below still decide.
            if (System.Math.Abs(center.X - node.BoxCenter.X) > node.BoxExtent.X + radius ||
                System.Math.Abs(center.Y - node.BoxCenter.Y) > node.BoxExtent.Y + radius)
            {
                return false;
            }

            Vector2[] vertices = node.Vertices;
            if (vertices != null)
            {
                // Segments are consecutive pairs; an odd vertex at the end is skipped because i +
                // 1 must stay inside the array.
                for (int i = 0; i + 1 < vertices.Length; i += 2)
                {
                    if (CircleVsLine(ref center, radius, ref vertices[i], ref vertices[i + 1]))
                    {
                        return true;
                    }
                }
            }

            // The right subtree is searched only when the left one finds no touch.
            return CircleVsLineTree(ref center, radius, node.Left) || CircleVsLineTree(ref center, radius, node.Right);
        }

        /// <summary>
        /// Casts a ray from a through b. t is the nearest hit in units of b - a, so hits past b
        /// give t above 1.
        /// </summary>
        public static bool RayVsLineTree(ref Vector2 a, ref Vector2 b, LineTreeNode node, out float t)
        {
            // The direction is not normalised, so every t found is in units of b - a.
            Vector2 direction = b - a;
            t = float.MaxValue;
            RayVsLineNode(ref a, ref direction, node, ref t);
            if (t == float.MaxValue)
            {
                t = 1;
                return false;
            }
            return true;
        }

        private static void RayVsLineNode(ref Vector2 origin, ref Vector2 direction, LineTreeNode node, ref float nearest)
        {
            if (node == null)
            {
                return;
            }

            float tMin = 0;
            // Clipping to nearest skips any box the ray enters only beyond the best hit so far; on
            // the first call nearest is float.MaxValue, so the box is tested along the whole ray.
            float tMax = nearest;
            if (!Slab(origin.X, direction.X, node.BoxCenter.X - node.BoxExtent.X, node.BoxCenter.X + node.BoxExtent.X, ref tMin, ref tMax) ||
                !Slab(origin.Y, direction.Y, node.BoxCenter.Y - node.BoxExtent.Y, node.BoxCenter.Y + node.BoxExtent.Y, ref tMin, ref tMax))
            {
                return;
            }

            Vector2[] vertices = node.Vertices;
            if (vertices != null)
            {
                for (int i = 0; i + 1 < vertices.Length; i += 2)
                {
                    float ex = vertices[i + 1].X - vertices[i].X;
                    float ey = vertices[i + 1].Y - vertices[i].Y;
                    // The 2D cross product of the ray direction and the segment edge.
                    float denominator = direction.X * ey - direction.Y * ex;
                    // Parallel segments never count as a hit.
                    if (denominator == 0)
                    {
                        continue;
                    }

                    float wx = vertices[i].X - origin.X;
                    float wy = vertices[i].Y - origin.Y;
                    // Both parameters come from 2D cross products. With origin (0,0), direction
                    // (1,0) and segment (2,-1) to (2,1): ex = 0, ey = 2, denominator = 2, w =
                    // (2,-1), rayT = 4 / 2 = 2 and segmentT = 1 / 2 = 0.5, the segment's midpoint.
                    float rayT = (wx * ey - wy * ex) / denominator;
                    float segmentT = (wx * direction.Y - wy * direction.X) / denominator;
                    // rayT >= 0 drops hits behind the origin; rayT has no upper limit, which is
                    // how hits past b are found.
                    if (rayT >= 0 && segmentT >= 0 && segmentT <= 1 && rayT < nearest)
                    {
                        nearest = rayT;
                    }
                }
            }

            // Both children are always walked, since the nearer hit may lie in either; a hit found
            // on the left lowers nearest and so narrows the box test on the right.
            RayVsLineNode(ref origin, ref direction, node.Left, ref nearest);
            RayVsLineNode(ref origin, ref direction, node.Right, ref nearest);
        }

        public static bool SphereVsAABBTree(ref Vector3 center, float radius, CollisionTreeNode node)
        {
            if (node == null)
            {
                return false;
            }

            // Squared distance from the centre to the node's box.
            float distanceSquared = BoxDistance(center.X, node.BoxCenter.X, node.BoxExtent.X) +
                                    BoxDistance(center.Y, node.BoxCenter.Y, node.BoxExtent.Y) +
                                    BoxDistance(center.Z, node.BoxCenter.Z, node.BoxExtent.Z);
            float radiusSquared = radius * radius;
            // The sphere misses every triangle inside a box it does not reach, so the node and its
            // children are dropped.
            if (distanceSquared > radiusSquared)
            {
                return false;
            }

            int[] indices = node.Indices;
            Vector3[] vertices = node.Vertices;
            if (indices != null)
            {
                // Triangles are index triples; one or two leftover indices at the end are skipped.
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 closest = ClosestPointOnTriangle(center, vertices[indices[i]], vertices[indices[i + 1]], vertices[indices[i + 2]]);
                    if ((closest - center).LengthSquared() <= radiusSquared)
                    {
                        return true;
                    }
                }
            }

            return SphereVsAABBTree(ref center, radius, node.Left) || SphereVsAABBTree(ref center, radius, node.Right);
        }

        /// <summary>
        /// Tests the segment from a to b against the tree's triangles. t is the nearest hit as a
        /// fraction of the way from a to b.
        /// </summary>
        public static bool LineSegmentVsAABBTree(ref Vector3 a, ref Vector3 b, CollisionTreeNode node, out float t)
        {
            // Since direction is b - a, t = 0 is at a and t = 1 at b.
            Vector3 direction = b - a;
            t = float.MaxValue;
            SegmentVsNode(ref a, ref direction, node, ref t);
            if (t == float.MaxValue)
            {
                t = 1;
                return false;
            }
            return true;
        }

        private static void SegmentVsNode(ref Vector3 origin, ref Vector3 direction, CollisionTreeNode node, ref float nearest)
        {
            if (node == null)
            {
                return;
            }

            float tMin = 0;
            // Unlike the ray search, tMax never goes past 1, so boxes lying beyond b are skipped.
            float tMax = nearest < 1 ? nearest : 1;
            if (!Slab(origin.X, direction.X, node.BoxCenter.X - node.BoxExtent.X, node.BoxCenter.X + node.BoxExtent.X, ref tMin, ref tMax) ||
                !Slab(origin.Y, direction.Y, node.BoxCenter.Y - node.BoxExtent.Y, node.BoxCenter.Y + node.BoxExtent.Y, ref tMin, ref tMax) ||
                !Slab(origin.Z, direction.Z, node.BoxCenter.Z - node.BoxExtent.Z, node.BoxCenter.Z + node.BoxExtent.Z, ref tMin, ref tMax))
            {
                return;
            }

            int[] indices = node.Indices;
            Vector3[] vertices = node.Vertices;
            if (indices != null)
            {
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    float hit;
                    // SegmentVsTriangle reports only hits between a and b, so nearest stays within
                    // 0..1 once set.
                    if (SegmentVsTriangle(origin, direction, vertices[indices[i]], vertices[indices[i + 1]], vertices[indices[i + 2]], out hit) && hit < nearest)
                    {
                        nearest = hit;
                    }
                }
            }

            SegmentVsNode(ref origin, ref direction, node.Left, ref nearest);
            SegmentVsNode(ref origin, ref direction, node.Right, ref nearest);
        }

        /// <summary>
        /// t is where the segment from a to b first enters the sphere, 0 when a is already inside.
        /// </summary>
        public static bool SphereVsSegment(ref Vector3 center, float radius, ref Vector3 a, ref Vector3 b, out float t)
        {
            Vector3 d = b - a;
            Vector3 m = a - center;
            // c is the squared distance from a to the centre minus the squared radius; zero or
            // below means a is inside or on the sphere.
            float c = Dot(m, m) - radius * radius;
            if (c <= 0)
            {
                t = 0;
                return true;
            }

            float dd = Dot(d, d);
            float md = Dot(m, d);
            // The entry point solves |m + t d|² = r², that is dd t² + 2 md t + c = 0; this is the
            // quarter discriminant. A zero-length segment starting outside cannot enter, so dd ==
            // 0 is a miss.
            float discriminant = md * md - dd * c;
            if (dd == 0 || discriminant < 0)
            {
                t = 1;
                return false;
            }

            // The smaller root is the entry. With centre 0, radius 1, a = (-3,0,0) and b =
            // (3,0,0): c = 8, dd = 36, md = -18, discriminant 36, t = (18 - 6) / 36 = 1/3, the
            // point x = -1.
            t = (-md - (float)System.Math.Sqrt(discriminant)) / dd;
            // With a outside, both roots share a sign, so t < 0 means the sphere lies behind a; t
            // > 1 means it is entered only past b.
            if (t < 0 || t > 1)
            {
                t = 1;
                return false;
            }
            return true;
        }

        public static bool SphereVsSphere(ref Vector3 centerA, float radiusA, ref Vector3 centerB, float radiusB)
        {
            float dx = centerA.X - centerB.X;
            float dy = centerA.Y - centerB.Y;
            float dz = centerA.Z - centerB.Z;
            // Touching spheres, at exactly the sum of the radii, count as overlapping.
            float radii = radiusA + radiusB;
            return dx * dx + dy * dy + dz * dz <= radii * radii;
        }

        private static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        /// <summary>
        /// Squared distance from value to the interval center - extent .. center + extent.
        /// </summary>
        private static float BoxDistance(float value, float center, float extent)
        {
            // With value 5, centre 2 and extent 1 the value is 2 outside the interval, giving 4;
            // inside the interval gives 0.
            float outside = System.Math.Abs(value - center) - extent;
            return outside > 0 ? outside * outside : 0;
        }

        /// <summary>
        /// Narrows tMin..tMax to the part of origin + t * direction that lies between min and max
        /// on one axis; false when nothing is left.
        /// </summary>
        private static bool Slab(float origin, float direction, float min, float max, ref float tMin, ref float tMax)
        {
            // A ray parallel to this axis keeps its whole range when its origin lies between the
            // planes and loses all of it otherwise.
            if (direction == 0)
            {
                return origin >= min && origin <= max;
            }

            // Where the line crosses the min and max planes; they are swapped when the direction
            // is negative so t0 is the entry.
            float t0 = (min - origin) / direction;
            float t1 = (max - origin) / direction;
            if (t0 > t1)
            {
                float swap = t0;
                t0 = t1;
                t1 = swap;
            }
            if (t0 > tMin)
            {
                tMin = t0;
            }
            if (t1 < tMax)
            {
                tMax = t1;
            }
            // With origin 0, direction 2 and planes 1 and 3, t0 = 0.5 and t1 = 1.5; a range of
            // 0..1 becomes 0.5..1.
            return tMin <= tMax;
        }

        /// <summary>
        /// Both faces of the triangle count. t is in 0..1 along direction.
        /// </summary>
        private static bool SegmentVsTriangle(Vector3 origin, Vector3 direction, Vector3 v0, Vector3 v1, Vector3 v2, out float t)
        {
            t = 1;
            Vector3 edge1 = v1 - v0;
            Vector3 edge2 = v2 - v0;
            Vector3 p = Vector3.Cross(direction, edge2);
            // A zero determinant means the direction lies in the triangle's plane, which is a
            // miss. Either sign of the determinant is accepted, so both faces are hit.
            float determinant = Dot(edge1, p);
            if (determinant == 0)
            {
                return false;
            }

            float inverse = 1 / determinant;
            Vector3 s = origin - v0;
            // u and v are the hit's weights along edge1 and edge2; both must be at least 0 and sum
            // to at most 1 to land inside the triangle.
            float u = Dot(s, p) * inverse;
            if (u < 0 || u > 1)
            {
                return false;
            }

            Vector3 q = Vector3.Cross(s, edge1);
            float v = Dot(direction, q) * inverse;
            if (v < 0 || u + v > 1)
            {
                return false;
            }

            // The hit distance along direction, kept only between the segment's ends.
            float hit = Dot(edge2, q) * inverse;
            if (hit < 0 || hit > 1)
            {
                return false;
            }
            t = hit;
            return true;
        }

        private static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            // Works through the triangle's vertex, edge and face regions in turn.
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Dot(ab, ap);
            float d2 = Dot(ac, ap);
            // p lies beyond a on both edges' backs, so the vertex a is closest.
            if (d1 <= 0 && d2 <= 0)
            {
                return a;
            }

            Vector3 bp = p - b;
            float d3 = Dot(ab, bp);
            float d4 = Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3)
            {
                return b;
            }

            // vc, vb and va are scaled barycentric weights; a weight at or below zero with the
            // matching edge checks means p projects onto that edge's outside.
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                return a + ab * (d1 / (d1 - d3));
            }

            Vector3 cp = p - c;
            float d5 = Dot(ab, cp);
            float d6 = Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6)
            {
                return c;
            }

            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                return a + ac * (d2 / (d2 - d6));
            }

            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            }

            // Inside the face, the closest point is a plus the edge vectors weighted by vb and vc,
            // normalised by the sum of all three weights.
            float denominator = 1 / (va + vb + vc);
            return a + ab * (vb * denominator) + ac * (vc * denominator);
        }
    }
}
