/*
 * Contract for a font that builds text objects for a given character count and scale and measures
 * widths for a string, a single character, or the widest run of a given length.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IFont
    {
        IText GetText(int numChars, float scale);
        float GetWidth(string s);
        float GetWidth(char c);
        float MaxWidth(int numChars);
        float SubScale { get; set; }

    }
}
