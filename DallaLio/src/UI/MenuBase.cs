/*
 * Base layer for stacked 3D menus: subclasses add titles, buttons and pivots, which are laid out
 * once on the first tick and drawn through a tilted camera transform whose depth animates during
 * transitions. A new menu slides in while pushing its parents back; exiting slides it out, pops it
 * and brings the parent forward, optionally cascading up the chain. While settled and on top, each
 * tick routes controller and mouse input to the selection, to the bottom-right A/B/X hard buttons
 * set by SetButtonText, or to the selected item.
 */
using System;
using System.Collections.Generic;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Layers;
using DallaLio.Game.Enemies;
using DallaLio.UI.Menus;

namespace DallaLio.UI
{
  public class MenuBase : Layer
  {
    public const float MenuTextScale = 0.1923077f;
    /// <summary>
    /// Distance one transition moves a menu's depth; distinct from the transitionDepth field, which
    /// holds the target depth of the transition in progress.
    /// </summary>
    private const float TransitionDepth = 2f;
    private const float hardButtonScale = 18f;

    protected Camera camera;
    protected IFont font;
    protected Matrix fontTransform;
    /// <summary>
    /// Current depth: 0 is the settled front menu, positive is pushed back behind a child, negative
    /// is in front (arriving or leaving); it shifts items along z by depth*10 and dims them when
    /// positive.
    /// </summary>
    protected float depth;
    private bool initialized;
    /// <summary>
    /// Alpha of the A/B/X hard buttons, faded by TickInternal so the menu coming to the front shows
    /// them and the one leaving hides them.
    /// </summary>
    private float hardButtonAlpha;
    protected MenuBase parent;
    protected IRenderer renderer;
    protected float maxWidth;
    /// <summary>
    /// Transition progress; advances by dt/TransitionDuration and is clamped to 0..1 where it is
    /// used.
    /// </summary>
    protected float transitionT;
    private float initialDepth;
    protected bool transitioning;
    protected bool transitionKillWhenComplete;
    protected bool transitioningForward;
    /// <summary>
    /// Rotations in degrees about X and Y, and a translation, combined once into fontTransform on
    /// the first tick; changes after that have no effect.
    /// </summary>
    protected float XAngle = -2f;
    protected float YAngle = -20f;
    protected Vector3 Translation = new Vector3(5f, 0.2f, 10f);
    private float transitionDepth = 100f;

    /// <summary>
    /// Starts exiting the top layer if it is a menu not of stopType; exitParent makes each finished
    /// exit start its parent's exit, until a parent of stopType or no parent is reached. The
    /// cascade uses linear timing, copied to each parent along with the duration.
    /// </summary>
    public static void ExitAllMenus(Type stopType)
    {
      if (LayerManager.Top() is MenuBase)
      {
        var menu = (LayerManager.Top() as MenuBase);
        if (stopType != null && menu.GetType() == stopType)
        {
          return;
        }
        menu.exitParent = true;
        menu.exitParentStopType = stopType;
        menu.SmoothTransition = false;
        menu.ExitMenu(true);
      }
    }

    // This menu can still generally change the gamepad that's considered the "last".
    // But if we need a more specific check then we use this.
    public IController Controller
    {
      get { return controller; }
    }

    protected bool AllowSpacebar = true;
    protected bool AllowBackspace = true;
    protected bool canBackOut = true;
    /// <summary>
    /// The row is placed before whichever item is added next: smallButtonI records the current item
    /// count and FinishInitialization inserts the row at that index. Small buttons are not in
    /// menuItems, so keyboard selection never reaches them.
    /// </summary>
    protected MenuButton[] AddSmallButtons(SmallButtonData[] buttons)
    {
      smallButtonI = menuItems.Count;
      smallButtons = new MenuButton[buttons.Length];
      for (var i = 0; i < buttons.Length; i++)
      {
        smallButtons[i] = new MenuButton(renderer, controller, font, buttons[i].String, buttons[i].Callback, OriginX.Left, true, 0.6f);
      }
      return smallButtons;
    }

    protected struct SmallButtonData
    {
      public string String;
      public MenuButtonCallback Callback;

      public SmallButtonData(string s, MenuButtonCallback c)
      {
        String = s;
        Callback = c;
      }
    }

    private bool exitParent;
    private Type exitParentStopType;
    private bool SmoothTransition = true;
    private int TransitionDuration = 10;

