/*
 * Stand-in for MMHOOK's On.Celeste: an event for each hooked method. Calling the game's method runs
 * its hooks, the last added outermost, each with orig the next one in, down to the method's body.
 */
using System;
using Celeste;
using Microsoft.Xna.Framework;
using GameLevel = Celeste.Level;
using GamePlayer = Celeste.Player;
using GameStrawberry = Celeste.Strawberry;

namespace On
{
    internal static class HookChain
    {
        /// <summary>
        /// Unlike MMHOOK, where adding a handler to one of these events detours the game's method
        /// itself, a hook here runs only when a call goes through the delegate that a Chain method
        /// returns. Wrap builds that delegate from the subscribers at the moment it is called, in
        /// subscription order, so the last-added hook ends up outermost. With no subscribers, it
        /// returns the body unchanged.
        /// </summary>
        public static TOrig Wrap<THook, TOrig>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            foreach (THook hook in hooks?.GetInvocationList() ?? Array.Empty<Delegate>())
                body = wrap(hook, body);
            return body;
        }
    }
}

namespace On.Celeste
{
    public static class Level
    {
        public delegate void orig_Update(GameLevel self);
        public delegate void hook_Update(orig_Update orig, GameLevel self);
        public static event hook_Update Update;
        internal static orig_Update ChainUpdate(orig_Update body) =>
            HookChain.Wrap(Update, body, (hook, orig) => self => hook(orig, self));

        public delegate void orig_TransitionTo(GameLevel self, LevelData next, Vector2 direction);
        public delegate void hook_TransitionTo(orig_TransitionTo orig, GameLevel self, LevelData next, Vector2 direction);
        public static event hook_TransitionTo TransitionTo;
        internal static orig_TransitionTo ChainTransitionTo(orig_TransitionTo body) =>
            HookChain.Wrap(TransitionTo, body, (hook, orig) => (self, next, direction) => hook(orig, self, next, direction));
    }

    public static class Strawberry
    {
        public delegate void orig_OnCollect(GameStrawberry self);
        public delegate void hook_OnCollect(orig_OnCollect orig, GameStrawberry self);
        public static event hook_OnCollect OnCollect;
        internal static orig_OnCollect ChainOnCollect(orig_OnCollect body) =>
            HookChain.Wrap(OnCollect, body, (hook, orig) => self => hook(orig, self));
    }

    public static class Player
    {
        public delegate PlayerDeadBody orig_Die(GamePlayer self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate PlayerDeadBody hook_Die(orig_Die orig, GamePlayer self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public static event hook_Die Die;
        internal static orig_Die ChainDie(orig_Die body) =>
            HookChain.Wrap(Die, body, (hook, orig) => (self, direction, evenIfInvincible, registerDeathInStats) =>
                hook(orig, self, direction, evenIfInvincible, registerDeathInStats));

        public delegate void orig_DashBegin(GamePlayer self);
        public delegate void hook_DashBegin(orig_DashBegin orig, GamePlayer self);
        public static event hook_DashBegin DashBegin;
        internal static orig_DashBegin ChainDashBegin(orig_DashBegin body) =>
            HookChain.Wrap(DashBegin, body, (hook, orig) => self => hook(orig, self));

        public delegate void orig_Jump(GamePlayer self, bool particles, bool playSfx);
        public delegate void hook_Jump(orig_Jump orig, GamePlayer self, bool particles, bool playSfx);
        public static event hook_Jump Jump;
        internal static orig_Jump ChainJump(orig_Jump body) =>
            HookChain.Wrap(Jump, body, (hook, orig) => (self, particles, playSfx) => hook(orig, self, particles, playSfx));

        public delegate void orig_set_Ducking(GamePlayer self, bool value);
        public delegate void hook_set_Ducking(orig_set_Ducking orig, GamePlayer self, bool value);
        public static event hook_set_Ducking set_Ducking;
        internal static orig_set_Ducking ChainSetDucking(orig_set_Ducking body) =>
            HookChain.Wrap(set_Ducking, body, (hook, orig) => (self, value) => hook(orig, self, value));

        public delegate bool orig_Pickup(GamePlayer self, Holdable pickup);
        public delegate bool hook_Pickup(orig_Pickup orig, GamePlayer self, Holdable pickup);
        public static event hook_Pickup Pickup;
        internal static orig_Pickup ChainPickup(orig_Pickup body) =>
            HookChain.Wrap(Pickup, body, (hook, orig) => (self, pickup) => hook(orig, self, pickup));

        public delegate void orig_Throw(GamePlayer self);
        public delegate void hook_Throw(orig_Throw orig, GamePlayer self);
        public static event hook_Throw Throw;
        internal static orig_Throw ChainThrow(orig_Throw body) =>
            HookChain.Wrap(Throw, body, (hook, orig) => self => hook(orig, self));

        public delegate int orig_ClimbUpdate(GamePlayer self);
        public delegate int hook_ClimbUpdate(orig_ClimbUpdate orig, GamePlayer self);
        public static event hook_ClimbUpdate ClimbUpdate;
        internal static orig_ClimbUpdate ChainClimbUpdate(orig_ClimbUpdate body) =>
            HookChain.Wrap(ClimbUpdate, body, (hook, orig) => self => hook(orig, self));
    }
}
