/*
 * Shows one line of menu text that takes no input, in which %XX% placeholders become either key
 * names or controller button icons. BuildQuadsAndSetText first copies the controller's player
 * settings into the shared static placeholder table. It then substitutes the text forms, reserves
 * four blank characters for each icon, and records where each icon sits. Each instance keeps its
 * icon quads next to its text, and they are removed from and re-added to the parent menu whenever
 * the text changes. The quads are re-centred whenever X or Y moves, and they only join a menu once
 * AddItem has run.
 */
using System.Collections.Generic;
using DallaLio.Layers;
using DallaLio.Link;
using ProcyonPlatform;
using ProcyonPlatform.Math;

namespace DallaLio.UI
{
    class MenuMessage : MenuItem
    {
        /// <summary>
        /// Two forms of one placeholder: an image name for a gamepad icon and a text for keyboard
        /// and mouse. Either may be null, which limits the placeholder to the other form.
        /// </summary>
        private class Replacement
        {
            public string imageReplacement, textReplacement;

            public Replacement(string image, string text)
            {
                imageReplacement = image;
                textReplacement = text;
            }
        }

        /// <summary>
        /// Static and shared by every MenuMessage. BuildQuadsAndSetText overwrites both forms of
        /// %BU%, %BE%, %PO%, %LI% and %SL% from player settings, so these keep the last settings
        /// read until another controller with settings is passed. Entries with a null text are
        /// drawn only as icons, and %KA% only as text.
        /// </summary>
        private static Dictionary<string, Replacement> replacementList = new Dictionary<string, Replacement>()
        {
            { "%MV%", new Replacement("LeftThumbstick", "MOUSE")},
            { "%SL%", new Replacement("LeftTrigger", "LEFT SHIFT")},
            { "%BU%", new Replacement("AButton", "LEFT MOUSE")},
            { "%BE%", new Replacement("XButton", "RIGHT MOUSE")},
            { "%PO%", new Replacement("RightTrigger", "SPACE")},
            { "%LI%", new Replacement("YButton", "TAB")},
            { "%XA%", new Replacement("AButton", null)},
            { "%XB%", new Replacement("BButton", null)},
            { "%XX%", new Replacement("XButton", null)},
            { "%XY%", new Replacement("YButton", null)},
            { "%LS%", new Replacement("LeftShoulder", null)},
            { "%RS%", new Replacement("RightShoulder", null)},
            { "%LT%", new Replacement("LeftTrigger", null)},
            { "%RT%", new Replacement("RightTrigger", null)},
            { "%KA%", new Replacement(null,  "SPACE")},
            { "%MB%", new Replacement("BButton", "ESCAPE")},
            { "%MS%", new Replacement("AButton", "SPACE")},
            { "%MX%", new Replacement("XButton", "TAB")},
        };

        Text text;

        public float Alpha { get; set; }

        /// <summary>
        /// Each icon quad mapped to its offset from the text position, taken in the middle of its
        /// reserved gap; SetQuadPositions adds the current text position to it.
        /// </summary>
        private Dictionary<TexturedQuad, Vector2> quads = new Dictionary<TexturedQuad, Vector2>();

        private float heightMultiplier;

        IRenderer renderer;
        ILoader content;

        /// <summary>
        /// Gives the same image names used in the table above; any other button yields "Unknown",
        /// which is then used as the image name.
        /// </summary>
        public static string ButtonToString(XboxButton button)
        {
            switch (button)
            {
                case XboxButton.A: return "AButton";
                case XboxButton.B: return "BButton";
                case XboxButton.X: return "XButton";
                case XboxButton.Y: return "YButton";
                case XboxButton.LeftTrigger: return "LeftTrigger";
                case XboxButton.RightTrigger: return "RightTrigger";
                case XboxButton.LeftShoulder: return "LeftShoulder";
                case XboxButton.RightShoulder: return "RightShoulder";
            }

            return "Unknown";
        }


