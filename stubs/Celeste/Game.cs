/*
 * Stand-in for the Celeste classes whose methods the mod hooks. Each such method runs its
 * On.Celeste hooks around a body that does the least of what the game does there.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class LevelData
    {
    }

    public class Level : Scene
    {
        public Rectangle Bounds;

        /// <summary>
        /// Runs only the Level.Update hooks; the game's Level.Update also updates every entity in
        /// the scene, which this body does not.
        /// </summary>
        public void Update() => On.Celeste.Level.ChainUpdate(_ => { })(this);

        public void TransitionTo(LevelData next, Vector2 direction) =>
            On.Celeste.Level.ChainTransitionTo((_, _, _) => { })(this, next, direction);
    }

    public class Holdable
    {
    }

    public class PlayerDeadBody : Entity
    {
    }

    public class Strawberry : Entity
    {
        public void OnCollect() => On.Celeste.Strawberry.ChainOnCollect(_ => { })(this);
    }

    public class Player : Entity
    {
        public const int StClimb = 1;

        public bool Dead;
        public Holdable Holding;
        private bool ducking;

        /// <summary>
        /// A player that is dead already does not die again: that call returns null.
        /// </summary>
        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) =>
            On.Celeste.Player.ChainDie((self, _, _, _) =>
            {
                if (self.Dead)
                    return null;
                self.Dead = true;
                PlayerDeadBody body = new() { Position = self.Position };
                self.Scene?.Add(body);
                return body;
            })(this, direction, evenIfInvincible, registerDeathInStats);

        public void DashBegin() => On.Celeste.Player.ChainDashBegin(_ => { })(this);

        public void Jump(bool particles = true, bool playSfx = true) =>
            On.Celeste.Player.ChainJump((_, _, _) => { })(this, particles, playSfx);

        public bool Ducking
        {
            get => ducking;
            set => On.Celeste.Player.ChainSetDucking((self, on) => self.ducking = on)(this, value);
        }

        public bool Pickup(Holdable pickup) =>
            On.Celeste.Player.ChainPickup((self, holdable) =>
            {
                if (self.Holding != null)
                    return false;
                self.Holding = holdable;
                return true;
            })(this, pickup);

        public void Throw() => On.Celeste.Player.ChainThrow(self => self.Holding = null)(this);

        /// <summary>
        /// Always returns StClimb, unlike the game, which returns whichever state the player moves
        /// to.
        /// </summary>
        public int ClimbUpdate() => On.Celeste.Player.ChainClimbUpdate(_ => StClimb)(this);
    }
}
