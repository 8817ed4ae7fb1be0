/*
 * Stand-in for the CelesteNet.Client mod, version 2.4.2: its module, and the ghost that stands for
 * another player in the level. The real mod animates a ghost and lets it die when its server says
 * so; here Play and Die are public, so that the host can do it.
 */
using System.Runtime.CompilerServices;
using Celeste.Mod.CelesteNet.DataTypes;
using Monocle;

namespace Celeste.Mod.CelesteNet.Client
{
    public class CelesteNetClientModule : EverestModule
    {
        public CelesteNetClientModule()
        {
            Metadata = new EverestModuleMetadata { Name = "CelesteNet.Client", VersionString = "2.4.2" };
        }

        public override void Load()
        {
        }

        public override void Unload()
        {
        }
    }
}

namespace Celeste.Mod.CelesteNet.DataTypes
{
    public class DataPlayerInfo
    {
        public string FullName;
    }
}

namespace Celeste.Mod.CelesteNet.Client.Entities
{
    public class Ghost : Entity
    {
        public DataPlayerInfo PlayerInfo;
        internal Sprite Sprite = new();

        public void Play(string animation) => Sprite.Play(animation);

        public void Die() => HandleDeath();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleDeath()
        {
            Scene.Add(new PlayerDeadBody { Position = Position });
        }
    }
}
