/*
 * xUnit tests drive a Companion through a FakeDesk and by calling its windows' WndProc directly
 * with Messages.Send and Click. They check Pip's mood and line, the tray tip, and whether the menu
 * and guide are visible. Time moves only when a test calls FakeDesk.Step, so each test fixes
 * exactly when the controller polls the pointer, idle time and clipboard. The tests read
 * Screen.PrimaryScreen and create real windows, so they need an interactive desktop.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static TaskbarTails.Tests.Messages;

namespace TaskbarTails.Tests {
    public class CompanionTests {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with its own desk
        /// and the pointer at (600,500).
        /// </summary>
        private readonly FakeDesk desk = new FakeDesk { Pointer = new Point(600, 500) };

        /// <summary>
        /// This is a client point centred horizontally in the pet window and 20 px above its bottom
        /// edge, where the tests expect a press to land on Pip.
        /// </summary>
        private static Point OnPip(Companion c) { return new Point(c.View.Pet.Bounds.Width / 2, c.View.Pet.Bounds.Height - 20); }

        private static void Press(Companion c, FakeDesk desk, bool down) {
            // The fake pointer and button are set to match the message in screen coordinates, so
            // what the controller polls agrees with what it is sent.
            desk.Pointer = c.View.Pet.Bounds.Location + (Size)OnPip(c); desk.LeftDown = down;
            Send(c.View.Pet, down ? Win.LBUTTONDOWN : Win.LBUTTONUP, OnPip(c));
        }

        [Fact]
        public void StartsPatrollingOnTheFloorAndASecondStartEnds() {
            using (Companion c = new Companion(desk)) {
                Assert.Equal(Mood.Patrol, c.Pip.State);
                Assert.Equal(Screen.PrimaryScreen.WorkingArea.Bottom, c.Pip.Y);
                Assert.Equal("Grab me! Right-click for care.", c.Pip.Line);
                Assert.True(c.Tray.Installed);
                Assert.Equal("Pip - On patrol\nTaskbar Tails", Field<Win.Notify>(c.Tray, "data").Tip);
                // Main is invoked by reflection while the first Companion is alive, and must
                // return within 5 s. The thread is a background thread so that a hang cannot keep
                // the test process running.
                Thread second = new Thread(() => typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static).Invoke(null, null)) { IsBackground = true };
                second.Start();
                Assert.True(second.Join(5000));
            }
        }

        [Fact]
        public void PressOnPipPetsHimAndAFastDragThrowsHim() {
            using (Companion c = new Companion(desk)) {
                // This press at (1,1) lies away from Pip's body and is expected not to grab him.
                Send(c.View.Pet, Win.LBUTTONDOWN, new Point(1, 1));
                Assert.Equal(Mood.Patrol, c.Pip.State);
                Press(c, desk, true);
                Assert.Equal(Mood.Held, c.Pip.State);
                Assert.Equal(c.View.Pet.Handle, Win.GetCapture());
                Press(c, desk, false);
                Assert.Equal("That was the good ear.", c.Pip.Line);
                Press(c, desk, true);
                // The pointer jumps 300 px up-left within a 0.05 s step. The release then arrives
                // only through the polled LeftDown on the next step, not through a message, and is
                // expected to throw him.
                desk.Pointer -= new Size(300, 300);
                desk.Step(c, 0.05);
                desk.LeftDown = false;
                desk.Step(c, 0.05);
                Assert.Equal(Mood.Flight, c.Pip.State);
                // The loop is capped at 600 steps of 1/60 s, ten seconds, for the landing.
                for (int i = 0; i < 600 && c.Pip.State == Mood.Flight; i++) desk.Step(c);
                Assert.Equal(Mood.Patrol, c.Pip.State);
            }
        }

        [Fact]
        public void MenuOpensOnPipAndEachCommandRunsAndHidesIt() {
            using (Companion c = new Companion(desk)) {
                Send(c.View.Pet, Win.RBUTTONUP, OnPip(c));
                Assert.True(c.Menu.Visible);
                Click(c.Menu, Command.Feed);
                Assert.False(c.Menu.Visible);
                Assert.Equal("Biscuit break", c.Pip.Activity);
                Click(c.Menu, Command.Bed);
                Assert.True(c.Pip.State == Mood.Nap && c.Pip.ManualNap);
                // A 30 s step does not end a chosen nap; only the second Bed command wakes him.
                desk.Step(c, 30);
                Assert.Equal(Mood.Nap, c.Pip.State);
                Click(c.Menu, Command.Bed);
                Assert.Equal(Mood.Patrol, c.Pip.State);
                Click(c.Menu, Command.Guide);
                Assert.True(c.Guide.Visible);
            }
        }

        [Fact]
        public void GuideButtonsRunItsHeaderDragsAndCloseHidesIt() {
            using (Companion c = new Companion(desk)) {
                // Send packs a Point as Y<<16 | X, so Point(LBUTTONUP, 0) puts the mouse message
                // in the low word of lParam for the tray callback.
                Send(c.View.Pet, Win.TRAY, new Point(Win.LBUTTONUP, 0));
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Assert.Equal(area.Left + (area.Width - c.Guide.Width) / 2, c.Guide.Left);
                Click(c.Guide, Command.Feed);
                Assert.Equal(Mood.Biscuit, c.Pip.State);
                Click(c.Guide, Command.Bed);
                Assert.Equal(Mood.Nap, c.Pip.State);
                Click(c.Guide, Command.Bed);
                Assert.Equal(Mood.Patrol, c.Pip.State);
                // samples and moods pair by index, each sample command being expected to set the
                // mood at the same position.
                Command[] samples = { Command.Link, Command.Number, Command.Code, Command.Story };
                Mood[] moods = { Mood.Scout, Mood.Count, Mood.Debug, Mood.Read };
                for (int i = 0; i < 4; i++) {
                    Click(c.Guide, samples[i]);
                    Assert.Equal(moods[i], c.Pip.State);
                }
                Point start = c.Guide.Location;
                // wParam 1 marks the left button as down during the header press and the move. A
                // 50,20 move is expected to shift the guide by the same amount.
                Send(c.Guide, Win.LBUTTONDOWN, new Point(400, 20), 1);
                Send(c.Guide, Win.MOUSEMOVE, new Point(450, 40), 1);
                Send(c.Guide, Win.LBUTTONUP, new Point(450, 40));
                Assert.Equal(start + new Size(50, 20), c.Guide.Location);
                Click(c.Guide, Command.Close);
                Assert.False(c.Guide.Visible);
            }
        }

        [Fact]
        public void ClipboardFindsMakePipReactOnceReadAndWaitWhileHeld() {
            using (Companion c = new Companion(desk)) {
                // Readable=false makes TryReadFind fail. Nothing should happen until a later step
                // reads the same revision successfully, which shows the find is kept until it can
                // be read.
                desk.ClipboardRevision++; desk.Clipboard = FindKind.Link; desk.Readable = false;
                desk.Step(c);
                Assert.Equal(Mood.Patrol, c.Pip.State);
                desk.Readable = true;
                desk.Step(c);
                Assert.Equal(Mood.Scout, c.Pip.State);
                Press(c, desk, true);
                // A find that arrives while Pip is held waits, and is expected to play out as
                // Count on release.
                desk.ClipboardRevision++; desk.Clipboard = FindKind.Number;
                desk.Step(c);
                Assert.Equal(Mood.Held, c.Pip.State);
                Press(c, desk, false);
                Assert.Equal(Mood.Count, c.Pip.State);
            }
        }

        [Fact]
        public void NapsAfterAQuietMinuteAndWakesOnReturn() {
            using (Companion c = new Companion(desk)) {
                // 60000 ms of idle input is the quiet minute. Dropping to 10 ms on the next step
                // is expected to wake him.
                desk.IdleMs = 60000;
                desk.Step(c);
                Assert.Equal("Pip - Napping\nTaskbar Tails", Field<Win.Notify>(c.Tray, "data").Tip);
                desk.IdleMs = 10;
                desk.Step(c);
                Assert.Equal(Mood.Patrol, c.Pip.State);
            }
        }

        [Fact]
        public void TrayClicksOpenThePagesAndTaskbarCreatedAddsTheIcon() {
            using (Companion c = new Companion(desk)) {
                Send(c.View.Pet, Win.TRAY, new Point(Win.RBUTTONUP, 0));
                Assert.True(c.Menu.Visible && !c.Guide.Visible);
                Send(c.View.Pet, Win.TRAY, new Point(Win.LBUTTONUP, 0));
                Assert.True(c.Guide.Visible);
                // After the tray is disposed, the shell's registered TaskbarCreated message is
                // expected to reinstall the icon.
                c.Tray.Dispose();
                Send(c.View.Pet, (int)Win.RegisterWindowMessage("TaskbarCreated"), Point.Empty);
                Assert.True(c.Tray.Installed);
            }
        }

        [Fact]
        public void DisplayChangeFitsPipToTheWorkingArea() {
            using (Companion c = new Companion(desk)) {
                // Pip is first given a 400×300 area at scale 2, so the DISPLAYCHANGE message has
                // something to correct.
                c.Pip.Terrain(new Rectangle(0, 0, 400, 300), 2);
                Send(c.View.Pet, Win.DISPLAYCHANGE, Point.Empty);
                Assert.Equal(Screen.PrimaryScreen.WorkingArea, c.Pip.Meadow);
                Assert.Equal(Win.ScaleAt(c.Pip.Meadow.Location), c.Pip.Scale);
            }
        }

        [Fact]
        public void ExitFromTheMenuAndWmCloseEndTheLoop() {
            // Both exit paths are run, and each must end Application.Run. No using block is used,
            // because Dispose is called only after the loop returns.
            foreach (bool fromMenu in new[] { true, false }) {
                Companion c = new Companion(desk);
                bool timedOut = false;
                // If the loop does not end within 5 s, the watchdog flags it and ends the loop
                // itself, so the test fails instead of hanging.
                System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer { Interval = 5000 };
                watchdog.Tick += delegate { timedOut = true; Application.ExitThread(); };
                c.Menu.Present(desk.Pointer, false);
                // BeginInvoke queues the exit action, so it runs only once Application.Run is
                // pumping messages.
                c.Menu.BeginInvoke(new Action(() => {
                    if (fromMenu) Click(c.Menu, Command.Exit); else Send(c.View.Pet, Win.CLOSE, Point.Empty);
                }));
                watchdog.Start();
                Application.Run();
                watchdog.Dispose();
                c.Dispose();
                Assert.False(timedOut);
                Assert.False(c.Tray.Installed);
            }
        }

        [Fact]
        public void AssistiveToolsSeeAndPressTheButtons() {
            using (Companion c = new Companion(desk)) {
                c.Menu.Present(desk.Pointer, false);
                // Child 1 is expected to be the bed button among the menu's four accessible
                // children, with bounds covering its on-screen centre.
                AccessibleObject bed = c.Menu.AccessibilityObject.GetChild(1);
                Assert.Equal(4, c.Menu.AccessibilityObject.GetChildCount());
                Assert.Equal("Put to sleep", bed.Name);
                Assert.True(bed.Bounds.Contains(c.Menu.PointToScreen(c.Menu.ButtonCenter(Command.Bed))));
                bed.DoDefaultAction();
                // DoEvents runs any queued messages before the checks. The renamed "Wake Pip"
                // label shows the button name follows Pip's state.
                Application.DoEvents();
                Assert.Equal(Mood.Nap, c.Pip.State);
                Assert.Equal("Wake Pip", bed.Name);
            }
        }
    }
}
