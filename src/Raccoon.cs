/*
 * Holds Pip's behaviour as a state machine over Mood. Advance drives it with elapsed seconds and
 * idle time, and the input calls Grab, Drag, Release, Find, Feed and Sleep change it. X and Y are
 * his feet, kept between margins inside Meadow, with Floor as its bottom edge. Flight integrates
 * velocity under gravity with bounces, Patrol walks and turns at the edges, and other moods return
 * to Patrol when their deadline passes. A find that arrives while he is held or flying waits in
 * one slot and is replayed when he is petted or lands.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TaskbarTails {
    internal enum Mood { Patrol, Held, Flight, Nap, Biscuit, Scout, Count, Debug, Read, Petted }

    internal sealed class Pip {
        public double X, Y, Vx, Vy;
        public Mood State { get; private set; }
        public bool FacesRight { get; private set; }
        public double Age { get; private set; }
        public double Time { get; private set; }
        public double Gait { get; private set; }
        public string Line { get; private set; }
        public double LineUntil { get; private set; }
        public double LandedAt { get; private set; }
        public bool ManualNap { get; private set; }
        public double Scale { get; private set; }
        public Rectangle Meadow { get; private set; }

        /// <summary>
        /// This is the time at which a timed mood ends; Patrol, Nap, Held and Flight ignore it.
        /// </summary>
        private double stateUntil;
        private bool dragged;
        private Point gripStart;
        private double gripX, gripY;
        private FindKind pending = FindKind.None;
        /// <summary>
        /// Holds pointer samples from the last 0.135 s of a drag, used to measure throw speed.
        /// </summary>
        private readonly List<Sample> trail = new List<Sample>();
        private struct Sample { public double Time; public Point Point; public Sample(double t, Point p) { Time = t; Point = p; } }

        public Pip(Rectangle work, double scale) {
            Meadow = work; Scale = scale;
            X = work.Left + work.Width * 0.66; Y = Floor; FacesRight = true; LandedAt = -10;
            Say("Grab me! Right-click for care.", 8);
        }

        public static double Clamp(double n, double lo, double hi) { return Math.Max(lo, Math.Min(n, hi)); }
        public double Floor { get { return Meadow.Bottom; } }
        private double MinX { get { return Meadow.Left + 58 * Scale; } }
        /// <summary>
        /// Max keeps the range non-empty when the meadow is narrower than both margins.
        /// </summary>
        private double MaxX { get { return Math.Max(MinX, Meadow.Right - 58 * Scale); } }

        public void Terrain(Rectangle work, double scale) {
            Meadow = work; Scale = scale;
            if (State == Mood.Held) return;
            X = Clamp(X, MinX, MaxX);
            Y = State == Mood.Flight ? Clamp(Y, Meadow.Top + 112 * Scale, Floor) : Floor;
        }

        private void Enter(Mood mood, double seconds) {
            // Clearing ManualNap here means Sleep must set it after entering Nap.
            State = mood; Age = 0; stateUntil = Time + seconds; ManualNap = false;
        }

        private void Say(string text, double seconds) { Line = text; LineUntil = Time + seconds; }

        private void Walk() { Enter(Mood.Patrol, 0); Vx = Vy = 0; Y = Floor; }
        public void Feed() { pending = FindKind.None; Y = Floor; Enter(Mood.Biscuit, 4.6); Say("A biscuit? I accept the bribe.", 3.9); }
        public void Sleep(bool manual) { pending = FindKind.None; Y = Floor; Enter(Mood.Nap, 0); ManualNap = manual; Say("", 0); }
        public void Wake() { Walk(); Say("I was inspecting my eyelids.", 3.4); }

        public void Find(FindKind kind) {
            if (kind == FindKind.None) return;
            // Only the latest find is kept while he cannot react.
            if (State == Mood.Held || State == Mood.Flight) { pending = kind; return; }
            switch (kind) {
                case FindKind.Link: Enter(Mood.Scout, 4.8); Say("A trail! I'll take point.", 4.2); break;
                case FindKind.Number: Enter(Mood.Count, 4.8); Say("Hang on. I've run out of toes.", 4.2); break;
                case FindKind.Code: Enter(Mood.Debug, 4.8); Say("Found the bug. It has legs.", 4.2); break;
                case FindKind.LongText: Enter(Mood.Read, 5.2); Say("I'll need a bigger bookmark.", 4.6); break;
            }
        }

        public void Grab(Point pointer, double now) {
            gripStart = pointer; gripX = X - pointer.X; gripY = Y - pointer.Y; dragged = false;
            Vx = Vy = 0; trail.Clear(); trail.Add(new Sample(now, pointer));
            Enter(Mood.Held, 0); Say("I appear to be luggage.", 2.2);
        }

        public void Drag(Point pointer, double now) {
            if (State != Mood.Held) return;
            // Once the pointer has moved more than 5*Scale pixels, counting x and y distance
            // together, from the grab point, the release can no longer be a pat.
            if (Math.Abs(pointer.X - gripStart.X) + Math.Abs(pointer.Y - gripStart.Y) > 5 * Scale) dragged = true;
            X = Clamp(pointer.X + gripX, MinX, MaxX);
            Y = Clamp(pointer.Y + gripY, Meadow.Top + 112 * Scale, Floor);
            while (trail.Count > 0 && now - trail[0].Time > 0.135) trail.RemoveAt(0);
            // Two samples never share a timestamp; a second call at the same clock reading
            // replaces the last sample.
            if (trail.Count == 0 || trail[trail.Count - 1].Time < now) trail.Add(new Sample(now, pointer));
            else trail[trail.Count - 1] = new Sample(now, pointer);
        }

        public void Release(Point pointer, double now) {
            // Drag runs first so that the release point is recorded and clamped.
            if (State != Mood.Held) return; Drag(pointer, now);
            if (!dragged && Y >= Floor - 2 * Scale) {
                Enter(Mood.Petted, 1.8); Say("That was the good ear.", 1.8); CheckPocket(); return;
            }
            Sample first = trail[0];
            // Speed is measured from the oldest sample still in the window, with at least 0.016 s
            // so there is no division by zero. For example, a 120-pixel move right over 0.1 s at
            // scale 1 gives Vx = 0.88 * 1200 = 1056, under the 1460 cap.
            double seconds = Math.Max(0.016, now - first.Time);
            Vx = Clamp(0.88 * (pointer.X - first.Point.X) / seconds, -1460 * Scale, 1460 * Scale);
            Vy = Clamp(0.88 * (pointer.Y - first.Point.Y) / seconds, -1500 * Scale, 1250 * Scale);
            if (Math.Abs(Vx) > 30 * Scale) FacesRight = Vx > 0;
            // An empty line clears any bubble on a slow drop.
            Enter(Mood.Flight, 0); Say(Math.Abs(Vx) + Math.Abs(Vy) > 500 * Scale ? "Unscheduled field trip!" : "", 1.15); trail.Clear();
        }

        private void CheckPocket() { FindKind kind = pending; pending = FindKind.None; Find(kind); }

        public void Advance(double dt, uint idleMs) {
            Time += dt; Age += dt;
            switch (State) {
                case Mood.Held:
                    return;
                case Mood.Flight:
                    // Gravity is 1720*Scale pixels per second squared. A wall hit reverses Vx at
                    // 62% and turns Pip to face away from the wall.
                    Vy += 1720 * Scale * dt; X += Vx * dt; Y += Vy * dt;
                    if (X < MinX || X > MaxX) { X = Clamp(X, MinX, MaxX); Vx *= -0.62; FacesRight = Vx > 0; }
                    if (Y < Meadow.Top + 112 * Scale) { Y = Meadow.Top + 112 * Scale; Vy = Math.Abs(Vy) * 0.48; }
                    if (Y >= Floor && Vy >= 0) {
                        Y = Floor; LandedAt = Time;
                        // Below 130*Scale he settles into Patrol and any pocketed find runs.
                        // Faster than that, he bounces at 37% of the speed and keeps 71% of Vx, so
                        // a landing at 600 returns at 222 upward.
                        if (Vy < 130 * Scale) { Walk(); CheckPocket(); }
                        else { Vy *= -0.37; Vx *= 0.71; }
                    }
                    return;
                case Mood.Nap:
                    // Only automatic naps end on fresh input; a nap chosen from the menu lasts
                    // until Wake.
                    if (!ManualNap && idleMs < 60000) Wake();
                    return;
            }
            // Every mood that reaches this line, timed ones included, becomes an automatic nap
            // after a minute without input.
            if (idleMs >= 60000) { Sleep(false); return; }
            if (State == Mood.Patrol) {
                X += (FacesRight ? 37 : -37) * Scale * dt; Gait += dt;
                if (X <= MinX || X >= MaxX) { FacesRight = X <= MinX; X = Clamp(X, MinX, MaxX); }
                return;
            }
            if (Time >= stateUntil) Walk();
        }

        public string Sprite {
            get {
                switch (State) {
                    case Mood.Nap: return "nap";
                    case Mood.Held: case Mood.Flight: return "lift";
                    case Mood.Biscuit: return "biscuit";
                    case Mood.Scout: return "scout";
                    case Mood.Count: return "count";
                    case Mood.Debug: return "debug";
                    case Mood.Read: return "read";
                    // Patrol and Petted share the walk frames, which alternate every 1/4.4 s
                    // (about 0.23 s) of Gait. Gait grows only while patrolling.
                    default: return ((int)(Gait * 4.4) & 1) == 0 ? "stride" : "step";
                }
            }
        }

        public string Activity {
            get {
                switch (State) {
                    case Mood.Nap: return "Napping"; case Mood.Held: return "Hanging out";
                    case Mood.Flight: return "Airborne"; case Mood.Biscuit: return "Biscuit break";
                    case Mood.Scout: return "Scouting a link"; case Mood.Count: return "Counting toes";
                    case Mood.Debug: return "Bug hunting"; case Mood.Read: return "Deep in a story";
                    case Mood.Petted: return "Feeling loved"; default: return "On patrol";
                }
            }
        }
    }
}