    private enum ButtonPos
    {
      B,
      A,
      X,
    }
    /// <summary>
    /// All three arrays are indexed 0 = B, 1 = A, 2 = X.
    /// </summary>
    private string[] buttonStrings = new string[3];
    private Action[] hardCallbacks = new Action[3];
    private MenuButton[] hardButtons = new MenuButton[3];
    private MenuButton[] smallButtons = new MenuButton[0];
    /// <summary>
    /// Index in menuItems where the small-button row is inserted; -1 means no row.
    /// </summary>
    private int smallButtonI = -1;
    /// <summary>
    /// Parameters arrive in X, A, B order but are stored B, A, X. Each callback is wrapped to do
    /// nothing while a transition runs. With a gamepad each non-empty label gets a per-button
    /// prefix token; on keyboard a label without a callback is cleared. Empty labels keep the
    /// button's old text, but TickInternal moves such buttons off screen.
    /// </summary>
    public void SetButtonText(string xText, Action xCallback, string aText, Action aCallback, string bText, Action bCallback)
    {
      buttonStrings[0] = bText; buttonStrings[1] = aText; buttonStrings[2] = xText;
      hardCallbacks[0] = bCallback != null ? (Action)(() => { if (!transitioning) { bCallback(); } }) : null;
      hardCallbacks[1] = aCallback != null ? (Action)(() => { if (!transitioning) { aCallback(); } }) : null;
      hardCallbacks[2] = xCallback != null ? (Action)(() => { if (!transitioning) { xCallback(); } }) : null;
      if (controller.IsGamepad)
      {
        if (!string.IsNullOrEmpty(buttonStrings[0])) { buttonStrings[0] = "%MB% " + buttonStrings[0]; }
        if (!string.IsNullOrEmpty(buttonStrings[1])) { buttonStrings[1] = "%MS% " + buttonStrings[1]; }
        if (!string.IsNullOrEmpty(buttonStrings[2])) { buttonStrings[2] = "%MX% " + buttonStrings[2]; }
      }
      else // If we are keyboard and the button has no callback, then just don't draw it.
      {
        for (int i = 0; i < 3; ++i) { if (hardCallbacks[i] == null) { buttonStrings[i] = ""; } }
      }

      for (int i = 0; i < 3; ++i)
      {
        if (!string.IsNullOrEmpty(buttonStrings[i]))
        {
          hardButtons[i].ChangeText(buttonStrings[i]);
          hardButtons[i].ReflowWidth();
        }
      }
    }

    public bool AllowInput = true;

    protected IController controller;

    protected List<MenuItem> menuItems = new List<MenuItem>();

    /// <summary>
    /// Delegates with setText true, so the default Select/Back labels are applied.
    /// </summary>
    protected MenuBase(
      IRenderer renderer,
      MenuBase parent,
      IFont font,
      IController controller,
      bool canBackOut)
      : this(renderer, parent, font, controller, canBackOut, true)
    {
      this.renderer = renderer;
    }

    protected MenuBase(
      IRenderer renderer,
      MenuBase parent,
      IFont font,
      IController controller,
      bool canBackOut,
      bool setText)
      : base(Layer.LayerOptions.TitleSafe | Layer.LayerOptions.LockHeight, true, false)
    {
      // A null controller is replaced by the aggregate one before both the hard buttons and the
      // controller field take it.
      if (controller == null)
      {
        controller = ProcyonContext.ControlManager.GetAggregateController();
      }
      // Placeholder labels; SetButtonText sets the visible ones. The caller methods read
      // hardCallbacks when pressed, so later SetButtonText calls take effect without recreating
      // the buttons.
      hardButtons[0] = new MenuButton(renderer, controller, font, "B BUTTON", new MenuButtonCallback(BButtonCallbackCaller), OriginX.Left, true, hardButtonScale);
      hardButtons[1] = new MenuButton(renderer, controller, font, "A BUTTON", new MenuButtonCallback(AButtonCallbackCaller), OriginX.Left, true, hardButtonScale);
      hardButtons[2] = new MenuButton(renderer, controller, font, "X BUTTON", new MenuButtonCallback(XButtonCallbackCaller), OriginX.Left, true, hardButtonScale);

      camera = new Camera();
      camera.Position = new Vector3(0, 0, 0);
      camera.Up = new Vector3(0, 1, 0);
      camera.Dir = new Vector3(0, 0, 1);
      camera.ZNear = 1f;
      camera.ZFar = 600;
      // Horizontal field of view of 60 degrees.
      camera.HorizontalFov = (float)System.Math.PI / 3f;

      this.renderer = renderer;
      // Hidden until FinishInitialization runs on the first tick.
      Visible = false;
      this.parent = parent;
      this.canBackOut = canBackOut;
      this.font = font;
      this.controller = controller;
      this.depth = -2f;

      // Starting at depth -2 and moving backward by 2 brings the new menu to 0, while the
      // recursion pushes each ancestor back by 2, e.g. the parent from 0 to 2.
      TransitionBackward();

      // With setText false the labels stay null, so all three hard buttons are placed off screen
      // until a subclass calls SetButtonText.
      if (setText)
      {
        if (canBackOut)
        {
          // Only Back has a callback, so on keyboard Select is cleared and only Back is drawn;
          // with a gamepad both show.
          this.SetButtonText("", null, "Select", null, "Back", MenuBackCallback);
        }
        else
        {
          this.SetButtonText("", null, "Select", null, "", null);
        }
      }
    }
    /// <summary>
    /// True until the first selectable item is added, which becomes the initial Selection.
    /// </summary>
    private bool firstSelectable = true;
    public int Selection { get; set; }