        /// <summary>
        /// Static, so it fills the given text and clears and refills the given quads dictionary; a
        /// caller must detach the old quads from any menu first, as SetupText does.
        /// </summary>
        public static void BuildQuadsAndSetText(IRenderer renderer, ILoader content, IController controller, string newText, Text text, Dictionary<TexturedQuad, Vector2> quads)
        {
            if (controller != null)
            {
                // A null controller or null settings leaves the shared table as the last call set
                // it.
                var settings = Game.PlayerSettingsManager.GetSettings(controller);

                if (settings != null)
                {
                    replacementList["%BU%"].imageReplacement = ButtonToString(settings.XboxBulletButton);
                    replacementList["%BE%"].imageReplacement = ButtonToString(settings.XboxBeamButton);
                    replacementList["%PO%"].imageReplacement = ButtonToString(settings.XboxShieldButton);
                    replacementList["%LI%"].imageReplacement = ButtonToString(settings.XboxLightningButton);
                    replacementList["%SL%"].imageReplacement = ButtonToString(settings.XboxSlowButton);
                    replacementList["%BU%"].textReplacement = KeyMouseButtonDesc.Get(settings.BulletKey);
                    replacementList["%BE%"].textReplacement = KeyMouseButtonDesc.Get(settings.BeamKey);
                    replacementList["%PO%"].textReplacement = KeyMouseButtonDesc.Get(settings.ShieldKey);
                    replacementList["%LI%"].textReplacement = KeyMouseButtonDesc.Get(settings.LightningKey);
                    replacementList["%SL%"].textReplacement = KeyMouseButtonDesc.Get(settings.SlowKey);
                }
            }

            quads.Clear();

            // The text pass runs before the icon pass, so length changes such as "%MV%" becoming
            // "MOUSE" are already in the string when icon indices are recorded.
            foreach (KeyValuePair<string, Replacement> replacement in replacementList)
            {
                if (replacement.Value.textReplacement != null)
                {
                    // A placeholder with both forms becomes text unless the controller is a
                    // gamepad; a text-only placeholder always becomes text.
                    if (replacement.Value.imageReplacement == null || controller == null || controller.IsGamepad == false)
                    {
                        int i = 0;

                        // Replace substitutes every occurrence at once, so the loop normally ends
                        // on its second IndexOf.
                        while (true)
                        {
                            i = newText.IndexOf(replacement.Key);

                            if (i < 0 || i >= newText.Length - 1)
                            {
                                break;
                            }

                            newText = newText.Replace(replacement.Key, replacement.Value.textReplacement);
                        }
                    }
                }
            }

            {  // Scope these variable names.
                // Keyed by the index where a placeholder starts in the string as it stands after
                // the text pass.
                Dictionary<int, Replacement> replacementQueue = new Dictionary<int, Replacement>();

                foreach (KeyValuePair<string, Replacement> replacement in replacementList)
                {
                    if (replacement.Value.imageReplacement != null)
                    {
                        if (replacement.Value.textReplacement == null || (controller != null && controller.IsGamepad == true))
                        {
                            int start = 0;

                            while (true)
                            {
                                int i = newText.IndexOf(replacement.Key, start);

                                if (i < 0 || i >= newText.Length - 1)
                                {
                                    break;
                                }

                                // Searching again from i + 1 finds each later occurrence of the
                                // same placeholder before the key is replaced.
                                start = i + 1;

                                replacementQueue.Add(i, replacement.Value);
                            }

                            // "%%%%" has the same length as every key, so indices already recorded
                            // stay valid. It also matches no key, so these occurrences are not
                            // found again.
                            newText = newText.Replace(replacement.Key, "%%%%");
                        }
                    }
                }

                {
                    Dictionary<int, Replacement> fixedQueue = new Dictionary<int, Replacement>();

                    foreach (KeyValuePair<int, Replacement> replacement in replacementQueue)
                    {
                        fixedQueue.Add(replacement.Key, replacement.Value);
                    }

                    replacementQueue = fixedQueue;

                    // Now that we're done replacing text, I can do whatever I want
                    newText = newText.Replace("%%%%", "    ");

                    // The buffer is resized to the final length on every call, so no message
                    // length has to be planned for.
                    text.BufferSize = newText.Length;
                    text.DisplayText = newText;

                    foreach (KeyValuePair<int, Replacement> replacement in replacementQueue)
                    {
                        float x, y;

                        // Index + 2 is the middle of the four blanks. For example, a placeholder
                        // at index 10 leaves blanks at 10 to 13, and the offset is read at
                        // character 12; SetQuadPositions then shifts the icon left by half its
                        // width to centre it there.
                        text.GetCharOffsets(replacement.Key + 2, out x, out y);

                        // Icon height follows the text's full scale so icons match the line.
                        var quad = TexturedQuad.WithHeight(renderer, content, text.FullScale, 0.01f, replacement.Value.imageReplacement);

                        quads.Add(quad, new Vector2(x, y));

                        // Origin and layout flag are copied from the text so icons are placed by
                        // the same rules as the characters around them.
                        quad.OriginX = text.OriginX;
                        quad.OriginY = text.OriginY;
                        quad.UseLayerLayout = text.UseLayerLayout;
                    }
                }
            }
        }

        /// <summary>
        /// Old icons are taken out of parentMenu before the rebuild, because BuildQuadsAndSetText
        /// only clears the dictionary.
        /// </summary>
        private void SetupText(string newText)
        {
            // Icons are added to the menu here only once this message is in one; before that
            // the icons are added later by AddItem.
            bool resetList = inMenu;

            foreach (KeyValuePair<TexturedQuad, Vector2> quad in quads)
            {
                parentMenu.RemoveElement(quad.Key);
            }

            BuildQuadsAndSetText(renderer, content, controller, newText, text, quads);

            if (resetList)
            {
                AddMenuQuads();
            }

            // New quads hold only offsets until this places them against the current text
            // position.
            SetQuadPositions();
        }

