/*
 * Level-five interior background defined only by its tile sequence; TileBackground does the
 * scrolling and music, and this class adds no particles or per-tick work. SetupTiles lays out four
 * hall sections, each built around a loop that LoopBreakpoint splits into groups. The first three
 * sections end in a HallEnd, Tunnel, HallStart transition. The fourth ends in a closing stretch
 * into a column hall that loops single ColumnTest tiles, and the layout finishes with
 * RemoveAllAtEnd.
 */
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Game.Level;
using DallaLio.Utility;

namespace DallaLio.Game.Entities
{
    [Entity(EntityType.Background)]
    class Level5Background : TileBackground
    {
        private IRenderer renderer;
        private ILoader content;

        public Level5Background(IRenderer renderer, ILoader content)
            : base(renderer, content)
        {
            this.renderer = renderer;
            this.content = content;
        }

        protected override void SetupTiles()
        {
            // Camera distance 0, compared with 70 in Level4Background and 215 in
            // Level1BackgroundNew.
            SetScrollSpeed(0.5f);
            SetCameraDistance(0);
            SetMusic("Level5");

            /* Base */

            Tile("Backgrounds/Level5Back-Base");
            // Together with the call above, six plain base tiles lead into the first loop.
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");

            // First loop: five groups of four tiles, 20 in all, each starting with Variant4. Only
            // the second group differs, with Variant1 as its third tile.
            BeginLoop();

            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant1");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");

            EndLoop();

            /* Hall End */

            Tile("Backgrounds/Level5Back-HallEnd");
            // Transition between sections; the same HallEnd, Tunnel, HallStart trio follows each
            // of the first three loops.
            Tile("Backgrounds/Level5Back-Tunnel");
            Tile("Backgrounds/Level5Back-HallStart");
            
            /* Base */

            Tile("Backgrounds/Level5Back-Base");
            // Together with the call above, three base tiles separate the transition from the
            // second loop.
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");

            // Second loop: five groups of four, each led by Variant4. Group two mixes in Variant3
            // twice and group four once.
            BeginLoop();

            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Variant3");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant3");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant3");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");

            EndLoop();

            /* Hall End */

            Tile("Backgrounds/Level5Back-HallEnd");
            Tile("Backgrounds/Level5Back-Tunnel");
            Tile("Backgrounds/Level5Back-HallStart");

            /* Base */

            BeginLoop();

            // The third loop follows the transition directly, with no base run. Its five groups
            // have five tiles each, starting and ending with Variant4, so wherever two groups
            // meet, two Variant4 tiles stand side by side.
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant4");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Variant3");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant3");
            Tile("Backgrounds/Level5Back-Variant4");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant4");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant1");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant4");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant4");

            EndLoop();

            /* Hall End */

            Tile("Backgrounds/Level5Back-HallEnd");
            // Third transition, again followed by three base tiles before the last hall loop.
            Tile("Backgrounds/Level5Back-Tunnel");
            Tile("Backgrounds/Level5Back-HallStart");

            /* Base */

            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");

            // Fourth loop: six groups of four, 24 tiles. Group two carries one Variant1 and group
            // five carries two.
            BeginLoop();

            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant1");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Variant1");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant1");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Base");

            EndLoop();

            /* Hall End */
            
            Tile("Backgrounds/Level5Back-Variant4");
            // Closing stretch after the fourth loop: with the call above, two runs of Variant4,
            // Variant2, Base, Variant2, then a HallEnd with no Tunnel or HallStart after it.
            Tile("Backgrounds/Level5Back-Variant2");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant2");
            Tile("Backgrounds/Level5Back-Variant4");
            Tile("Backgrounds/Level5Back-Variant2");
            Tile("Backgrounds/Level5Back-Base");
            Tile("Backgrounds/Level5Back-Variant2");
            Tile("Backgrounds/Level5Back-HallEnd");

            /* Column Hall */

            Tile("Backgrounds/Level5Back-ColumnStart");

            // Column hall loop after the ColumnStart tile above: five single ColumnTest tiles,
            // each set off from the next by LoopBreakpoint.
            BeginLoop();

            Tile("Backgrounds/Level5Back-ColumnTest");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-ColumnTest");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-ColumnTest");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-ColumnTest");
            LoopBreakpoint();
            Tile("Backgrounds/Level5Back-ColumnTest");

            EndLoop();

            // RemoveAllAtEnd is the final call of the layout, placed after the column loop closes.
            RemoveAllAtEnd();
        }        
    }
}