    protected MenuTitle AddTitle(string text, OriginX origin)
    {
      var item = new MenuTitle(renderer, controller, font, text, origin, 1.5f);
      AddMenuItem(item);
      return item;
    }

    protected MenuTitle AddTitle(string text)
    {
      var item = new MenuTitle(renderer, controller, font, text, OriginX.Left, 1.5f);
      AddMenuItem(item);
      return item;
    }

    protected MenuTitle AddTitle(string text, OriginX origin, float heightMultiplier)
    {
      var item = new MenuTitle(renderer, controller, font, text, origin, heightMultiplier);
      AddMenuItem(item);
      return item;
    }

    protected MenuTitle AddTitle(string text, float heightMultiplier)
    {
      var item = new MenuTitle(renderer, controller, font, text, OriginX.Left, heightMultiplier);
      AddMenuItem(item);
      return item;
    }

    protected MenuTitle AddTitle(string text, float heightMultiplier, float scale)
    {
      var item = new MenuTitle(renderer, controller, font, text, OriginX.Left, heightMultiplier, scale);
      AddMenuItem(item);
      return item;
    }

    /// <summary>
    /// Keeps every MenuButton at the widest button's width: adding widths 3 then 5 resizes both to
    /// 5, and a later width 4 is set to 5. Pivots and titles are not resized.
    /// </summary>
    protected void AddMenuItem(MenuItem item)
    {
      menuItems.Add(item);
      if (firstSelectable && item.Selectable)
      {
        Selection = menuItems.Count - 1;
        firstSelectable = false;
      }

      var button = item as MenuButton;
      if (button != null)
      {
        if (maxWidth < button.Width)
        {
          maxWidth = button.Width;
          foreach (var i in menuItems)
          {
            var b = i as MenuButton;
            if (b != null)
            {
              b.SetWidth(maxWidth);
            }
          }
        }
        else
        {
          button.SetWidth(maxWidth);
        }
      }
    }

    /// <summary>
    /// Shifts each later item up by the removed item's height and keeps Selection on the same item
    /// when it came after the removed one. Then it hilights the item that moved into the slot, or
    /// the new last item if the removed one was last, clamping Selection. The item must be in the
    /// list.
    /// </summary>
    protected void RemoveMenuItem(MenuItem item)
    {
      var i = menuItems.IndexOf(item);
      int j;
      for (j = i + 1; j < menuItems.Count; j++)
      {
        menuItems[j].Y -= menuItems[i].Height;
      }
      if (Selection > i) { Selection -= 1; }
      menuItems[i].RemoveItem(this);
      menuItems.RemoveAt(i);

      if (i < menuItems.Count)
      {
        menuItems[i].Hilight = true;
      }
      else if (menuItems.Count > 0)
      {
        if (Selection >= menuItems.Count) { Selection = menuItems.Count - 1; }
        menuItems[menuItems.Count - 1].Hilight = true;
      }
    }

    protected MenuButton AddButton(string text, MenuButtonCallback callback, bool enabled)
    {
      var item = new MenuButton(renderer, controller, font, text, callback, OriginX.Left, enabled);
      AddMenuItem(item);
      return item;
    }

