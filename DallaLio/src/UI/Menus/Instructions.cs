/*
 * Shows an eleven-page help screen. A "Page" pivot picks the page, and OnPageChanged swaps the
 * help text at once. A StateMachine animates two HelpBackgroundDisplay images so the page picture
 * fades in, crossfades between pages and fades out on leaving. The machine starts in WaitForLoad
 * and moves to FadeIn once the first background reports Loaded. It then sits in Waiting until
 * targetPage differs from currentPage, which starts Crossfade. TickInternal forces FadeOut during
 * a forward transition, and a darkening backdrop added here is removed again in CanExit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ProcyonPlatform;
using ProcyonPlatform.Math;

using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Layers;

namespace DallaLio.UI.Menus
{
    public class Instructions : MenuBase
    {
        /// <summary>
        /// Primary image showing currentPage; background2 is only made visible during a crossfade,
        /// to show the incoming page.
        /// </summary>
        private HelpBackgroundDisplay background;
        private HelpBackgroundDisplay background2;
        /// <summary>
        /// True only when this menu added the darkening backdrop itself, so CanExit removes only a
        /// backdrop this menu added.
        /// </summary>
        private bool removeBack;
        private MenuTitle helpText;
        /// <summary>
        /// Stays false until some page text has been set; TickInternal uses it to fill page 0 on
        /// the first tick.
        /// </summary>
        private bool texted = false;
        private StateMachine machine;
        /// <summary>
        /// currentPage is the page the primary image shows and targetPage is the page the pivot
        /// selected; they differ while a crossfade is pending or running.
        /// </summary>
        private int currentPage = 0;
        private int targetPage = 0;

        public Instructions(MenuBase parent, IRenderer renderer, ILoader content, IFont font, IController controller)
            : base(renderer, parent, font, controller, true)
        {
            this.controller = controller.GetLastMenuSelectController();

            SetButtonText("", null, "", null, "Back", MenuBackCallback);

            this.background = new HelpBackgroundDisplay(renderer, content);
            this.background2 = new HelpBackgroundDisplay(renderer, content);

            if (!LayerManager.Contains(typeof(DarkenMenuBackdrop)))
            {
                removeBack = true;
                MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Darken);
            }

            AddTitle("Instructions");
            // Placeholder of ten line breaks, replaced by OnPageChanged through ChangeText.
            helpText = AddTitle("\n\n\n\n\n\n\n\n\n\n", 1.0f, 0.8f);
            
            // Label indices match the switch cases in OnPageChanged and, through targetPage, the
            // background image index, so adding a page means keeping all three in step.
            AddPivot("Page", new string[]{
                "[01/11] Overview", "[02/11] Lives Count",
                "[03/11] Score & Multiplier", "[04/11] Super Charge Meter",
                "[05/11] Powerup Meter", "[06/11] Multiplayer Respawn Meter",
                "[07/11] Bullets", "[08/11] Beam", "[09/11] Shield",
                "[10/11] Lightning", "[11/11] Dual Lightning" },
                0, 2.0f, OnPageChanged, 0.7f, true);

            // The state names assigned in this class ("WaitForLoad", "FadeIn", "Waiting",
            // "Crossfade", "FadeOut") match the names of the [State] methods below.
            this.machine = new StateMachine(this, "WaitForLoad");

            // Both images start fully transparent so nothing shows before FadeIn.
            background.Color = Vector4.Zero;
            background2.Color = Vector4.Zero;
            AddElement(background);
            AddElement(background2);
        }

        private void OnPageChanged(int index)
        {
            // Only targetPage changes here; Waiting notices the difference and starts Crossfade,
            // so the image follows the text over the next 20 ticks.
            targetPage = index;
            texted = true;
            // Any index outside 0 to 10 leaves the text empty.
            string text = "";
            switch (index)
            {
                case 0: text = "The objective of Procyon is ultimately\nrather simple: blow up everything you can." +
                    "\nAlso important: not dying.\n\nWhenever an enemy or enemy attack\ntouches your ship, you'll explode." +
                    "\nWhen you run out of lives, it's game over!"; break;
                case 1: text = "Your lives counter tells you, as\nyou might expect, how many lives" + 
                    "\nyou currently have.\n\nWhen this counter reaches 0, you've\nlost!" +
                    "\n\nIn practice mode, the counter starts at\n0 and counts up with every life lost."; break;
                case 2: text = "The big number counter shows your current" +
                    "\nscore. Higher scores are your friend!" +
                    "\n\nAs you kill enemies, your score multiplier" +
                    "\nwill increase. Points from enemy kills will" +
                    "\nbe multiplied by this value when adding to" +
                    "\nyour score. This naturally ticks down towards," +
                    "\n\"x1\", so you have to keep killing enemies" +
                    "\nto keep the multiplier high!" +
                    "\n\nLosing a life will halve your multiplier.\n"; break;
                case 3: text = 
                    "As you kill enemies, the yellow super charge" + 
                    "\nmeter will fill up. When it becomes full," +
                    "\nyou can use the Lightning Attack (%LI%)!"; break;
                case 4: text =
                    "Around the back of your ship, you'll see your" +
                    "\npowerup meter. This displays how much" +
                    "\nshield and weapon power you have." +
                    "\nHolding the Powerup button (%PO%) will" +
                    "\ndrain this energy, but increase your" + 
                    "\nfirepower and provide you with energy" +
                    "\nshields." +
                    "\n\nYour weapon power recharges when not" + 
                    "\nin use.";break;
                case 5: text =
                    "In multiplayer, when one player dies, the" +
                    "\nrespawn meter will appear. As long as the" +
                    "\nother player survives until this meter refills," +
                    "\nno lives are lost." +
                    "\n\nHowever, if the remaining player dies while" +
                    "\nthis meter is still recharging, you both lose a" +
                    "\nlife."+
                    "\n\nOnce you run out of lives, the game is over!";break;
                case 6: text =
                    "The bullets (%BU%) were designed to spread a" +
                    "\nlarge amount of damage over a wide area."+
                    "\n\nFiring the power bullets (%BU% + %PO%)" +
                    "\nspreads an even larger amount of damage" +
                    "\nover an even wider area.";break;
                case 7: text =
                    "The beam (%BE%) focuses all of its" +
                    "\ndestructive energy onto a single target."+
                    "\nOnce you hit a target with the beam, it" +
                    "\nremains locked onto that target until either" +
                    "\nthe target dies, you stop firing, or you bend" +
                    "\nthe beam too far." +
                    "\n\nFiring the power beam (%BE% + %PO%)" +
                    "\ndrastically increases the beams damage" +
                    "\noutput.";break;
                case 8: text =
                    "When holding the powerup button (%PO%), in" +
                    "\naddition to the weapon overdrive, you" +
                    "\nalso gain an energy shield." +
                    "\n\nThis shield protects your ship against any" +
                    "\nenemy attacks (both enemy bullets and" +
                    "\nbeams)." +
                    "\n\nThe shield will not, however, protect you" +
                    "\nagainst collisions with enemy ships, so" +
                    "\nbe vigilant!";break;
                case 9: text =
                    "Once your yellow super charge meter is full," +
                    "\npressing the lightning button (%LI%)" +
                    "\nwill unleash the lightning attack, which will" +
                    "\nrapidly blast enemies with electricity." +
                    "\n\nWhile the lightning is firing, you are completely" +
                    "\ninvulnerable, even to collisions with enemy" +
                    "\nships. Use it wisely!\n";break;
                case 10: text =
                    "In multiplayer, if both players fire their" +
                "\nlightning at the same time (%LI%)," +
                "\nthe lightning attacks combine to form an" +
                "\neven more ridiculous damage-dealing" +
                "\nelectric storm!"; break;
            }
            this.helpText.ChangeText(text);
        }

        protected override bool CanExit(bool forceExit)
        {
            // The backdrop is removed when the base allows exit or the exit is forced, but the
            // base result is returned unchanged.
            bool ret = base.CanExit(forceExit);
            if (ret || forceExit)
            {
                if (removeBack)
                    MenuBackdrop.Remove();
            }
            return ret;
        }

        protected override void TickInternal(float dt)
        {             
            base.TickInternal(dt);

            // Fills page 0's text on the first tick if no page change has set any text yet.
            if (!texted)
            {
                OnPageChanged(0);
            }

            // During a forward transition any running state, including a crossfade, gives way to
            // FadeOut; the inner check assigns it only once rather than on every tick.
            if (transitioning && transitioningForward)
            {
                if (machine.State != "FadeOut")
                {
                    machine.State = "FadeOut";
                }
            }

            machine.Tick(dt);
        }
        
        [State]
        private void WaitForLoad(StateInfo info)
        {
            // Waits until the first background's content reports Loaded before any fade starts.
            info.AddTransition("FadeIn", () => background.Loaded);
        }

        [State]
        private void FadeIn(StateInfo info)
        {
            // Counts accumulated dt; FadeIn switches to Waiting once it reaches 20.
            float tick = 0;

            info.OnBegin = delegate
            {
                tick = 0;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;
                // The input to SmoothEnd runs from 0 at tick 0 to 1 at tick 20; for example, tick
                // 10 gives 0.5.
                float fadeIn = Math.Interpolation.SmoothEnd(tick / 20f);
                // Applied on every tick; currentPage only changes in Crossfade's OnEnd, so here it
                // is normally 0.
                background.Index = currentPage;
                background.Color = Vector4.One * fadeIn;
                if (tick >= 20)
                {
                    machine.State = "Waiting";
                }
            };
        }

        [State]
        private void Waiting(StateInfo info)
        {
            info.AddTransition("Crossfade", () => currentPage != targetPage);
        }

        [State]
        private void Crossfade(StateInfo info)
        {
            float tick = 0;
            // Holds the targetPage read at start, so a page change during the crossfade does not
            // alter the page committed in OnEnd; Waiting then sees the new difference and
            // crossfades again.
            int crossfadeTarget = 0;

            info.OnBegin = delegate
            {
                tick = 0;
                background2.Index = targetPage;
                crossfadeTarget = targetPage;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;
                // Over a 20-tick window the new image's input runs from 0 to 1 during ticks 0 to
                // 10, while the old image's input (tick - 10)/10 only reaches 0 at tick 10 and 1
                // at tick 20. At tick 15, for example, the old alpha is 1 - SmoothEnd(0.5).
                float newPageAlpha = Math.Interpolation.SmoothStart(tick / 10f);
                float oldPageAlpha = 1 - Math.Interpolation.SmoothEnd((tick - 10) / 10f);
                // The single-value Vector4 constructor sets all four components, so colour and
                // alpha scale together.
                background.Color = new Vector4(oldPageAlpha);
                background2.Color = new Vector4(newPageAlpha);
                if (tick >= 20)
                {
                    machine.State = "Waiting";
                }
            };

            info.OnEnd = delegate
            {
                // Commits the new page to the primary image at full opacity and hides background2,
                // so between crossfades only background shows the page, and currentPage catches up
                // with the target.
                background.Index = crossfadeTarget;
                background.Color = new Vector4(1, 1, 1, 1);
                currentPage = crossfadeTarget;
                background2.Color = new Vector4(0, 0, 0, 0);
            };
        }

        [State]
        private void FadeOut(StateInfo info)
        {
            float tick = 0;
            Vector4 initialColor = Vector4.Zero;
            Vector4 initialColor2 = Vector4.Zero;

            info.OnBegin = delegate
            {
                tick = 0;
                // Starting colours are kept so the fade-out scales down from wherever FadeIn or
                // Crossfade left each image.
                initialColor = background.Color;
                initialColor2 = background2.Color;
            };

            info.OnTick = delegate(float dt)
            {
                tick += dt;
                // end falls from 1 at tick 0 to 0 at tick 20; this state sets no next state, so
                // the machine stays in FadeOut.
                float end = 1 - Math.Interpolation.SmoothStart(tick / 20f);
                background.Color = initialColor * end;
                background2.Color = initialColor2 * end;
            };
        }
    }
}
