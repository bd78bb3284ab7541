/*
 * Checks the Collision routines against hand-built shapes whose answers can be worked out by hand:
 * circles against segments and a line tree, rays against that tree, spheres and segments against a
 * triangle tree, and spheres against segments and spheres. Each tree fixture is a root box with a
 * single child leaf, so a query has to pass the root's box and then reach the leaf's geometry.
 * Positions along a segment come back as t, in units of the segment's length, and are compared
 * with Near.
 */
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;
using Xunit;

namespace Procyon.Tests.DallaLio
{
    /// <summary>
    /// Hits and misses for each shape pair the game tests.
    /// </summary>
    public class CollisionTests
    {
        static void Near(float expected, float actual)
        {
            // Allows 1e-4 either way, since t comes from float arithmetic and an exact match could
            // fail on rounding.
            Assert.InRange(actual, expected - 1e-4f, expected + 1e-4f);
        }

        // A root box around one child that holds the vertical segment x = 1, y -1..1.
        static LineTreeNode LineTree()
        {
            // The leaf box has zero width in x because the segment it holds is vertical; the
            // root's extent 2 covers -2..2 on both axes.
            var leaf = new LineTreeNode { BoxCenter = new Vector2(1, 0), BoxExtent = new Vector2(0, 1), Vertices = new[] { new Vector2(1, -1), new Vector2(1, 1) } };
            var root = new LineTreeNode { BoxCenter = new Vector2(0, 0), BoxExtent = new Vector2(2, 2), Left = leaf };
            leaf.Parent = root;
            return root;
        }

        // A root box around one child that holds the square -1..1 in the plane z = 0 as two triangles.
        static CollisionTreeNode MeshTree()
        {
            var vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) };
            // The index list splits the square along the diagonal from vertex 0 to vertex 2, and
            // the leaf box is flat in z like the square.
            var leaf = new CollisionTreeNode { BoxCenter = Vector3.Zero, BoxExtent = new Vector3(1, 1, 0), Vertices = vertices, Indices = new[] { 0, 1, 2, 0, 2, 3 } };
            // The root holds no triangles of its own, so any hit has to come from the leaf.
            var root = new CollisionTreeNode { BoxCenter = Vector3.Zero, BoxExtent = new Vector3(1, 1, 1), Vertices = vertices, Indices = new int[0], Left = leaf };
            leaf.Parent = root;
            return root;
        }

        [Fact]
        public void CircleAgainstLineAndLineTree()
        {
            Vector2 a = new Vector2(0, 0), b = new Vector2(4, 0);
            Vector2 near = new Vector2(2, 0.9f), far = new Vector2(5.5f, 0), beyondEnd = new Vector2(4.5f, 0.5f);
            // near is 0.9 from the segment, under the radius 1, so it hits; far lies 1.5 past b,
            // so it misses.
            Assert.True(Collision.CircleVsLine(ref near, 1, ref a, ref b));
            Assert.False(Collision.CircleVsLine(ref far, 1, ref a, ref b));
            // beyondEnd is past b but only about 0.71 from it, so the endpoint still counts as a
            // hit.
            Assert.True(Collision.CircleVsLine(ref beyondEnd, 1, ref a, ref b));

            var tree = LineTree();
            Vector2 touching = new Vector2(0.5f, 0.5f), clear = new Vector2(0, 0), outside = new Vector2(1, 5);
            // touching is 0.5 from the line x = 1, under 0.6; clear is 1 away, over it.
            Assert.True(Collision.CircleVsLineTree(ref touching, 0.6f, tree));
            Assert.False(Collision.CircleVsLineTree(ref clear, 0.6f, tree));
            // outside is 4 above the segment's top end and outside the root box, so it misses.
            Assert.False(Collision.CircleVsLineTree(ref outside, 1, tree));
        }

        [Fact]
        public void RayAgainstLineTreeReportsDistanceInUnitsOfTheSegment()
        {
            var tree = LineTree();
            Vector2 a = new Vector2(-1, 0), b = new Vector2(0, 0);
            float t;
            // The hit lies past b, so t is above 1 and the caller counts it as a miss.
            Assert.True(Collision.RayVsLineTree(ref a, ref b, tree, out t));
            // The hit at x = 1 is 2 units from a and the segment is 1 long, so t = 2.
            Near(2, t);

            Vector2 c = new Vector2(-1, 3), d = new Vector2(0, 3);
            // The ray along y = 3 passes above the segment's y range -1..1; on this miss t is
            // expected to read 1.
            Assert.False(Collision.RayVsLineTree(ref c, ref d, tree, out t));
            Near(1, t);
        }

        [Fact]
        public void SphereAndSegmentAgainstMeshTree()
        {
            var tree = MeshTree();
            Vector3 above = new Vector3(0.5f, 0.5f, 0.5f), aside = new Vector3(3, 0, 0);
            // above is 0.5 from the plane z = 0, so radius 0.6 reaches a triangle and radius 0.4
            // does not.
            Assert.True(Collision.SphereVsAABBTree(ref above, 0.6f, tree));
            Assert.False(Collision.SphereVsAABBTree(ref above, 0.4f, tree));
            // aside is 2 from the square's nearest point (1, 0, 0), beyond radius 1.
            Assert.False(Collision.SphereVsAABBTree(ref aside, 1, tree));

            Vector3 a = new Vector3(0.5f, 0.5f, -1), b = new Vector3(0.5f, 0.5f, 1), c = new Vector3(0.5f, 0.5f, 3);
            float t;
            Assert.True(Collision.LineSegmentVsAABBTree(ref a, ref b, tree, out t));
            // The segment runs from z -1 to 1 and crosses z = 0 halfway, so t = 0.5; from b to c
            // it stays within z 1..3 and never reaches the square.
            Near(0.5f, t);
            Assert.False(Collision.LineSegmentVsAABBTree(ref b, ref c, tree, out t));
        }

        [Fact]
        public void SphereAgainstSegmentAndSphere()
        {
            Vector3 center = Vector3.Zero;
            Vector3 a = new Vector3(-2, 0, 0), b = new Vector3(2, 0, 0);
            float t;
            Assert.True(Collision.SphereVsSegment(ref center, 1, ref a, ref b, out t));
            // The segment is 4 long and enters the unit sphere at x = -1, 1 unit from a, so t =
            // 0.25.
            Near(0.25f, t);
            Vector3 c = new Vector3(-2, 2, 0), d = new Vector3(2, 2, 0);
            // This segment runs parallel at distance 2, beyond radius 1.
            Assert.False(Collision.SphereVsSegment(ref center, 1, ref c, ref d, out t));
            // A segment that starts inside the sphere reports t = 0.
            Assert.True(Collision.SphereVsSegment(ref center, 1, ref center, ref b, out t));
            Near(0, t);

            Vector3 touching = new Vector3(2, 0, 0), apart = new Vector3(2.1f, 0, 0);
            // Centers 2 apart with radii summing to 2 count as touching; at 2.1 apart they miss.
            Assert.True(Collision.SphereVsSphere(ref center, 1, ref touching, 1));
            Assert.False(Collision.SphereVsSphere(ref center, 1, ref apart, 1));
        }
    }
}