    protected MenuButton AddButton(string text, MenuButtonCallback callback)
    {
      var item = new MenuButton(renderer, controller, font, text, callback, OriginX.Left);
      AddMenuItem(item);
      return item;
    }

    protected MenuButton AddButton(string text, MenuButtonCallback callback, float scale)
    {
      var item = new MenuButton(renderer, controller, font, text, callback, OriginX.Left, true, scale);
      AddMenuItem(item);
      return item;
    }

    protected MenuButton AddButton(string text, MenuButtonCallback callback, OriginX origin)
    {
      var item = new MenuButton(renderer, controller, font, text, callback, origin);
      AddMenuItem(item);
      return item;
    }

    protected MenuPivot AddPivot(string text, string[] options, int initialSelection, float settingsWidth, MenuPivotCallback callback)
    {
      return AddPivot(text, options, initialSelection, settingsWidth, callback, 1, false);
    }

    protected MenuPivot AddPivot(string text, string[] options, int initialSelection, float settingsWidth, MenuPivotCallback callback, float scale)
    {
      return AddPivot(text, options, initialSelection, settingsWidth, callback, scale, false);
    }

    protected MenuPivot AddPivot(string text, string[] options, int initialSelection, float settingsWidth, MenuPivotCallback callback, float scale, bool allowCycle)
    {
      var item = new MenuPivot(renderer, font, text, options, initialSelection, callback, settingsWidth, scale, allowCycle);
      AddMenuItem(item);
      return item;
    }
    private bool hilightEnabled = true;

    /// <summary>
    /// Whether or not the current hilighted item should visually appear 'hilighted'
    /// </summary>
    public bool HilightEnabled
    {
      get { return hilightEnabled; }
      // Requires Selection to index an existing item.
      set
      {
        hilightEnabled = value;
        menuItems[Selection].Hilight = hilightEnabled;
      }
    }

    /// <summary>
    /// Runs once, on the first tick: items stack from y = 0 by their heights, e.g. heights 1, 1.5,
    /// 1 give y = 0, 1, 2.5. AddItem attaches each item, then the small and hard buttons, to this
    /// layer.
    /// </summary>
    private void FinishInitialization()
    {
      if (initialized) { return; }

      this.Visible = true;

      // Degrees become radians, e.g. YAngle -20 gives about -0.349.
      fontTransform = Matrix.Multiply(Matrix.CreateTranslation(Translation), Matrix.Multiply(Matrix.CreateRotationX(XAngle / 180f * MathHelper.Pi), Matrix.CreateRotationY(YAngle / 180f * MathHelper.Pi)));

      initialized = true;
      float x = 0, y = 0, width = 0, prevY = 0;
      for (var i = 0; i < menuItems.Count; i++)
      {
        // The small-button row takes a gap the height of the first small button before the item at
        // smallButtonI, and prevY records where the row sits.
        if (i == smallButtonI)
        {
          prevY = y;
          y += smallButtons[0].Height;
        }
        menuItems[i].X = x;
        menuItems[i].Y = y;
        y += menuItems[i].Height;
        width = System.Math.Max(width, menuItems[i].Width * menuItems[i].Width);
        menuItems[i].AddItem(this);
      }

      // The loop never reaches smallButtonI when the row was added after the last item, so prevY
      // is set here instead.
      if (menuItems.Count == smallButtonI) { prevY = y; } // Catch when there's simply no items. Not the best, but productive.

      if (Selection < menuItems.Count)
      {
        menuItems[Selection].Hilight = hilightEnabled;
      }

      // Small buttons are right-aligned leftward from x = 2, 0.05 apart: widths 0.5 then 0.3 (last
      // handled first) put the last at 1.7 and the other at 1.15.
      x = 2;
      for (var i = smallButtons.Length - 1; i >= 0; i--)
      {
        var it = smallButtons[i];
        it.X = x - it.Width;
        x -= it.Width + 0.05f;
        it.Y = prevY;
        it.AddItem(this);
      }

      hardButtons[0].AddItem(this);
      hardButtons[1].AddItem(this);
      hardButtons[2].AddItem(this);
    }

    public delegate void SignInDelegate();

    public bool Transitioning
    {
      get { return transitioning; }
    }

    protected void TransitionForward()
    {
      TransitionForward(true);
    }

