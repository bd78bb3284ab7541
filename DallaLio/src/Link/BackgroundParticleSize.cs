/*
 * Size presets for background particles: a default size plus presets for the title stars and the
 * level 3 stars.
 */
namespace DallaLio.Link
{
    public enum BackgroundParticleSize
    {
        Default,
        TitleStars,
        Level3Stars,
    }
}
