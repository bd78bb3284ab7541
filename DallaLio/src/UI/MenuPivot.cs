/*
 * Draws a title beside a left/right value chooser, built from a three-part background, two arrow
 * pieces and the current option text. AddItem and RemoveItem put these pieces into a menu or take
 * them out together. Controller left/right and mouse clicks on the arrows step the selection,
 * wrapping only when allowCycle is set, and each step calls the change callback. RefreshSelection
 * keeps the shown option and the arrows in step with the selection. PrepareDraw turns hilight,
 * enable, hover and a short press flash into colours each frame.
 */
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.UI.Elements;
using ProcyonPlatform.Math;

namespace DallaLio.UI
{
    public class MenuPivot : MenuItem
    {
        /// <summary>
        /// Width unit of the back quads in unscaled back space; 1.4222223 used below is twice this
        /// and 1.0666667 is one and a half times it.
        /// </summary>
        const float widthMultiplier = 0.7111111f;
        const float extraBackScale = 1.2f;

        const float padding = 0.35555556f;

        Text titleText;
        Text settingsText;

        MenuItemBack fullBack;

        MenuItemBack buttonBack;
        MenuItemBack leftArrow;
        MenuItemBack rightArrow;

        bool hilight = false;

        MenuPivotCallback changeCallback;

        string title;

        string[] contents;

        int selection = 0;

        bool hasLeftArrow;
        bool hasRightArrow;

        bool hilightLeft;
        bool hilightRight;

        /// <summary>
        /// Frames of white press flash still to show; a step sets 3 and PrepareDraw counts down.
        /// </summary>
        int pressedLeft;
        int pressedRight;

        /// <summary>
        /// When set, stepping past either end wraps and both arrows always exist.
        /// </summary>
        bool allowCycle;

        /// <summary>
        /// No range check; the callback fires even when the value is unchanged.
        /// </summary>
        public int SelectionIndex
        {
            get { return selection; }
            set
            {
                selection = value;
                RefreshSelection();
                changeCallback(selection);
            }
        }

        string CurrentSelection
        {
            get
            {
                return contents[selection];
            }
        }

        /// <summary>
        /// Enable and Hilight call this too, and it does nothing until settingsText exists. With
        /// three options and no cycling, selection 0 hides only the left arrow and selection 2
        /// hides only the right.
        /// </summary>
        void RefreshSelection()
        {
            if (settingsText == null)
            {
                return;
            }

            settingsText.BufferSize = contents[selection].Length;
            settingsText.DisplayText = contents[selection];

            hasLeftArrow = allowCycle || selection != 0;
            hasRightArrow = allowCycle || selection != contents.Length - 1;
        }

        /// <summary>
        /// Needs at least one option, since RefreshSelection reads contents[selection]; only an
        /// index at or past the end is reset to 0.
        /// </summary>
        public void SetOptions(string[] options, int initialSelection)
        {
            if (initialSelection >= options.Length)
            {
                initialSelection = 0;
            }

            selection = initialSelection;
            contents = options;

            int bufferSize = 0;

            for (int i = 0; i < options.Length; ++i)
            {
                if (options[i].Length > bufferSize)
                {
                    bufferSize = options[i].Length;
                }
            }

            // For options "Off", "Low", "High" and title "Music": 4 + 5 + 6 = 15.
            bufferSize += title.Length + 6;

            settingsText.BufferSize = bufferSize;
            // RefreshSelection then sets the buffer to the current option's length.
            RefreshSelection();
        }

        IFont font;

        /// <summary>
        /// Uses no wrap-around.
        /// </summary>
        public MenuPivot(IRenderer renderer, IFont font, string title, string[] options, int initialSelection, MenuPivotCallback changeCallback, float settingsWidth, float scale)
            : this(renderer, font, title, options, initialSelection, changeCallback, settingsWidth, scale, false)
        {
        }

