/*
 * Buzzes the matching settings submenu when the local player dies, dashes, jumps, starts ducking,
 * picks something up, throws, climbs, changes screen or collects a strawberry. Register subscribes
 * one handler to each of nine On.Celeste hooks, and Unregister removes the same nine. The two must
 * be called in pairs, because each extra Register adds another subscription and so another buzz
 * per event. The handlers share no state except CelesteButtplugModule.Settings, which must already
 * be set before the first hooked call.
 */
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteButtplug
{
    /// <summary>
    /// Hooks the game's methods and buzzes the matching settings submenu when the local player or
    /// the level does something. Each hook runs the game's method first and returns its result.
    /// </summary>
    public static class Events
    {
        public static void Register()
        {
            On.Celeste.Player.Die += PlayerOnDie;
            On.Celeste.Player.DashBegin += PlayerOnDashBegin;
            On.Celeste.Player.Jump += PlayerOnJump;
            On.Celeste.Player.set_Ducking += PlayerOnSetDucking;
            On.Celeste.Player.Pickup += PlayerOnPickup;
            On.Celeste.Player.Throw += PlayerOnThrow;
            On.Celeste.Player.ClimbUpdate += PlayerOnClimbUpdate;
            On.Celeste.Level.TransitionTo += LevelOnTransitionTo;
            On.Celeste.Strawberry.OnCollect += StrawberryOnCollect;
        }

        public static void Unregister()
        {
            // Each -= must name the same method as its += in Register, or that hook stays on.
            On.Celeste.Player.Die -= PlayerOnDie;
            On.Celeste.Player.DashBegin -= PlayerOnDashBegin;
            On.Celeste.Player.Jump -= PlayerOnJump;
            On.Celeste.Player.set_Ducking -= PlayerOnSetDucking;
            On.Celeste.Player.Pickup -= PlayerOnPickup;
            On.Celeste.Player.Throw -= PlayerOnThrow;
            On.Celeste.Player.ClimbUpdate -= PlayerOnClimbUpdate;
            On.Celeste.Level.TransitionTo -= LevelOnTransitionTo;
            On.Celeste.Strawberry.OnCollect -= StrawberryOnCollect;
        }

        /// <summary>
        /// Die returns null when the player does not die, for example while invincible.
        /// </summary>
        private static PlayerDeadBody PlayerOnDie(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            // orig runs first because only its result shows whether a death actually happened.
            PlayerDeadBody body = orig(self, direction, evenIfInvincible, registerDeathInStats);
            if (body != null)
                CelesteButtplugModule.Settings.OnDie.Buzz();
            return body;
        }

        private static void PlayerOnDashBegin(On.Celeste.Player.orig_DashBegin orig, Player self)
        {
            orig(self);
            CelesteButtplugModule.Settings.OnDash.Buzz();
        }

        private static void PlayerOnJump(On.Celeste.Player.orig_Jump orig, Player self, bool particles, bool playSfx)
        {
            orig(self, particles, playSfx);
            CelesteButtplugModule.Settings.OnJump.Buzz();
        }

        /// <summary>
        /// The setter runs every frame the player is ducking, so only the start of a duck counts.
        /// </summary>
        private static void PlayerOnSetDucking(On.Celeste.Player.orig_set_Ducking orig, Player self, bool value)
        {
            bool wasDucking = self.Ducking;
            orig(self, value);
            // For a duck held over three frames the setter sees true, true, true: only the first
            // call finds wasDucking false and Ducking true, so there is one buzz, and setting
            // false never buzzes.
            if (!wasDucking && self.Ducking)
                CelesteButtplugModule.Settings.OnSqueesh.Buzz();
        }

        private static bool PlayerOnPickup(On.Celeste.Player.orig_Pickup orig, Player self, Holdable pickup)
        {
            // orig returns false when the pickup fails, and that result goes back unchanged so the
            // game's caller still sees it.
            bool pickedUp = orig(self, pickup);
            if (pickedUp)
                CelesteButtplugModule.Settings.OnPickup.Buzz();
            return pickedUp;
        }

        private static void PlayerOnThrow(On.Celeste.Player.orig_Throw orig, Player self)
        {
            orig(self);
            CelesteButtplugModule.Settings.OnThrow.Buzz();
        }

        private static int PlayerOnClimbUpdate(On.Celeste.Player.orig_ClimbUpdate orig, Player self)
        {
            int state = orig(self);
            // Buzz is called on every climbing frame, whatever state orig returns; that state is
            // passed on untouched so the player's state machine keeps working.
            CelesteButtplugModule.Settings.WhileClimbing.Buzz();
            return state;
        }

        private static void LevelOnTransitionTo(On.Celeste.Level.orig_TransitionTo orig, Level self, LevelData next, Vector2 direction)
        {
            orig(self, next, direction);
            CelesteButtplugModule.Settings.OnScreenTransition.Buzz();
        }

        private static void StrawberryOnCollect(On.Celeste.Strawberry.orig_OnCollect orig, Strawberry self)
        {
            orig(self);
            CelesteButtplugModule.Settings.OnBerryCollected.Buzz();
        }
    }
}
