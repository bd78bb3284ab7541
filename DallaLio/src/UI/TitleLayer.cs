/*
 * Shows a title banner in 3D: the text over a translucent dark band with soft blue strips on its
 * upper and lower edges. All four elements share one transform rebuilt each tick from a named
 * TitlePosition, a fixed tilt and the camera's view-projection. Transition starts an eased move
 * from the current position to a target over a given time. After arrival the callback runs on the
 * following tick. Several positions change with portrait display.
 */
namespace DallaLio.UI
{
    using DallaLio;
    using DallaLio.Game;
    using DallaLio.Layers;
    using DallaLio.Link;
    using DallaLio.Math;
    using DallaLio.Utility;

    using ProcyonPlatform.Math;

    using Text = DallaLio.Layers.Text;

    internal class TitleLayer : Layer
    {
        public delegate void DoneTransitioningDelegate();    
        /// <summary>
        /// Called without a null check, so Transition needs a non-null delegate.
        /// </summary>
        private DoneTransitioningDelegate DoneDelegate;

        public string TitleText { get { return title.DisplayText; } set { title.DisplayText = value; } }

        private Text title;
        private ColorQuad titleBackground;
        private SoftQuad titleBackgroundUp;
        private SoftQuad titleBackgroundDn;
        private IFont titleFont;
        private IRenderer renderer;
    
        const float XAngle = -2;
        const float YAngle = -20;

        private Camera camera = new Camera();

        private SmallRandom rand = new SmallRandom();

        private TitlePosition currentPosition;
        private TitlePosition targetPosition;

        /// <summary>
        /// Same -2 and -20 degree tilt as the starfield, so banner and stars lean alike.
        /// </summary>
        private Matrix fontTransform = Matrix.Multiply(Matrix.CreateRotationX(MathHelper.ToRadians(XAngle)), Matrix.CreateRotationY(MathHelper.ToRadians(YAngle)));
        private float timer;

        private Vector3 position = new Vector3();
        private Vector3 CenterPosition = new Vector3(1.5f, 0, 7);
        private Vector3 FarCenterPosition = new Vector3(1.5f, -3.3f, 14);

        /// <summary>
        /// Holds the arrival for one tick, so DoneDelegate runs at the start of the next tick,
        /// after the frame at the target has been laid out.
        /// </summary>
        private bool transitioned;
        private bool transitioning;

        /// <summary>
        /// Move length in the same units as dt, measured against timer.
        /// </summary>
        private int transitionTime = 120;

        public TitleLayer(IRenderer renderer, ILoader content, TitlePosition position, string text): base(LayerOptions.TitleSafe, false, false)
        {
            this.currentPosition = position;

            this.renderer = renderer;

            this.titleFont = content.Load<IFont>("TitleFont");

            // 600 wide from x = -300, so the band is centred on the banner's origin.
            this.titleBackground = new ColorQuad(renderer, content, 600, 0.45f, 1.0f);
            this.titleBackground.Color = new Vector4(0, 0, 0.12f, 0.3f);
            this.titleBackground.Position = new Vector2(-300.0f, 0.125f);
            this.titleBackground.UseLayerLayout = false;
            this.AddElement(this.titleBackground);
            
            this.titleBackgroundUp = new SoftQuad(renderer, content, 600, 0.02f, 0.3f);
            this.titleBackgroundUp.Color = new Vector4(0, 0.3529f, 0.7882f, 1.000f);
            // Centred on the background's top edge by backing off half its own height; the lower
            // strip does the same on the bottom edge, Y plus Height.
            this.titleBackgroundUp.Position = new Vector2(-300, this.titleBackground.Position.Y - titleBackgroundUp.Height * 0.5f);
            this.titleBackgroundUp.UseLayerLayout = false;
            this.AddElement(this.titleBackgroundUp);

            this.titleBackgroundDn = new SoftQuad(renderer, content, 600, 0.02f, 0.3f);
            this.titleBackgroundDn.Color = new Vector4(0, 0.3529f, 0.7882f, 1.000f);
            this.titleBackgroundDn.Position = new Vector2(-300, (this.titleBackground.Position.Y + this.titleBackground.Height) - titleBackgroundDn.Height * 0.5f);
            this.titleBackgroundDn.UseLayerLayout = false;
            this.AddElement(this.titleBackgroundDn);

            this.title = new Text(renderer, titleFont, text.Length, 0.8f);
            this.title.Position = new Vector2(0, -0.15f);
            this.title.DisplayText = text;
            this.title.UseLayerLayout = false;
            this.title.ShadowOffset = new Vector2(-0.04f, 0.04f);
            this.title.Outline = true;
            this.title.OutlineSize = 0.008f;
            this.title.OutlineColor = Colors.Header;
            this.title.ShadowColor = new Vector4(0, 0, 0, 0.7f);

            this.AddElement(this.title);
        }

