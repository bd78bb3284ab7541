/*
 * Edits graphics options on private copies of ProcyonContext.GraphicsSettings and applies nothing
 * until Accept copies them back and calls UpdateGraphicsSettings. Each pivot handler updates its
 * copy and switches the buttons to Accept and Cancel through SetSettingsChanged. Adapter and
 * fullscreen changes also rebuild the resolution and antialiasing lists for the chosen adapter.
 * The constructor subscribes to the context's settings and device events and OnExit unsubscribes.
 * While the menu is open, those events resync the fullscreen and VSync pivots.
 */
namespace DallaLio.UI.Menus
{
    using System;
    using System.Collections.Generic;
    using DallaLio.Link;

    class GraphicsSettingsMenu : MenuBase
    {
        /// <summary>
        /// Working copies of the settings, which only AcceptSettingsCallback writes back.
        /// WidthSetting and HeightSetting stay 0 until ModeChanged runs.
        /// </summary>
        bool Fullscreen;
        int WidthSetting;
        int HeightSetting;
        int Antialiasing;
        bool VSync;
        int Adapter;
        Orientation Orientation;
        ParticleQuality ParticleQuality;
        PostprocessQuality PostprocessQuality;
        ILoader content;
        MenuPivot AdapterPivot;
        MenuPivot FullscreenPivot;
        MenuPivot OrientationPivot;
        MenuPivot ResolutionPivot;
        MenuPivot AAPivot;
        MenuPivot VSyncPivot;

        /// <summary>
        /// A changed state shows Accept and Cancel. An unchanged state shows only Back.
        /// </summary>
        void SetSettingsChanged(bool changed)
        {
            if (changed)
            {
                this.SetButtonText("", null, "Accept", new Action(AcceptSettingsCallback),
                                   "Cancel", new Action(MenuBackCallback));
            }
            else
            {
                this.SetButtonText("", null, "", null,
                                   "Back", new Action(MenuBackCallback));
            }
        }

        /// <summary>
        /// Refills allowedMultisample and allowedModes for the current Adapter and hands them to
        /// the two pivots. Multisample 0 is listed as "Off" and other counts as, for example, "4x".
        /// The resolution selection comes from GetDisplayModes. The antialiasing selection is the
        /// index of the current Antialiasing value in the new list, which is -1 if the adapter does
        /// not offer it.
        /// </summary>
        void RebuildLists()
        {
            renderer.GetAllowedMultisample(Adapter, allowedMultisample);

            List<string> aastrings = new List<string>();

            foreach (int ms in allowedMultisample)
                if (ms == 0)
                    aastrings.Add("Off");
                else
                    aastrings.Add(ms.ToString() + "x");

            int selection = 0;
            int width, height;

            renderer.GetDisplayModes(true, Adapter, allowedModes, out width, out height, out selection);

            List<string> strings = new List<string>();
            
            foreach (DisplayMode mode in allowedModes)
                strings.Add(mode.Width.ToString() + " x " + mode.Height.ToString());

            ResolutionPivot.SetOptions(strings.ToArray(), selection);
            AAPivot.SetOptions(aastrings.ToArray(), allowedMultisample.IndexOf(Antialiasing));
        }

        protected override void OnExit()
        {
            base.OnExit();

            // Removing both handlers balances the constructor's subscriptions. One method serves
            // both events.
            ProcyonContext.OnGraphicsSettingsChanged -= OnGraphicsSettingsChanged;
            ProcyonContext.OnGraphicsDeviceChanged -= OnGraphicsSettingsChanged;
        }

