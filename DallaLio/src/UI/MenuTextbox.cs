/*
 * Gathers typed characters into Name through a platform text-input handler and shows them with a
 * blinking cursor over a three-quad background. The KeyPress callback set up in the constructor is
 * the only place that edits Name after construction. Each PrepareDraw rebuilds the shown string
 * from Name and the blink state, then colours the background and text from Hilight, Alpha and
 * Brightness. X and Y move the background and text together, keeping the background 1.0666667
 * scale units left of the text. Cleanup must run when the box is discarded so the handler stops
 * receiving keys.
 */
using System.Diagnostics;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.UI.Elements;
using ProcyonPlatform;
using ProcyonPlatform.Math;

namespace DallaLio.UI
{
    /// <summary>
    /// A text entry field whose shown text is Name followed by a cursor that blinks every 250 ms.
    /// </summary>
    public class MenuTextbox : MenuItem
    {
        /// <summary>
        /// Width of each end cap in units of the back's scale; SetWidth uses it for the left and
        /// right quads.
        /// </summary>
        private const float widthMultiplier = 0.7111111f;
        private const float extraBackScale = 1.2f;

        private const float padding = 1.5f;

        public Text text;

        private MenuItemBack back;
        /// <summary>
        /// Base text colour chosen by Hilight; PrepareDraw scales it by Alpha and Brightness each
        /// draw.
        /// </summary>
        private Vector4 color;

        private bool hilight = false;

        private IRenderer renderer;
        private ITextInputHandler inputHandler;

        private MenuBase menu;
        
        public string Name { get; private set; }

        public MenuTextbox(IRenderer renderer, IFont font, OriginX origin, int maxLength)
            : this(renderer, font, origin, 1, maxLength)
        {
        }

