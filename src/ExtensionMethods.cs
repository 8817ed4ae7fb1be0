/*
 * Maps a progress value through a chosen easing curve, with one formula for each enum member. The
 * module passes in the remaining fraction of a trigger's duration, falling from 1 toward 0, and
 * multiplies the result by strength.
 */
using System;

namespace Celeste.Mod.CelesteButtplug
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Most curves map 0 to 0 and 1 to 1, but Back and Elastic leave that range. For example,
        /// EaseInBack at 0.5 gives 2.70158 times 0.125 minus 1.70158 times 0.25, which is about
        /// -0.088. Nothing here clamps the result.
        /// </summary>
        public static double GetEasedValue(this EasingFunction easingFunction, float x)
        {
            // The Elastic and Expo arms return x unchanged at their exact endpoints instead of
            // using the formula. EaseOutBounce picks one of four parabola pieces by range, and its
            // x -= only shifts the local copy; for 0.2, which is below 1/2.75, the first piece
            // gives 7.5625 times 0.04 = 0.3025. EaseInBounce mirrors it, so an input of 0.8 gives
            // 1 - 0.3025 = 0.6975. Any unlisted value falls through to linear.
            return easingFunction switch
            {
                EasingFunction.Linear => x,
                EasingFunction.EaseInSine => 1 - Math.Cos(x * Math.PI / 2),
                EasingFunction.EaseOutSine => Math.Sin(x * Math.PI / 2),
                EasingFunction.EaseInOutSine => -(Math.Cos(Math.PI * x) - 1) / 2,
                EasingFunction.EaseInCubic => x * x * x,
                EasingFunction.EaseOutCubic => 1 - Math.Pow(1 - x, 3),
                EasingFunction.EaseInOutCubic => x < 0.5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2,
                EasingFunction.EaseInQuint => x * x * x * x * x,
                EasingFunction.EaseOutQuint => 1 - Math.Pow(1 - x, 5),
                EasingFunction.EaseInOutQuint => x < 0.5 ? 16 * x * x * x * x * x : 1 - Math.Pow(-2 * x + 2, 5) / 2,
                EasingFunction.EaseInCirc => 1 - Math.Sqrt(1 - Math.Pow(x, 2)),
                EasingFunction.EaseOutCirc => Math.Sqrt(1 - Math.Pow(x - 1, 2)),
                EasingFunction.EaseInOutCirc => x < 0.5 ? (1 - Math.Sqrt(1 - Math.Pow(2 * x, 2))) / 2 : (Math.Sqrt(1 - Math.Pow(-2 * x + 2, 2)) + 1) / 2,
                EasingFunction.EaseInElastic => x is 0 or 1 ? x : -Math.Pow(2, 10 * x - 10) * Math.Sin((x * 10 - 10.75) * 2.0943951023931953),
                EasingFunction.EaseOutElastic => x is 0 or 1 ? x : Math.Pow(2, -10 * x) * Math.Sin((x * 10 - 0.75) * 2.0943951023931953) + 1,
                EasingFunction.EaseInOutElastic => x is 0 or 1 ? x : x < 0.5 ? -(Math.Pow(2, 20 * x - 10) * Math.Sin((20 * x - 11.125) * 1.3962634015954636)) / 2 : Math.Pow(2, -20 * x + 10) * Math.Sin((20 * x - 11.125) * 1.3962634015954636) / 2 + 1,
                EasingFunction.EaseInQuad => x * x,
                EasingFunction.EaseOutQuad => 1 - (1 - x) * (1 - x),
                EasingFunction.EaseInOutQuad => x < 0.5 ? 2 * x * x : 1 - Math.Pow(-2 * x + 2, 2) / 2,
                EasingFunction.EaseInQuart => x * x * x * x,
                EasingFunction.EaseOutQuart => 1 - Math.Pow(1 - x, 4),
                EasingFunction.EaseInOutQuart => x < 0.5 ? 8 * x * x * x * x : 1 - Math.Pow(-2 * x + 2, 4) / 2,
                EasingFunction.EaseInExpo => x == 0 ? x : Math.Pow(2, 10 * x - 10),
                EasingFunction.EaseOutExpo => x == 1 ? x : 1 - Math.Pow(2, -10 * x),
                EasingFunction.EaseInOutExpo => x is 0 or 1 ? x : x < 0.5 ? Math.Pow(2, 20 * x - 10) / 2 : (2 - Math.Pow(2, -20 * x + 10)) / 2,
                EasingFunction.EaseInBack => 2.70158 * x * x * x - 1.70158 * x * x,
                EasingFunction.EaseOutBack => 1 + 2.70158 * Math.Pow((x - 1), 3) + 1.70158 * Math.Pow((x - 1), 2),
                EasingFunction.EaseInOutBack => x < 0.5 ? (Math.Pow(2 * x, 2) * (7.189819 * x - 2.5949095)) / 2 : (Math.Pow(2 * x - 2, 2) * (3.5949095 * (x * 2f - 2f) + 2.5949095) + 2) / 2,
                EasingFunction.EaseInBounce => 1 - GetEasedValue(EasingFunction.EaseOutBounce, 1 - x),
                EasingFunction.EaseOutBounce => x switch
                {
                    < 1f / 2.75f => 7.5625f * x * x,
                    < 2f / 2.75f => 7.5625f * (x -= 1.5f / 2.75f) * x + 0.75,
                    < 2.5f / 2.75f => 7.5625f * (x -= 2.25f / 2.75f) * x + 0.9375,
                    _ => 7.5625f * (x -= 2.625f / 2.75f) * x + 0.984375
                },
                EasingFunction.EaseInOutBounce => x < 0.5 ? (1 - GetEasedValue(EasingFunction.EaseOutBounce, 1 - 2 * x)) / 2 : (1 + GetEasedValue(EasingFunction.EaseOutBounce, 2 * x - 1)) / 2,
                _ => x
            };
        }
    }
}