        /// <summary>
        /// Resyncs only the fullscreen and VSync pivots from the live settings and returns the
        /// buttons to Back.
        /// </summary>
        void OnGraphicsSettingsChanged()
        {
            this.FullscreenPivot.SelectionIndex = ProcyonContext.GraphicsSettings.Fullscreen ? 1 : 0;
            this.VSyncPivot.SelectionIndex = ProcyonContext.GraphicsSettings.VSync ? 1 : 0;

            SetSettingsChanged(false);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these lists already exist when
        /// the constructor calls RebuildLists. Their indices line up with the pivot options built
        /// from them.
        /// </summary>
        List<DisplayMode> allowedModes = new List<DisplayMode>();
        List<int> allowedMultisample = new List<int>();

        public GraphicsSettingsMenu(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller)
            : base(renderer, parent, font, controller, true)
        {
            // Must stay paired with the removals in OnExit.
            ProcyonContext.OnGraphicsSettingsChanged += new Action(OnGraphicsSettingsChanged);
            ProcyonContext.OnGraphicsDeviceChanged += new Action(OnGraphicsSettingsChanged);

            this.content = content;

            Adapter = ProcyonContext.GraphicsSettings.Adapter;
            Fullscreen = ProcyonContext.GraphicsSettings.Fullscreen;
            Orientation = ProcyonContext.GraphicsSettings.Orientation;
            Antialiasing = ProcyonContext.GraphicsSettings.Antialiasing;
            ParticleQuality = ProcyonContext.GraphicsSettings.ParticleQuality;
            PostprocessQuality = ProcyonContext.GraphicsSettings.PostprocessQuality;
            VSync = ProcyonContext.GraphicsSettings.VSync;

            AddTitle("Graphics Settings");

            string[] adapters = ProcyonContext.Renderer.GetAdapters();

            // The casts between pivot index and Orientation, ParticleQuality and
            // PostprocessQuality rely on the enum values following the option order.
            AddMenuItem(OrientationPivot = new MenuPivot(renderer, font, "Orientation",
                                                         new string[] { "Automatic", "Portrait", "Landscape" },
                                                         (int)Orientation, OrientationChanged, 1.7f, 1.0f));

            AddMenuItem(FullscreenPivot = new MenuPivot(renderer, font, "Fullscreen", 
                                                        new string[] { "No", "Yes" },
                                                        Fullscreen ? 1 : 0, FullscreenChanged, 1.7f, 1.0f));

            AddMenuItem(AdapterPivot = new MenuPivot(renderer, font, "Adapter", adapters, 
                                                     Adapter, AdapterChanged, 1.7f, 1.0f));

            // Resolution and antialiasing start with a placeholder option. RebuildLists fills in
            // the real options once every pivot exists.
            AddMenuItem(ResolutionPivot = new MenuPivot(renderer, font, "Display Size", new string[] { "0" }, 
                                                        0, ModeChanged, 1.7f, 1.0f));

            // Adapter and display size are disabled in windowed mode, matching
            // AcceptSettingsCallback, which stores them only for fullscreen.
            if (!Fullscreen)
            {
                AdapterPivot.Enable = false;
                ResolutionPivot.Enable = false;
            }

            AddMenuItem(VSyncPivot = new MenuPivot(renderer, font, "VSync", new string[] { "No", "Yes" },
                                                   VSync ? 1 : 0, VSyncChanged, 1.7f, 1.0f));

            AddMenuItem(AAPivot = new MenuPivot(renderer, font, "Antialiasing", new string[] { "0" }, 0, AntialiasChanged, 1.7f, 1.0f));
            AddMenuItem(new MenuPivot(renderer, font, "Particle Quality", new string[] { "Lowest", "Low", "Medium", "High", "Highest" },
                                      (int)ParticleQuality, ParticleChanged, 1.7f, 1.0f));
            AddMenuItem(new MenuPivot(renderer, font, "Postprocessing", new string[] { "Low", "Medium", "High" },
                                      (int)PostprocessQuality, PostprocessChanged, 1.7f, 1.0f));

            RebuildLists();

            SetSettingsChanged(false);
        }

        void AdapterChanged(int i)
        {
            Adapter = i;
            RebuildLists();
            // After the lists change, ModeChanged is rerun with the pivot's selection so that
            // WidthSetting and HeightSetting name a mode from the new list.
            ModeChanged(ResolutionPivot.SelectionIndex);
            SetSettingsChanged(true);
        }

        void FullscreenChanged(int i)
        {
            Fullscreen = (i == 1);

            AdapterPivot.Enable = Fullscreen;
            ResolutionPivot.Enable = Fullscreen;

            RebuildLists();
            ModeChanged(ResolutionPivot.SelectionIndex);
            SetSettingsChanged(true);
        }

        void OrientationChanged(int i)
        {
            Orientation = (Orientation)i;
            SetSettingsChanged(true);
        }

        /// <summary>
        /// i must be a valid index into allowedModes, because an empty list makes the indexer
        /// throw.
        /// </summary>
        void ModeChanged(int i)
        {
            WidthSetting = allowedModes[i].Width;
            HeightSetting = allowedModes[i].Height;
            SetSettingsChanged(true);
        }

        void VSyncChanged(int i)
        {
            VSync = (i == 1);
            SetSettingsChanged(true);
        }

        void AntialiasChanged(int i)
        {
            // Maps the pivot index back to the multisample count, so the option "4x" stores 4.
            Antialiasing = allowedMultisample[i];
            SetSettingsChanged(true);
        }

        void ParticleChanged(int i)
        {
            ParticleQuality = (ParticleQuality)i;
            SetSettingsChanged(true);
        }

        void PostprocessChanged(int i)
        {
            PostprocessQuality = (PostprocessQuality)i;
            SetSettingsChanged(true);
        }

        void AcceptSettingsCallback()
        {
            ProcyonContext.GraphicsSettings.Fullscreen = Fullscreen;
            
            // Width and height are written only when nonzero, so accepting when ModeChanged never
            // ran keeps the stored fullscreen size. That happens, for example, when only VSync
            // changed. The adapter is stored only for fullscreen.
            if (Fullscreen)
            {
                if (WidthSetting != 0 && HeightSetting != 0)
                {
                    ProcyonContext.GraphicsSettings.FullscreenWidth = WidthSetting;
                    ProcyonContext.GraphicsSettings.FullscreenHeight = HeightSetting;
                }

                ProcyonContext.GraphicsSettings.Adapter = Adapter;
            }

            ProcyonContext.GraphicsSettings.Orientation = Orientation;
            ProcyonContext.GraphicsSettings.VSync = VSync;
            ProcyonContext.GraphicsSettings.Antialiasing = Antialiasing;
            ProcyonContext.GraphicsSettings.ParticleQuality = ParticleQuality;
            ProcyonContext.GraphicsSettings.PostprocessQuality = PostprocessQuality;

            // Applies the written values. The buttons then return to Back, since the copies now
            // match the live settings.
            ProcyonContext.UpdateGraphicsSettings();

            SetSettingsChanged(false);
        }
    }
}
