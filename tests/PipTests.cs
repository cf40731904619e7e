/*
 * Tests drive Pip directly on a 1280×800 area at scale 1, passing elapsed time and idle
 * milliseconds to Advance by hand. They cover pets and grabs, throws and landings, idle and chosen
 * naps, and timed moods.
 */
using System.Drawing;
using Xunit;

namespace TaskbarTails.Tests {
    public class PipTests {
        private static readonly Rectangle Work = new Rectangle(0, 0, 1280, 800);

        /// <summary>
        /// Pip is grabbed at his own position and dragged 200 left and 300 up at half the time. He
        /// is then released 400 left and 500 up at the full time, so a smaller seconds value means
        /// a faster throw.
        /// </summary>
        private static Pip Thrown(double seconds) {
            Pip pip = new Pip(Work, 1);
            Point at = new Point((int)pip.X, (int)pip.Y);
            pip.Grab(at, 0);
            pip.Drag(new Point(at.X - 200, at.Y - 300), seconds / 2);
            pip.Release(new Point(at.X - 400, at.Y - 500), seconds);
            return pip;
        }

        [Fact]
        public void PressWithoutDragPetsAndReplaysAHeldFind() {
            Pip pip = new Pip(Work, 1);
            pip.Grab(new Point(800, 790), 0);
            pip.Release(new Point(800, 790), 0.3);
            Assert.Equal(Mood.Petted, pip.State);
            Assert.Equal("That was the good ear.", pip.Line);
            pip.Grab(new Point(800, 790), 0);
            // A 3 px move during the hold is expected to still count as holding. The find arriving
            // meanwhile plays out as Scout on release.
            pip.Drag(new Point(803, 791), 0.1);
            pip.Find(FindKind.Link);
            Assert.Equal(Mood.Held, pip.State);
            pip.Release(new Point(803, 791), 0.2);
            Assert.Equal(Mood.Scout, pip.State);
        }

        [Fact]
        public void FastReleaseThrowsBouncesAndLandsToPatrolWithHeldFind() {
            Pip pip = Thrown(0.1);
            Assert.Equal(Mood.Flight, pip.State);
            Assert.Equal(-1460, pip.Vx);
            Assert.False(pip.FacesRight);
            pip.Find(FindKind.Number);
            bool bounced = false, hitCeiling = false;
            // Each frame records whether Pip reached the ceiling, Work.Top + 112. It also records
            // a bounce: a landing on this frame (LandedAt == Time) while still in Flight with
            // upward speed.
            for (int i = 0; i < 600 && pip.State == Mood.Flight; i++) {
                pip.Advance(1 / 60.0, 0);
                hitCeiling |= pip.Y == Work.Top + 112;
                bounced |= pip.State == Mood.Flight && pip.Vy < 0 && pip.LandedAt == pip.Time;
            }
            Assert.True(hitCeiling && bounced);
            Assert.Equal(Mood.Count, pip.State);
            Assert.Equal(pip.Floor, pip.Y);
            // Another 300 frames, five seconds, are expected to end the Count mood.
            for (int i = 0; i < 300; i++) pip.Advance(1 / 60.0, 0);
            Assert.Equal(Mood.Patrol, pip.State);
        }

        [Fact]
        public void IdleNapEndsOnReturnButChosenNapStays() {
            Pip pip = new Pip(Work, 1);
            pip.Advance(0.1, 60000);
            Assert.Equal(Mood.Nap, pip.State);
            pip.Advance(0.1, 0);
            Assert.Equal(Mood.Patrol, pip.State);
            pip.Sleep(true);
            pip.Advance(0.1, 0);
            Assert.Equal(Mood.Nap, pip.State);
            pip.Wake();
            Assert.Equal(Mood.Patrol, pip.State);
        }

        [Fact]
        public void TimedMoodsEndInPatrol() {
            Pip pip = new Pip(Work, 1);
            pip.Feed();
            pip.Advance(4.5, 0);
            Assert.Equal(Mood.Biscuit, pip.State);
            pip.Advance(0.2, 0);
            Assert.Equal(Mood.Patrol, pip.State);
            double x = pip.X;
            pip.Advance(1, 0);
            // After the biscuit, patrol is expected to move Pip 37 px in one second at scale 1,
            // compared to 6 decimal places.
            Assert.Equal(x + 37, pip.X, 6);
        }
    }
}