        public MenuPivot(IRenderer renderer, IFont font, string title, string[] options, int initialSelection, MenuPivotCallback changeCallback, float settingsWidth, float scale, bool allowCycle)
            : base(true)
        {
            this.font = font;

            this.title = title;
            this.changeCallback = changeCallback;

            this.allowCycle = allowCycle;

            fullBack = new MenuItemBack(renderer);
            // The back is 1.2 times the text scale; the other pieces copy it so their quads line
            // up with it.
            fullBack.Scale = MenuBase.MenuTextScale * scale * extraBackScale;

            fullBack.UseLayerLayout = false;

            buttonBack = new MenuItemBack(renderer);
            buttonBack.Scale = fullBack.Scale;

            buttonBack.UseLayerLayout = false;

            // Color0 is transparent on the overlay pieces; Color1 is set in PrepareDraw.
            buttonBack.Color0 = new Vector4(0, 0, 0, 0);

            leftArrow = new MenuItemBack(renderer);
            leftArrow.Scale = fullBack.Scale;

            leftArrow.UseLayerLayout = false;

            leftArrow.Color0 = new Vector4(0, 0, 0, 0);

            rightArrow = new MenuItemBack(renderer);
            rightArrow.Scale = fullBack.Scale;

            rightArrow.UseLayerLayout = false;

            rightArrow.Color0 = new Vector4(0, 0, 0, 0);

            // The title never changes, so its buffer is exactly its length.
            titleText = new Text(renderer, font, title.Length, 1f);
            titleText.DisplayText = title;

            settingsText = new Text(renderer, font, 128, 1f);

            titleText.ShadowOffset = new Vector2(-0.01f, 0.01f);
            titleText.Scale = MenuBase.MenuTextScale * scale;
            titleText.UseLayerLayout = false;

            settingsText.ShadowOffset = new Vector2(-0.01f, 0.01f);
            settingsText.Scale = titleText.Scale;
            settingsText.UseLayerLayout = false;

            // Widths are turned into unscaled back units, the same units as fullBack.Width /
            // fullBack.Scale used below.
            float titleWidth = titleText.Width / fullBack.Scale;

            settingsWidth /= fullBack.Scale;

            // Left end piece before the title, a long middle run, and a right piece ending at
            // settingsWidth + 3 units. With titleWidth 2 and settingsWidth 3, edges fall at about
            // -3.42, -2.71, 4.42 and 5.13.
            fullBack.AddQuad(-(titleWidth + widthMultiplier + widthMultiplier), -(titleWidth + widthMultiplier + 0), 0, 0.125f);
            fullBack.AddQuad(-(titleWidth + widthMultiplier + 0), settingsWidth + widthMultiplier + widthMultiplier, 0.125f, 0.125f);
            fullBack.AddQuad(settingsWidth + widthMultiplier + widthMultiplier, settingsWidth + widthMultiplier + 1.4222223f, 0.125f, 0.25f);

            // fullBack.Width is read here, so these quads must come after fullBack's; end pieces
            // sit at both edges of the full back.
            buttonBack.AddQuad(0, widthMultiplier, 0.25f, 0.375f);
            buttonBack.AddQuad(fullBack.Width / fullBack.Scale - widthMultiplier, fullBack.Width / fullBack.Scale, 0.375f, 0.25f);

            // The left arrow takes the first two units from the left edge, and the right arrow
            // mirrors it at the right edge.
            leftArrow.AddQuad(0, widthMultiplier, 0.375f, 0.5f);
            leftArrow.AddQuad(widthMultiplier, 1.4222223f, 1f, 1f);

            rightArrow.AddQuad(fullBack.Width / fullBack.Scale - widthMultiplier, fullBack.Width / fullBack.Scale, 0.5f, 0.375f);
            rightArrow.AddQuad(fullBack.Width / fullBack.Scale - 1.4222223f, fullBack.Width / fullBack.Scale - widthMultiplier, 1f, 1f);

            // Must follow the creation of settingsText, which SetOptions writes without a null
            // check.
            SetOptions(options, initialSelection);

            Brightness = 1;
        }

