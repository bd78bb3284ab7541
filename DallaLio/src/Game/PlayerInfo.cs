/*
 * Pairs a controller with a tag string, both fixed at construction; settings are cached and files
 * are named by that tag.
 */
using DallaLio.Link;
using DallaLio.Assets;

namespace DallaLio.Game
{
    public class PlayerInfo
    {

        #region Accessors

        public string Gamertag { get; private set; }
        public bool AllowOnline { get { return true; } }
        public IController Controller { get; private set; }

        #endregion

        public PlayerInfo(IController controller, string tag)
        {
            Gamertag = tag;
            Controller = controller;
        }

        public void LoadProfile()
        {

        }

    }
}