    /// <summary>
    /// Lowers depth by TransitionDepth; with shouldKill the menu is popped when done. The parent
    /// also moves forward without being killed, e.g. from 2 back to 0.
    /// </summary>
    public virtual void TransitionForward(bool shouldKill)
    {
      transitionT = 0;
      transitioning = true;
      transitioningForward = true;
      this.transitionKillWhenComplete = shouldKill;
      initialDepth = depth;
      transitionDepth = depth - TransitionDepth;
      if (parent != null)
      {
        parent.TransitionForward(false);
      }
    }

    /// <summary>
    /// The child's constructor has already started the transitions that push this menu back.
    /// </summary>
    public void SubMenu(MenuBase menu)
    {
      LayerManager.Push(menu);
    }

    private void TrySignInLoadData(SignInDelegate sIn, IController controller, ILoader content, bool extraTransition)
    {
      DallaLio.Game.PlayerSettingsManager.LoadPlayerSettings(DallaLio.Game.PlayerManager.GetPlayer(controller), false);
      sIn();
    }

    /// <summary>
    /// Pushes a name-selection menu when the controller has no player or force is set, running sIn
    /// after it, preceded by a backward transition of this menu if extraTransition is set;
    /// otherwise loads the player's settings and runs sIn at once.
    /// </summary>
    public void TrySignIn(ILoader content, IController controller, bool online, bool extraTransition, bool force, SignInDelegate sIn)
    {
      var info = DallaLio.Game.PlayerManager.GetPlayer(controller);
      if (info == null || force)
      {
        LayerManager.Push(new PlayerNameSelect(renderer, content, this, font, controller, () =>
        {
          if (extraTransition)
          {
            TransitionBackward();
          }
          sIn();
        }));
      }
      else
      {
        TrySignInLoadData(sIn, controller, content, extraTransition);
      }
    }

    public void SubMenuSignIn(MenuBase menu, ILoader content, bool online)
    {
      SubMenuSignIn(content, online, delegate { return menu; });
    }

    /// <summary>
    /// Signs in with the controller that last made a menu selection, then makes that player
    /// Player1, clears Player2, pushes the menu from callback and applies the player's screen size.
    /// </summary>
    public void SubMenuSignIn(ILoader content, bool online, CreateMenuCallback callback)
    {
      var whichController = controller.GetLastMenuSelectController();
      TrySignIn(content, whichController, online, true, false, delegate
      {
        var player = DallaLio.Game.PlayerManager.GetPlayer(whichController);
        DallaLio.Game.PlayerManager.Player1 = player;
        DallaLio.Game.PlayerManager.Player2 = null;

        var settings = DallaLio.Game.PlayerSettingsManager.GetSettings(player);
        LayerManager.Push(callback());
        renderer.ScreenPercent = settings.ScreenSize;
      });
    }

    protected virtual bool CanExit(bool forceExit) { return true; }
    protected virtual void OnExit() { }

    public void ExitMenu()
    {
      ExitMenu(false);
    }

    protected bool BackingOutFromInput { get; private set; }

    /// <summary>
    /// Subclasses may veto through CanExit; alwaysExit is passed on so they can tell a forced exit
    /// apart.
    /// </summary>
    public void ExitMenu(bool alwaysExit)
    {
      if (CanExit(alwaysExit) == false) { return; }

      this.TransitionForward();
    }

    /// <summary>
    /// Raises depth by TransitionDepth without killing; the recursion pushes every ancestor back
    /// one step too.
    /// </summary>
    public virtual void TransitionBackward()
    {
      transitionT = 0;
      transitioning = true;
      transitionKillWhenComplete = false;
      transitioningForward = false;
      initialDepth = depth;
      transitionDepth = depth + TransitionDepth;
      if (parent != null)
      {
        parent.TransitionBackward();
      }
    }

    protected override void DrawInternal()
    {
      base.DrawInternal();
    }

