/*
 * Evaluates Bezier curves of degree two, three and five at a parameter t by weighting each control
 * point with its Bernstein term, a binomial coefficient times powers of t and 1 - t. The quintic
 * has two forms: a three-dimensional one that reads an array and a two-dimensional one that takes
 * separate points. The quintic tangent gives the derivative of the two-dimensional form. No method
 * clamps t, so values outside 0 to 1 extrapolate past the end points.
 */
using ProcyonPlatform;
using ProcyonPlatform.Math;

namespace DallaLio.Math
{
    public static class BezierCurve
    {
        public static Vector3 EvaluateQuadratic(Vector3 p0, Vector3 p1, Vector3 p2, float t)
        {
            float uInv = 1 - t;
            // At t = 0.5 the weights are 0.25, 0.5 and 0.25, giving the point halfway between p1
            // and the midpoint of p0 and p2.
            return (p0 * uInv * uInv + p1 * (2 * t * uInv) + p2 * t * t);
        }
        public static Vector3 EvaluateCubic(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float uInv = 1 - t;
            float tt = t * t;
            float ttt = tt * t;
            float uInvSq = uInv * uInv;
            float uInvCubed = uInv * uInvSq;
            return p0 * uInvCubed + p1 * (3f * uInvSq * t) + p2 * (3f * uInv * tt) + p3 * ttt;
        }
        public static Vector3 EvaluateQuintic(Vector3[] p, float t)
        {
            float uInv = 1 - t;

            float tt = t * t;
            float ttt = t * tt;
            float tttt = t * ttt;

            float uInvSq = uInv * uInv;
            float uInvPow4 = uInvSq * uInvSq;

            // The array must hold at least six points, and only p[0] to p[5] are read.
            return p[0] * uInv * uInvPow4 + (p[1] * 5f * t * uInvPow4) + (p[2] * 10f * tt * uInv * uInvSq) + (p[3] * 10f * ttt * uInvSq) + (p[4] * 5f * tttt * uInv) + (p[5] * tttt * t);
        }
        public static Vector2 EvaluateQuinticTangent(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, Vector2 p5, float t)
        {
            // A to E are the power-basis coefficients of the curve, A t^5 + B t^4 + C t^3 + D t^2
            // + E t + p0, so the return value differentiates that polynomial term by term.
            Vector2 A = p5 - 5 * p4 + 10 * p3 - 10 * p2 + 5 * p1 - p0;
            Vector2 B = 5 * p4 - 20 * p3 + 30 * p2 - 20 * p1 + 5 * p0;
            Vector2 C = 10 * p3 - 30 * p2 + 30 * p1 - 10 * p0;
            Vector2 D = 10 * p2 - 20 * p1 + 10 * p0;
            Vector2 E = 5 * p1 - 5 * p0;
    
            float tt = t * t;
            float ttt = tt * t;
            float tttt = t * ttt;
    
            return 5 * A * tttt + 4 * B * ttt + 3 * C * tt + 2 * D * t + E;
        }
        public static Vector2 EvaluateQuintic(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, Vector2 p5, float t)
        {
            float u = 1 - t;
            float tt = t * t;
            float ttt = t * tt;
            float tttt = t * ttt;
            float uu = u * u;
            float uuuu = uu * uu;
            return p0 * u * uuuu + (5f * t * p1 * uuuu) + (10f * tt * u * uu * p2) + (10f * ttt * uu * p3) + (5f * tttt * u * p4) + (tttt * t * p5);
        }
    }
}