        public override void PrepareDraw(Matrix transform)
        {
            fullBack.Transform = transform;

            buttonBack.Transform = transform;

            leftArrow.Transform = transform;
            rightArrow.Transform = transform;

            settingsText.Transform = transform;
            titleText.Transform = transform;

            // Brightness scales RGB only; alpha is kept.
            Vector4 finalColor = color;

            finalColor.X *= Brightness;
            finalColor.Y *= Brightness;
            finalColor.Z *= Brightness;

            Vector4 scale = new Vector4(Brightness, Brightness, Brightness, 1);
            
            Vector4 chosenFill = hilight ? Colors.BackSelected     * scale : Colors.BackNormal     * scale;

            // Disabled overrides the hilight fill.
            if (Enable == false)
            {
                chosenFill = Colors.BackDisabled * scale;
            }

            fullBack.Color1 = chosenFill;
            buttonBack.Color1 = chosenFill;
            // Hovered arrows take the label colour instead of the fill.
            leftArrow.Color1 = hilightLeft ? finalColor : chosenFill;
            rightArrow.Color1 = hilightRight ? finalColor : chosenFill;
            
            // The flash comes after hover so it overrides it; each PrepareDraw call spends one
            // frame.
            if (pressedLeft > 0)
            {
                leftArrow.Color1 = new Vector4(1, 1, 1, 1);
                pressedLeft--;
            }

            if (pressedRight > 0)
            {
                rightArrow.Color1 = new Vector4(1, 1, 1, 1);
                pressedRight--;
            }

            // Checked last, so an absent arrow stays transparent even while flashing or hovered.
            if (!hasLeftArrow)
            {
                leftArrow.Color1 = new Vector4(0, 0, 0, 0);
            }

            if (!hasRightArrow)
            {
                rightArrow.Color1 = new Vector4(0, 0, 0, 0);
            }

            titleText.Color = finalColor;
            settingsText.Color = finalColor;
        }

        /// <summary>
        /// Sets the label colour that PrepareDraw uses for text and hovered arrows.
        /// </summary>
        void ChangeHilight()
        {
            if (!enable)
            {
                color = Colors.BackDisabled;

                return;
            }

            color = Colors.Normal;

            if (hilight)
            {
                color = Colors.Selected;
            }
        }

        /// <summary>
        /// All zero until ChangeHilight runs from Enable, Hilight or TestMouse.
        /// </summary>
        Vector4 color = new Vector4();

        bool enable = true;

        /// <summary>
        /// Also sets Selectable, so while disabled TestMouse returns false and clears the press
        /// state.
        /// </summary>
        public bool Enable
        {
            get { return enable; }
            set
            {
                enable = value;

                Selectable = value;

                ChangeHilight();
                RefreshSelection();
            }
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
                ChangeHilight();
                RefreshSelection();
            }
        }

        /// <summary>
        /// With cycling and three options, 0 goes to -1 and wraps to 2. Sound and callback fire
        /// even when no step is taken.
        /// </summary>
        void SelectLeft()
        {
            if (selection > 0 || allowCycle)
            {
                pressedLeft = 3;
                selection--;

                if (selection < 0)
                {
                    selection = contents.Length - 1;
                }
            }

            RefreshSelection();

            ProcyonContext.SoundEffects.Play("UI_MenuBackward");
            changeCallback(selection);
        }

        /// <summary>
        /// At the last option with cycling, the index reaches Length and wraps to 0.
        /// </summary>
        void SelectRight()
        {
            if (selection < contents.Length - 1 || allowCycle)
            {
                pressedRight = 3;
                selection++;

                if (selection == contents.Length)
                {
                    selection = 0;
                }
            }

            ProcyonContext.SoundEffects.Play("UI_MenuForward");
            RefreshSelection();
            changeCallback(selection);
        }

