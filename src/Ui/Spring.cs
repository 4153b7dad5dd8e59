/*
 * Spring advances a unit-mass damped spring toward Target with semi-implicit Euler steps: velocity
 * is updated first, then the position uses the new velocity. SpringEngine maps each active spring
 * to its apply callback. It hooks CompositionTarget.Rendering only while at least one spring is
 * active, advances each spring by the elapsed frame time in 4 ms substeps, and passes the value
 * and velocity to the callback. A spring leaves the map once it settles or is detached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Media;

namespace HugeLauncher.Ui
{
    // 阻尼弹簧（质量 1）：a = Stiffness * (Target - Value) - Damping * Velocity
    internal class Spring
    {
        public double Stiffness = 200;
        public double Damping = 15;
        public double Value { get; private set; }
        public double Target { get; private set; }
        public double Velocity { get; private set; }

        public Spring(double initialValue) { Value = Target = initialValue; }

        public void SnapTo(double value) { Value = Target = value; Velocity = 0; }

        internal void Aim(double target) { Target = target; }

        // 前进 dt 秒；返回是否已静止
        internal bool Step(double dt)
        {
            double a = Stiffness * (Target - Value) - Damping * Velocity;
            Velocity += a * dt;
            Value += Velocity * dt;
            // Settles when within 0.001 of the target and moving slower than 0.01 per second; it
            // then snaps exactly onto the target with zero velocity.
            if (Math.Abs(Target - Value) < 0.001 && Math.Abs(Velocity) < 0.01) { SnapTo(Target); return true; }
            return false;
        }
    }

    // 每个渲染帧推进所有活动弹簧，直到静止
    internal static class SpringEngine
    {
        static readonly Dictionary<Spring, Action<double, double>> active = new Dictionary<Spring, Action<double, double>>();
        static readonly Stopwatch clock = new Stopwatch();
        static bool hooked;

        public static void Go(Spring spring, double target, Action<double, double> apply)
        {
            spring.Aim(target);
            // Calling Go on a running spring only retargets it and replaces its callback; it keeps
            // its current velocity.
            active[spring] = apply;
            if (hooked) return;
            hooked = true;
            clock.Restart();
            CompositionTarget.Rendering += OnFrame;
        }

        public static void Detach(Spring spring) { active.Remove(spring); }

        static void OnFrame(object sender, EventArgs e)
        {
            // The frame time is capped at 50 ms so that a stalled frame does not cause a large
            // jump; for example, 0.016 s gives four substeps of 0.004.
            double dt = Math.Min(clock.Elapsed.TotalSeconds, 0.05);
            clock.Restart();
            // Iterates over a copy, so callbacks that call Go or Detach do not break the
            // enumeration.
            foreach (var kv in new List<KeyValuePair<Spring, Action<double, double>>>(active))
            {
                // 小步长积分，保证高刚度下也稳定
                bool settled = false;
                // The last substep is shortened to fit; for example, dt 0.01 runs steps of 0.004,
                // 0.004 and 0.002.
                for (double t = 0; t < dt && !settled; t += 0.004) settled = kv.Key.Step(Math.Min(0.004, dt - t));
                kv.Value(kv.Key.Value, kv.Key.Velocity);
                if (settled) active.Remove(kv.Key);
            }
            if (active.Count > 0) return;
            // Unhooks when no springs remain; the next Go hooks again and restarts the clock.
            CompositionTarget.Rendering -= OnFrame;
            hooked = false;
        }
    }
}