        public override void End()
        {
        }

        private Vector3 TopPosition
        {
            get
            {
                if(ProcyonContext.Portrait == false)
                {
                    return new Vector3(0, 1, 10);
                }
                else
                {
                    return new Vector3(1.5f, 2, 10);
                }
            }
        }

        private Vector3 OffTopPosition
		{
            get
            {
                if (ProcyonContext.Portrait == false)
                {
                    return new Vector3(0, 3.8f, 10);
                }
                else
                {
                    return new Vector3(0, 7.4f, 10);
                }
            }
		}

        private Vector3 OffCenterPosition
        {
            get
            {
                if (ProcyonContext.Portrait == false)
                {
                    return new Vector3(1.5f, -3.9f, 7);
                }
                else
                {
                    return new Vector3(1.5f, -6.4f, 7);
                }
            }
        }

		/// <summary>
		/// 1.4 times OffTop, so landscape (0, 3.8, 10) becomes (0, 5.32, 14), further out along the
		/// same line from the camera.
		/// </summary>
		private Vector3 FarOffTopPosition
		{
            get
            {
                if(ProcyonContext.Portrait == false)
                {
                    return new Vector3(0, 3.8f, 10) * 1.4f;
                }
                else
                {
                    return new Vector3(0, 7.4f, 10) * 1.4f;
                }
            }
		}

        /// <summary>
        /// Twice OffCenter: landscape (1.5, -3.9, 7) becomes (3, -7.8, 14).
        /// </summary>
        private Vector3 FarOffCenterPosition
        {
            get
            {
                if(ProcyonContext.Portrait == false)
                {
                    return new Vector3(1.5f, -3.9f, 7) * 2.0f;
                }
                else
                {
                    return new Vector3(1.5f, -6.4f, 7) * 2.0f;
                }
            }
        }


        /// <summary>
        /// Replaces any pending callback and restarts the clock; the move starts from
        /// currentPosition, so a call mid-move sends the banner back to the last reached position
        /// before heading to the new target.
        /// </summary>
        public void Transition(TitlePosition position, DoneTransitioningDelegate Done, int time)
        {
            this.DoneDelegate = Done;
            this.transitioned = false;
            this.transitionTime = time;
            targetPosition = position;
            timer = 0;
            transitioning = true;
        }

        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);

            if (transitioned)
            {
                transitioned = false;
                DoneDelegate();
            }

            camera.Position = new Vector3(0, 0, 0);
            camera.Up = new Vector3(0, 1, 0);
            camera.Dir = new Vector3(0, 0, 1);
            camera.ZNear = 1;
            camera.ZFar = 600;
            camera.HorizontalFov = (float)(60 * (System.Math.PI / 180.0));

            // Projection sized to the letterbox viewport.
            Matrix viewProj = camera.CreateView() * camera.CreateProj(ProcyonContext.Renderer.LetterboxViewport.Width, ProcyonContext.Renderer.LetterboxViewport.Height);

            // Start point recomputed from currentPosition each tick, so the lerp always runs from
            // the resting spot.
            position = GetPosition(currentPosition);

            if(transitioning)
            {
                timer += dt;

                Vector3 targetPos = GetPosition(targetPosition);
                // Clamped so the t == 1 test below is met exactly: time 60 with dt 1 arrives on
                // the 60th tick, and time 0 with positive dt gives infinity, clamped, ending on
                // the first tick.
                float t = timer / transitionTime;
                if (t > 1)  
                {
                    t = 1;
                }

                position = Vector3.Lerp(position, targetPos, Interpolation.SmoothBoth(t));

                if(t == 1)
                {
                    currentPosition = targetPosition;
                    transitioning = false;
                    transitioned = true;
                }
            }


            // Translate to the position first, then tilt, then apply view-projection.
            Matrix transform = Matrix.Multiply(Matrix.Multiply(Matrix.CreateTranslation(position), fontTransform), viewProj);
            this.title.Transform = transform;
            this.titleBackground.Transform = transform;
            this.titleBackgroundUp.Transform = transform;
            this.titleBackgroundDn.Transform = transform;
        }

        /// <summary>
        /// Unknown values fall through to the origin.
        /// </summary>
        private Vector3 GetPosition(TitlePosition pos)
        {
            switch(pos)
            {
                case TitlePosition.Center:
                    return CenterPosition;
                case TitlePosition.OffCenter:
                    return OffCenterPosition;
                case TitlePosition.OffTop:
                    return OffTopPosition;
                case TitlePosition.Top:
                    return TopPosition;
                case TitlePosition.FarCenter:
                    return FarCenterPosition;
                case TitlePosition.FarOffCenter:
                    return FarOffCenterPosition;
                case TitlePosition.FarOffTop:
                    return FarOffTopPosition;
            }

            return new Vector3();
        }

        protected override void DrawInternal()
        {
            base.DrawInternal();
        }
    }
}