        /// <summary>
        /// The input handler must be disposed here or it keeps handling key presses.
        /// </summary>
        public override void Cleanup()
        {
            inputHandler.Dispose();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so Alpha is already 1 when the
        /// constructor colours the text.
        /// </summary>
        public float Alpha = 1;

        /// <summary>
        /// Started on the first PrepareDraw rather than here, so the first blink period counts from
        /// the first draw.
        /// </summary>
        private Stopwatch timer = new Stopwatch();
        private bool caretVisible = true;

        public MenuTextbox(IRenderer renderer, IFont font, OriginX origin, float scale, int maxLength)
            : base(true)
        {
            Name = "";

            // Each textbox owns its own handler, and the KeyPress lambda keeps this instance and
            // maxLength alive for as long as the handler lives.
            inputHandler = ProcyonContext.CreateTextInputHandler();

            inputHandler.KeyPress += (char keyChar) =>
                {
                    // A Name of only spaces is cleared before the key is handled.
                    if (string.IsNullOrWhiteSpace(Name))
                    {
                        Name = "";
                    }

                    if (keyChar == 8) // Backspace
                    {
                        // Backspace on an empty Name does nothing, and the return keeps character
                        // 8 from reaching the append below.
                        if (Name.Length > 0)
                        {
                            Name = Name.Substring(0, Name.Length - 1);
                        }

                        return;
                    }

                    // Printable ASCII only, leaving out '|', which is used as the cursor, and '_'
                    // and '%'; keys past maxLength are dropped.
                    if (keyChar >= 32 && keyChar <= 126 && keyChar != '|' && keyChar != '_' && keyChar != '%')
                    {
                        // With maxLength 10, a 10-character Name ignores every further printable
                        // key until a backspace frees a place.
                        if (Name.Length < maxLength)
                        {
                            Name += keyChar;
                        }
                    }
                };

            this.renderer = renderer;

            back = new MenuItemBack(renderer);
            back.OriginX = origin;
            back.OriginY = OriginY.Top;
            back.Scale = MenuBase.MenuTextScale * scale * extraBackScale;
            
            text = new Text(renderer, font, 64, 1);
            text.OriginX = origin;
            text.OriginY = OriginY.Top;
            text.Scale = MenuBase.MenuTextScale * scale;

            text.ShadowOffset = new Vector2(-0.01f, 0.01f);

            // The blank string sets the width used by ReflowWidth; the buffer then stays that
            // length, so Name plus the cursor must fit in it.
            ChangeText("                                     ");

            ReflowWidth();

            text.Color = color = Colors.Normal * Alpha;
            text.ShadowColor = Colors.Shadow * Alpha;
            Brightness = 1;
        }

        /// <summary>
        /// BufferSize is set before DisplayText so the buffer fits the whole string. PrepareDraw
        /// later changes DisplayText without resizing, so the last length set here is the room left
        /// for Name.
        /// </summary>
        public void ChangeText(string newText)
        {   
            text.BufferSize = newText.Length;
            text.DisplayText = newText;
        }

        public override void HandleInput(IController controller)
        {
        }

        public override void PrepareDraw(Matrix transform)
        {
            if (!timer.IsRunning)
            {
                timer.Start();
            }

            // Turns the cursor on or off each time more than 250 ms have passed since the last
            // change.
            if (timer.ElapsedMilliseconds > 250)
            {
                // Restarting from zero measures each period from the toggle, so the blink follows
                // the frame rate and flips on the first draw after 250 ms.
                timer.Stop();
                timer.Reset();
                timer.Start();

                caretVisible = !caretVisible;
            }

            // Rebuilt every draw, so a key handled between frames shows on the next draw.
            text.DisplayText = Name + (caretVisible ? "|" : "");

            PrepareDraw(transform, false);
        }

        /// <summary>
        /// Lets a caller choose layer layout; unlike the single-argument overload it leaves the
        /// displayed string and cursor as they are.
        /// </summary>
        public void PrepareDraw(Matrix transform, bool useLayerLayout)
        {
            back.Transform = transform;
            back.UseLayerLayout = useLayerLayout;
            text.Transform = transform;
            text.UseLayerLayout = useLayerLayout;

            // For example, a colour of (1,1,1,1) with Alpha 0.5 and Brightness 0.8 gives RGB 0.4
            // and alpha 0.5, because Brightness leaves W alone.
            Vector4 finalColor = color * Alpha;

            finalColor.X *= Brightness;
            finalColor.Y *= Brightness;
            finalColor.Z *= Brightness;

            back.Color0 = Colors.ItemBack * Alpha;
            back.Color1 = (Hilight ? Colors.BackSelected : Colors.BackNormal) * new Vector4(Brightness, Brightness, Brightness, 1) * Alpha;
            text.Color = finalColor;
            text.ShadowColor = Colors.Shadow * Alpha;
        }

        public override bool Hilight
        {
            get
            {
                return hilight;
            }
            set
            {
                hilight = value;

                // Only the text colour is stored here; the back's fill is chosen from Hilight when
                // PrepareDraw runs.
                if (hilight)
                {
                    color = Colors.Selected;
                }
                else
                {
                    color = Colors.Normal;
                }
            }
        }

        /// <summary>
        /// Reports whether the pointer is over the back of a selectable box, without changing any
        /// state.
        /// </summary>
        public override bool TestMouse()
        {
            if (!Selectable)
            {
                return false;
            }

            if (!back.TestMouse())
            {
                return false;
            }

            return true;
        }

        public void ReflowWidth()
        {
            // Adds the 1.0666667-unit inset on both sides so the back covers the text.
            SetWidth(text.Width + 1.0666667f * back.Scale * 2);
        }
                                                               
        /// <summary>
        /// For a width of 5 back units the quads cover 0 to 0.711, 0.711 to 4.289 and 4.289 to 5.
        /// </summary>
        public void SetWidth(float width)
        {
            // Widths are turned into units of the back's scale; a width under twice
            // widthMultiplier makes the quads overlap.
            width /= back.Scale;

            // Cleared first so that calling SetWidth again replaces the quads rather than stacking
            // new ones.
            back.ClearQuads();

                              back.AddQuad(0, widthMultiplier, 0, 0.125f);
            back.AddQuad(widthMultiplier, width - widthMultiplier, 0.125f, 0.125f);
                              back.AddQuad(width -  widthMultiplier, width, 0.125f, 0.25f);
        }

        public override float Width
        {
            get { return back.Width; }
        }

        public override float Height
        {
            get { return back.Height; }
        }

        public override float Brightness
        {
            get;
            set;
        }

        public override float X
        {
            get { return text.Position.X; }
            set
            {
                back.Position = new Vector2(value - 1.0666667f * back.Scale, back.Position.Y);
                text.Position = new Vector2(value, text.Position.Y);
            }
        }

        public override float Y
        {
            get { return back.Position.Y; }
            set
            {
                back.Position = new Vector2(back.Position.X, value);
                // Uses back.Height, so it depends on the quads laid out by SetWidth.
                text.Position = new Vector2(text.Position.X, back.Position.Y + (back.Height - text.Height) * 0.7f);
            }
        }

        public override void AddItem(MenuBase menu)
        {
            this.menu = menu;
            menu.AddElement(back);
            menu.AddElement(text);
        }

        public override void RemoveItem(MenuBase menu)
        {
            this.menu = menu;
            menu.RemoveElement(back);
            menu.RemoveElement(text);
        }

        static Vector4[] cornerScratch = new Vector4[4];
    }
}
