using System;

namespace Celeste.Mod.CelesteButtplug
{
    /// <summary>
    /// What other players' ghosts do, raised by MultiplayerHooksManager. Death is also called from
    /// the IL that it adds to the ghost's HandleDeath.
    /// </summary>
    public static class MultiplayerEvents
    {
        public static event Action OnDeath;
        public static event Action OnDash;
        public static event Action OnJump;
        public static event Action OnSqueesh;
        public static event Action OnPickup;
        public static event Action OnThrow;

        public static void Death() => OnDeath?.Invoke();
        public static void Dash() => OnDash?.Invoke();
        public static void Jump() => OnJump?.Invoke();
        public static void Squeesh() => OnSqueesh?.Invoke();
        public static void Pickup() => OnPickup?.Invoke();
        public static void Throw() => OnThrow?.Invoke();
    }
}
