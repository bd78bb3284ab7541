/*
 * Draws one statistics row: a label right-aligned before the values, three value columns, and a
 * backing strip. StartTransition starts a stopwatch, which PrepareDraw reads to slide the row
 * toward X over the first second and fade the values in between 1250 and 1750 ms. The label,
 * backing and columns are all placed from X, Y and the column width worked out in the constructor.
 */
using DallaLio.Layers;
using DallaLio.Math;
using ProcyonPlatform.Math;
using System.Diagnostics;
using DallaLio.Link;

namespace DallaLio.UI
{
    class PlayerStatistic : MenuItem
    {
        public const float TextScale = 0.8f;
        private Text GetText(IFont f, string s)
        {
            return new Text(renderer, f, s.Length, 1.0f)
            {
                DisplayText = s,
                OriginX = OriginX.Left,
                OriginY = OriginY.Top,
                UseLayerLayout = false,
                Scale = MenuBase.MenuTextScale * TextScale,
                ShadowOffset = new Vector2(-0.01f, 0.01f)
            };
        }

        private SoftQuad back;
        private IRenderer renderer;
        private Text[] stats = new Text[3];
        private Text text;
        private float offset;
        private Vector4 normColor;
        private Text hilightText;
        /// <summary>
        /// Stopwatch.Start does nothing while the watch is already running, and the watch is never
        /// reset, so only the first call has an effect.
        /// </summary>
        public void StartTransition()
        {
            watch.Start();
        }

        /// <summary>
        /// Fixed x origin of the first value column; the label and backing are placed to its left.
        /// </summary>
        private float XModifier = -0.96153843f;
        private Stopwatch watch = new Stopwatch();
        private bool justOne = false;
        private float maxTextWidth;
        public PlayerStatistic(IRenderer renderer, ILoader content, IFont font, string label, string leftValue, string middleValue, string rightValue, int hilight, bool backing, bool justOne)
            : base(false)
        {
            this.renderer = renderer;
            this.justOne = justOne;
            // Column width: room for 14 digits and 3 commas at the row's text scale.
            offset = (font.GetWidth('0') * 14 + font.GetWidth(',') * 3) * MenuBase.MenuTextScale * TextScale;
            // font.MaxWidth(15) is scaled the same way and sizes the label area of the backing
            // strip.
            maxTextWidth = font.MaxWidth(15) * MenuBase.MenuTextScale * TextScale;
            text = GetText(font, label);
            text.Color = Colors.Header;
            stats[0] = GetText(font, leftValue);
            stats[1] = GetText(font, middleValue);
            stats[2] = GetText(font, rightValue);
            normColor = stats[0].Color;
            // A hilight outside 0 to 2, such as -1, colors no value and leaves hilightText null.
            if (hilight >= 0 && hilight < stats.Length)
                stats[hilight].Color = Colors.Selected;
            hilightText = (hilight >= 0 && hilight < stats.Length) ? stats[hilight] : null;
            
            // The backing covers one column when justOne is set, otherwise three, plus the label
            // area and two text heights of margin.
            back = new SoftQuad(renderer, content, (justOne ? offset : offset * 3) + maxTextWidth + text.Height * 2.0f, text.Height, 0.9f);
            back.UseLayerLayout = false;
            back.Color = new Vector4(0, 0, 0, (backing ? 0.2f : 0.0f));
            Brightness = 1;
        }

        public override void HandleInput(IController controller)
        {
        }

        public override bool TestMouse()
        {
            return false;
        }

        public override bool Hilight { get; set; }

        public override void PrepareDraw(Matrix transform)
        {
            float t = 0;
            float t2 = 0;
            // Before StartTransition, t and t2 stay 0, so the row is drawn at SmoothEnd(10, X, 0)
            // and the value colors are scaled by SmoothBoth(0).
            if (watch.IsRunning)
            {
                t = watch.ElapsedMilliseconds / 1000.0f;
                if (t > 1)
                    t = 1;
                // The second ramp starts 1250 ms in and lasts 500 ms: at 1500 ms, t is 1 and t2 is
                // 0.5 before easing.
                t2 = (watch.ElapsedMilliseconds - 1250) / 500.0f;
                if (t2 < 0)
                    t2 = 0;
                if (t2 > 1)
                    t2 = 1;
            }
            t2 = Interpolation.SmoothBoth(t2);
            float amt = Interpolation.SmoothEnd(10, X, t);

            back.Transform = transform;
            text.Transform = transform;
            text.Color = Colors.Header * new Vector4(Brightness, Brightness, Brightness, 1.0f);

            float xmod = XModifier;
            // With a single column, the label and backing shift right by one column width.
            if (justOne)
                xmod += offset;

            text.Position = new Vector2(xmod + amt - text.Width - text.Height * 2.0f, Y);
            back.Position = new Vector2(xmod + amt - maxTextWidth - text.Height * 2.0f, Y);

            stats[0].Position = new Vector2(XModifier + amt, Y);
            stats[1].Position = new Vector2(XModifier + amt + offset, Y);
            stats[2].Position = new Vector2(XModifier + amt + 2.0f * offset, Y);

            foreach (var s in stats)
            {
                s.Transform = transform;
                // The whole color, alpha included, is scaled by t2, so the values stay invisible
                // until 1250 ms. hilightText keeps its Selected color here.
                s.Color = (s == hilightText ? Colors.Selected : normColor) * t2;
                s.ShadowColor = new Vector4(0, 0, 0, t2 * 0.5f);
            }
        }

        public override float Width
        {
            // Reports only the label's width, not the value columns.
            get { return text.Width; }
        }

        public override float Height
        {
            get { return text.Height; }
        }

        public override float Brightness { get; set; }

        public override float X { get; set; }

        public override float Y { get; set; }

        public override void AddItem(MenuBase menu)
        {
            menu.AddElement(back);

            menu.AddElement(text);
            foreach (var s in stats)
                menu.AddElement(s);
        }

        public override void RemoveItem(MenuBase menu)
        {
            menu.RemoveElement(back);

            menu.RemoveElement(text);
            foreach (var s in stats)
                menu.RemoveElement(s);
        }
    }
}
