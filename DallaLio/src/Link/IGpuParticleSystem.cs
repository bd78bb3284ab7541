/*
 * Contract for a GPU particle system. It can be stepped through ManualTick or through a
 * BeginUpdate and EndUpdate pair, and it spawns particles from a full set of motion, size,
 * rotation, alpha, texture and lifetime settings.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IGpuParticleSystem
    {
        /// <summary>
        /// BackgroundDepth has both a getter and a setter, so callers can change it while the
        /// system is running.
        /// </summary>
        float BackgroundDepth { get; set; }
        void ManualTick(float dt);
        void BeginUpdate(float dt);
        void EndUpdate();
        /// <summary>
        /// All four SpawnParticle overloads share these thirteen leading parameters. The later
        /// overloads add tickOffset, orient3D, or both, in that order.
        /// </summary>
        void SpawnParticle(Vector3 position, Vector3 velocity, Vector3 acceleration, Vector2 initialSize, Vector2 finalSize, float initialRotation, float rotationVelocity, float initialAlpha, float finalAlpha, int textureIndex, int lifetime, int alphaFadeStartTick, int textureFrameDuration);
        void SpawnParticle(Vector3 position, Vector3 velocity, Vector3 acceleration, Vector2 initialSize, Vector2 finalSize, float initialRotation, float rotationVelocity, float initialAlpha, float finalAlpha, int textureIndex, int lifetime, int alphaFadeStartTick, int textureFrameDuration, float tickOffset);
        void SpawnParticle(Vector3 position, Vector3 velocity, Vector3 acceleration, Vector2 initialSize, Vector2 finalSize, float initialRotation, float rotationVelocity, float initialAlpha, float finalAlpha, int textureIndex, int lifetime, int alphaFadeStartTick, int textureFrameDuration, bool orient3D);
        void SpawnParticle(Vector3 position, Vector3 velocity, Vector3 acceleration, Vector2 initialSize, Vector2 finalSize, float initialRotation, float rotationVelocity, float initialAlpha, float finalAlpha, int textureIndex, int lifetime, int alphaFadeStartTick, int textureFrameDuration, float tickOffset, bool orient3D);
    }
}
