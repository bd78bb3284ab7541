/*
 * Shows a one-button menu layer with no parent and no back-out, whose A button, labelled Skip,
 * runs the action given at construction.
 */
using System;
using DallaLio.Link;
using DallaLio.UI;
using ProcyonPlatform.Math;
using DallaLio.Layers;
using DallaLio.Game;

namespace DallaLio.Game.Enemies {
  class Boss5Skip : MenuBase, IGamerRequired {
    Action skipAction;
    public Boss5Skip(IRenderer renderer, IFont font, IController controller, Action skipAction) : base(renderer, null, font, controller, false) {
      this.skipAction = skipAction;
      this.SetButtonText("", null, "Skip", SkipBriefing, "", null);
    }
    private void SkipBriefing(){
      skipAction();
    }
  }

}
