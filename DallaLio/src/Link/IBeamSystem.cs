/*
 * Contract for a beam manager that hands out beams and takes them back, and is updated each frame
 * with two spheres packed as Vector4 values.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IBeamSystem
    {
        void Update(Vector4 sphere1, Vector4 sphere2, float dt);
        IBeam GetBeam();
        void ReturnBeam(IBeam beam);
    }
}
