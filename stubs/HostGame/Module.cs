// Stand-in for the host game: the sub-module base class the host creates from SubModule.xml.
using TaleWorlds.Core;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad() { }
        protected virtual void OnBeforeInitialModuleScreenSetAsRoot() { }
        protected virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
        public virtual void OnNewGameCreated(Game game, object initializerObject) { }
        protected virtual void OnApplicationTick(float dt) { }
    }
}