    protected override void TickInternal(float dt)
    {
      FinishInitialization();

      if (transitioning)
      {
        // With TransitionDuration 10 the transition completes once dt sums to 10. Smooth timing
        // eases t as sin(t·π/2), e.g. 0.5 becomes about 0.707.
        transitionT += (1f / TransitionDuration) * dt;
        var t = MathHelper.Clamp(transitionT, 0, 1);
        if (SmoothTransition)
        {
          t = (float)System.Math.Sin(t * 0.5f * System.Math.PI);
        }
        // Hard buttons fade in on the menu reaching the front (forward from 2, backward from below
        // 0) and fade out on the one leaving it (from 0 either way).
        if (transitioningForward)
        {
          if (initialDepth == TransitionDepth) { hardButtonAlpha = t; }
          else if (initialDepth == 0) { hardButtonAlpha = 1 - t; }
        }
        else
        {
          if (initialDepth < 0) { hardButtonAlpha = t; }
          else if (initialDepth == 0) { hardButtonAlpha = 1 - t; }
          else { hardButtonAlpha = 0; }
        }
        depth = initialDepth + (transitionDepth - initialDepth) * t;
        // A killed menu pops, cleans up its items and calls OnExit, then passes an ExitAllMenus
        // cascade to its parent unless the parent is of the stop type; a non-killed transition
        // just ends.
        if (transitionT >= 1)
        {
          if (transitionKillWhenComplete)
          {
            LayerManager.Pop();
            foreach (var item in menuItems)
            {
              item.Cleanup();
            }
            OnExit();
            if (exitParent && parent != null &&
               (exitParentStopType == null || parent.GetType() != exitParentStopType))
            {
              parent.exitParent = true;
              parent.exitParentStopType = exitParentStopType;
              parent.TransitionDuration = TransitionDuration;
              parent.SmoothTransition = SmoothTransition;
              parent.ExitMenu(true);
            }
          }
          else { transitioning = false; }
        }
      }
      else if (this == LayerManager.Top())
      {
        // The top menu settles at depth 0 with fully visible hard buttons.
        hardButtonAlpha = 1;
        depth = 0;
      }
      else if (LayerManager.Top() is MenuBackdrop == false)
      {
        // Under another layer that is not a MenuBackdrop the hard buttons are hidden; under a
        // backdrop their alpha is kept.
        hardButtonAlpha = 0;
      }

      var proj = camera.CreateProj(ProcyonContext.Renderer.LetterboxViewport.Width, ProcyonContext.Renderer.LetterboxViewport.Height);
      var view = camera.CreateView();
      var camMat = view * proj;

      // Items are moved along z by depth*10, then tilted by fontTransform and projected by the
      // camera.
      var transform = Matrix.Multiply(Matrix.Multiply(Matrix.CreateTranslation(new Vector3(0, 0, depth * 10)), fontTransform), camMat);

      base.TickInternal(dt);

      float buttonX = Width;
      // Hard buttons share the bottom row, laid out right to left in B, A, X order 2 units apart,
      // with an identity transform so depth does not move them.
      float buttonY = Height - hardButtons[0].Height;
      foreach (var it in smallButtons)
      {
        // Positive depth dims as 1/(1+depth): a parent pushed to 2 draws at one third brightness.
        it.Brightness = 1f / (1f + System.Math.Max(0, depth));
        it.PrepareDraw(transform);
      }

      for (int i = 0; i < 3; ++i)
      {
        if (!string.IsNullOrEmpty(buttonStrings[i]))
        {
          hardButtons[i].Y = buttonY;
          hardButtons[i].X = buttonX - hardButtons[i].Width;
          buttonX = hardButtons[i].X - 2f;
        }
        else
        {
          // An empty label moves its button to x = 1e6, off screen.
          hardButtons[i].X = 1e06f;
        }
        hardButtons[i].Alpha = hardButtonAlpha;
        hardButtons[i].PrepareDraw(Matrix.Identity, true);
      }

      for (var i = 0; i < menuItems.Count; i++)
      {
        menuItems[i].Brightness = 1f / (1f + System.Math.Max(0, depth));
        menuItems[i].PrepareDraw(transform);
      }

      // Input is ignored while a transition runs.
      if (transitioning) { return; }

      // Handle menuling.
      if (AllowInput)
      {
        int j;
        // The up/down search loops and HandleInput require at least one selectable item; without
        // one, the do-while searches would never end.
        bool menuItemsCanSelect = false;
        foreach (var item in menuItems)
        {
          if (item.Selectable)
          {
            menuItemsCanSelect = true;
            break;
          }
        }

        foreach (var button in smallButtons)
        {
          if (LayerManager.Top() == this && controller.AllowCursor && button.TestMouse() == true)
          {
            button.Hilight = true;
          }
          else
          {
            button.Hilight = false;
          }
        }

        for (j = 0; j < 3; j++)
        {
          if (LayerManager.Top() == this && controller.AllowCursor && hardButtons[j].TestMouse())
          {
            hardButtons[j].Hilight = true;
          }
          else
          {
            hardButtons[j].Hilight = false;
          }
        }

        // Hovering the cursor over an item moves the selection to it, only while this menu is on
        // top.
        if (menuItemsCanSelect && LayerManager.Top() == this && controller.AllowCursor)
        {
          for (j = 0; j < menuItems.Count; j++)
          {
            var item = menuItems[j];
            bool hit = item.TestMouse();
            if (hit && j != Selection)
            {
              menuItems[Selection].Hilight = false;
              Selection = j;
              menuItems[Selection].Hilight = true;
              ProcyonContext.SoundEffects.Play("UI_MenuScroll");
            }
          }
        }

        // Up and down wrap around and skip unselectable items, e.g. with three items Selection 0
        // goes up to 2; the sound plays only if the selection changed.
        if (controller.MenuUp && menuItemsCanSelect == true)
        {
          int sel = Selection;
          menuItems[Selection].Hilight = false;
          do
          {
            if (Selection == 0) { Selection = menuItems.Count - 1; }
            else { Selection -= 1; }
          }
          while (!menuItems[Selection].Selectable);
          menuItems[Selection].Hilight = hilightEnabled;
          if (Selection != sel) { ProcyonContext.SoundEffects.Play("UI_MenuScroll"); }
        }
        else if (controller.MenuDown && menuItemsCanSelect == true)
        {
          int sel = Selection;
          menuItems[Selection].Hilight = false;
          do
          {
            Selection = (Selection + 1) % menuItems.Count;
          }
          while (!menuItems[Selection].Selectable);
          menuItems[Selection].Hilight = hilightEnabled;
          if (sel != Selection) { ProcyonContext.SoundEffects.Play("UI_MenuScroll"); }
        }
        else if (AllowSpacebar && controller.MenuSelect && hardCallbacks[1] != null && (Selection >= menuItems.Count || !(menuItems[Selection] is MenuButton)))
        {
          // Select runs the A callback only when the selection is not a MenuButton; a selected
          // MenuButton gets the input through HandleInput instead. The checks form an else-if
          // chain, so one action is handled per tick.
          ProcyonContext.SoundEffects.Play("UI_MenuForward");
          AButtonCallbackCaller();
        }
        else if (!AllowSpacebar && controller.MenuSelectNoSpace && hardCallbacks[1] != null && (Selection >= menuItems.Count || !(menuItems[Selection] is MenuButton)))
        {
          // With AllowSpacebar off, the select flag that excludes the spacebar is checked instead;
          // AllowBackspace chooses the back flag the same way.
          ProcyonContext.SoundEffects.Play("UI_MenuForward");
          AButtonCallbackCaller();
        }
        else if (AllowBackspace && controller.MenuBack && hardCallbacks[0] != null)
        {
          ProcyonContext.SoundEffects.Play("UI_MenuBackward");
          BButtonCallbackCaller();
        }
        else if (!AllowBackspace && controller.MenuBackNoBackspace && hardCallbacks[0] != null)
        {
          ProcyonContext.SoundEffects.Play("UI_MenuBackward");
          BButtonCallbackCaller();
        }
        else if (controller.MenuX && hardCallbacks[2] != null)
        {
          ProcyonContext.SoundEffects.Play("UI_MenuForward");
          XButtonCallbackCaller();
        }
        else if (menuItemsCanSelect)
        {
          menuItems[Selection].HandleInput(controller);
        }
      }

      foreach (var button in smallButtons)
      {
        // Small and hard buttons are prepared again after input handling, which may have changed
        // their Hilight.
        button.PrepareDraw(transform);
      }
      for (int j = 0; j < 3; ++j)
      {
        hardButtons[j].PrepareDraw(Matrix.Identity, true);
      }
    }

    protected void MenuBackCallback()
    {
      // Records that the exit came from input before starting it.
      BackingOutFromInput = true;
      ExitMenu();
    }

    /// <summary>
    /// Runs the stored B action if any; it already ignores presses during transitions.
    /// </summary>
    private void BButtonCallbackCaller()
    {
      if (hardCallbacks[0] != null)
      {
        hardCallbacks[0]();
      }
    }

    private void AButtonCallbackCaller()
    {
      if (hardCallbacks[1] != null)
      {
        hardCallbacks[1]();
      }
    }

    private void XButtonCallbackCaller()
    {
      if (hardCallbacks[2] != null)
      {
        hardCallbacks[2]();
      }
    }
  }
}