        /// <summary>
        /// Both directions may fire in the same call.
        /// </summary>
        public override void HandleInput(IController controller)
        {
            if (controller.MenuLeft && hasLeftArrow)
            {
                SelectLeft();
            }

            if (controller.MenuRight && hasRightArrow)
            {
                SelectRight();
            }
        }

        bool mouseWasPressed = false;

        /// <summary>
        /// Returns true while the pointer is over the back; arrow hover is only tracked then.
        /// </summary>
        public override bool TestMouse()
        {
            if (!Selectable)
            {
                mouseWasPressed = false;

                return false;
            }

            if (!fullBack.TestMouse())
            {
                hilightLeft = hilightRight = false;
                mouseWasPressed = false;

                return false;
            }

            hilightLeft = hilightRight = false;

            if (leftArrow.TestMouse() && hasLeftArrow)
            {
                hilightLeft = true;
            }

            if (rightArrow.TestMouse() && hasRightArrow)
            {
                hilightRight = true;
            }

            // Acts only on the press transition, so one press gives one step; left wins if both
            // arrows are hovered.
            if (ProcyonContext.ControlManager.MousePressed && !mouseWasPressed)
            {
                if (hilightLeft)
                {
                    SelectLeft();
                }
                else if (hilightRight)
                {
                    SelectRight();
                }
            }

            mouseWasPressed = ProcyonContext.ControlManager.MousePressed;

            ChangeHilight();

            return true;
        }

        public override float Width
        {
            get { return fullBack.Width; }
        }

        public override float Height
        {
            get { return fullBack.Height; }
        }
        
        public override float Brightness
        {
            get;
            set;
        }

        float x, y;
        
        /// <summary>
        /// The back starts 1.5 units times its scale left of x. The title ends two units times the
        /// scale left of x, and the option text starts at x.
        /// </summary>
        public override float X
        {
            get { return x; }
            set
            {
                x = value;

                fullBack.Position = new Vector2(x - 1.0666667f * fullBack.Scale, fullBack.Position.Y);
                buttonBack.Position = fullBack.Position;
                leftArrow.Position = fullBack.Position;
                rightArrow.Position = fullBack.Position;
                titleText.Position = new Vector2(x - 1.4222223f * fullBack.Scale - titleText.Width, titleText.Position.Y);
                settingsText.Position = new Vector2(x, settingsText.Position.Y);
            }
        }

        public override float Y
        {
            get { return y; }
            set
            {
                y = value;

                fullBack.Position = new Vector2(fullBack.Position.X, y);
                buttonBack.Position = fullBack.Position;
                leftArrow.Position = fullBack.Position;
                rightArrow.Position = fullBack.Position;
                // The title sits at 0.7 of the back's spare height below its top, and the option
                // text shares its Y.
                titleText.Position = new Vector2(titleText.Position.X, fullBack.Position.Y + (fullBack.Height - titleText.Height) * 0.7f);
                settingsText.Position = new Vector2(settingsText.Position.X, titleText.Position.Y);
            }
        }

        /// <summary>
        /// Every piece joins the menu together with the others.
        /// </summary>
        public override void AddItem(MenuBase menu)
        {
            menu.AddElement(fullBack);
            menu.AddElement(buttonBack);
            menu.AddElement(leftArrow);
            menu.AddElement(rightArrow);
            menu.AddElement(settingsText);
            menu.AddElement(titleText);
        }

        /// <summary>
        /// Takes out the same six pieces that AddItem adds.
        /// </summary>
        public override void RemoveItem(MenuBase menu)
        {
            menu.RemoveElement(fullBack);
            menu.RemoveElement(buttonBack);
            menu.RemoveElement(leftArrow);
            menu.RemoveElement(rightArrow);
            menu.RemoveElement(settingsText);
            menu.RemoveElement(titleText);
        }
    }
}