        /// <summary>
        /// Setting rebuilds text and icons and reads the controller's settings again.
        /// </summary>
        public string Text
        {
            get { return text.DisplayText; }
            set
            {
                SetupText(value);
            }
        }

        /// <summary>
        /// Uses a zero x offset and a text scale of 1.
        /// </summary>
        public MenuMessage(MenuBase parent, IRenderer renderer, ILoader content, IController controller, IFont font, string s, OriginX origin, float heightMultiplier)
            : this(parent, renderer, content, controller, font, s, origin, heightMultiplier, 0, 1)
        {
        }

        /// <summary>
        /// Subtracted from the text position when X is set and added back when read.
        /// </summary>
        float xOffset;

        IController controller;
        MenuBase parentMenu;
        bool inMenu;

        /// <summary>
        /// renderer, content and controller are stored before SetupText, which reads them.
        /// </summary>
        public MenuMessage(MenuBase parent, IRenderer renderer, ILoader content, IController controller, IFont font, string s, OriginX origin, float heightMultiplier, float offset, float textScale)
            : base(false)
        {
            this.renderer = renderer;
            this.content = content;
            this.controller = controller;
            parentMenu = parent;
            xOffset = offset;

            Alpha = 1;

            this.heightMultiplier = heightMultiplier;

            // The starting buffer of 500 is replaced by SetupText with the exact text length.
            text = new Text(renderer, font, 500, 1);

            text.OriginX = origin;
            text.OriginY = OriginY.Top;
            text.UseLayerLayout = false;
            text.Scale = MenuBase.MenuTextScale * textScale;

            text.ShadowOffset = new Vector2(-0.01f, 0.01f);
            text.Color = Colors.Header;

            Brightness = 1;

            SetupText(s);
        }

        /// <summary>
        /// Takes no input, and TestMouse reports no hover, so the message never reacts to the
        /// mouse.
        /// </summary>
        public override void HandleInput(IController controller)
        {
        }

        public override bool TestMouse()
        {
            return false;
        }

        public override bool Hilight
        {
            get;
            set;
        }

        /// <summary>
        /// Alpha fades text colour, shadow and icons; Brightness scales only the text colour's RGB,
        /// and icons get Alpha in all four channels.
        /// </summary>
        public override void PrepareDraw(Matrix transform)
        {
            text.Transform = transform;

            text.ShadowColor = new Vector4(0, 0, 0, Alpha);
            text.Color = Colors.Header * new Vector4(Brightness, Brightness, Brightness, 1) * Alpha;

            foreach (KeyValuePair<TexturedQuad, Vector2> quad in quads)
            {
                var q = quad.Key;
                q.Transform = transform;
                q.Color = new Vector4(Alpha, Alpha, Alpha, Alpha);
            }
        }

        public override float Width
        {
            get { return text.Width; }
        }

        public override float Height
        {
            // Reports zero height whatever the text holds.
            get { return 0; }
        }

        /// <summary>
        /// For example, an offset of (0.5, 0) with text at (1, 2) and an icon 0.2 wide puts the
        /// icon at (1.4, 2).
        /// </summary>
        private void SetQuadPositions()
        {
            foreach (KeyValuePair<TexturedQuad, Vector2> quad in quads)
            {
                quad.Key.Position = quad.Value + text.Position - new Vector2(quad.Key.Width * 0.5f, 0);
            }
        }

        public override float Brightness
        {
            get;
            set;
        }

        /// <summary>
        /// With xOffset 0.2, setting X to 1 moves the text to 0.8, and X still reads back as 1.
        /// </summary>
        public override float X
        {
            get { return text.Position.X + xOffset; }
            set
            {
                text.Position = new Vector2(value - xOffset, text.Position.Y);

                SetQuadPositions();
            }
        }

        public override float Y
        {
            get { return text.Position.Y; }
            set
            {
                text.Position = new Vector2(text.Position.X, value);

                SetQuadPositions();
            }
        }

        private void AddMenuQuads()
        {
            foreach (KeyValuePair<TexturedQuad, Vector2> quad in quads)
            {
                parentMenu.AddElement(quad.Key);
            }
        }

        /// <summary>
        /// parentMenu is switched to the menu being joined, so later Text changes remove and add
        /// icons there; inMenu lets SetupText re-add them.
        /// </summary>
        public override void AddItem(MenuBase menu)
        {
            parentMenu = menu; // I don't like this, but it needs to be set for here.
            menu.AddElement(text);
            AddMenuQuads();
            inMenu = true;
        }

        /// <summary>
        /// parentMenu is kept, so a Text change after removal still removes icons from it but adds
        /// none back.
        /// </summary>
        public override void RemoveItem(MenuBase menu)
        {
            menu.RemoveElement(text);
            inMenu = false;
            
            foreach (KeyValuePair<TexturedQuad, Vector2> quad in quads)
            {
                menu.RemoveElement(quad.Key);
            }
        }
    }
}
