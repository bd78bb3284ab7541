using ProcyonPlatform.Math;

namespace DallaLio.Math
{
    /// <summary>
    /// A bounding or collision sphere.
    /// </summary>
    public struct Sphere
    {
        public Vector3 Center;
        public float Radius;

        public Sphere(Vector3 center, float radius)
        {
            Center = center;
            Radius = radius;
        }
    }
}
