using DallaLio.Link;

namespace DallaLio.UI.Briefings
{
    /// <summary>
    /// Stands in when a level gets no briefing: it shows nothing and is done from the start, so
    /// the loading screen fades out as soon as the level has loaded.
    /// </summary>
    class EmptyBriefing : BriefingBase
    {
        public EmptyBriefing(IRenderer renderer, ILoader content, IFont font)
            : base(renderer, content, font)
        {
            Skip();
        }
    }
}
