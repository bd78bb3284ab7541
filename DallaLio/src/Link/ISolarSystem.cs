/*
 * Solar system scene with visibility and brightness controls, plus read-only gate and target
 * planet positions and the target planet's radius. Tick advances it using the camera and elapsed
 * time.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface ISolarSystem
    {
        float GateMinBrightness { get; set; }
        bool Visible { get; set; }
        bool SystemVisible { get; set; }
        float SkyBrightness { get; set; }
        float Brightness { get; set; }

        Vector3 GatePosition { get; }
        Vector3 TargetPlanetPosition { get; }
        float TargetPlanetRadius { get; }
        float TargetOrbitBrightness { get; set; }
        void Tick(Camera camera, float dt);
    }
}
