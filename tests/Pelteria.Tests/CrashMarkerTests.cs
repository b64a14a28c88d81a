/*
 * Checks the crash-marker status file: its fixed layout of newline-ended ASCII slots and the state
 * letter written as a task starts, ends, fails or goes idle. It also checks that entries survive
 * reopening and that misuse throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Pelteria.Tests
{
    public class CrashMarkerTests
    {
        private const int Slots = 3;
        private const int SlotSize = 48;
        /// <summary>
        /// Matches two six-digit fields between the task id and the text.
        /// </summary>
        private const string Stamp = @" \d{6} \d{6} ";

        private static string NewPath()
        {
            return Path.Combine(Directory.CreateTempSubdirectory().FullName, "log-th-status.txt");
        }

        private static string[] ReadSlots(string path)
        {
            var bytes = File.ReadAllBytes(path);
            Assert.Equal(Slots * SlotSize, bytes.Length);
            var lines = Enumerable.Range(0, Slots).Select(i => Encoding.ASCII.GetString(bytes, i * SlotSize, SlotSize)).ToArray();
            // The first newline of every slot must be its last byte, so no text spills into the
            // next slot.
            Assert.All(lines, l => Assert.Equal(SlotSize - 1, l.IndexOf('\n')));
            return lines;
        }

        [Fact]
        public void Scope_MarksSlotActiveThenTerminatedAndSurvivesReopen()
        {
            var path = NewPath();
            var marker = new CrashMarker(path, Slots, SlotSize);
            var scope = marker.BeginScope("job one");
            var id = scope.TaskId.ToString("X8");

            // Active text is left-aligned and padded with spaces; the id is the task id in eight
            // hex digits.
            Assert.Matches("^A " + id + Stamp + "job one +\n$", ReadSlots(path)[scope.Slot]);
            scope.Dispose();
            Assert.Matches("^T " + id + Stamp + "job one +\n$", ReadSlots(path)[scope.Slot]);
            marker.Dispose();

            using (new CrashMarker(path, Slots, SlotSize))
            {
                Assert.Matches("^T " + id + Stamp + "job one +\n$", ReadSlots(path)[scope.Slot]);
            }
        }

        [Fact]
        public void MarkErrorKeepsRightAlignedTail_MarkIdleClearsSlot()
        {
            var path = NewPath();
            using var marker = new CrashMarker(path, Slots, SlotSize);

            marker.MarkError(1, 26, "0123456789abcdefghijklmnopqrstuvwxyz");
            // A 48-byte slot leaves 22 text characters after "E ", the id, the stamp and the
            // newline (48 − 25 − 1). So the 36-character text keeps only its last 22, and 26 shows
            // as 0000001A.
            Assert.Matches("^E 0000001A" + Stamp + "efghijklmnopqrstuvwxyz\n$", ReadSlots(path)[1]);

            marker.MarkError(1, 26, "oops");
            // Short error text is right-aligned: 18 spaces plus "oops" fill the 22 characters.
            Assert.Matches("^E 0000001A" + Stamp + " {18}oops\n$", ReadSlots(path)[1]);

            marker.MarkIdle(1);
            Assert.Matches("^I 00000000" + Stamp + " {22}\n$", ReadSlots(path)[1]);
        }

        [Fact]
        public void Misuse_Throws()
        {
            using var marker = new CrashMarker(NewPath(), slots: 1, slotSize: 32);
            var slot = marker.AcquireSlot();
            Assert.Throws<InvalidOperationException>(() => marker.AcquireSlot());

            marker.ReleaseSlot(slot);
            Assert.Throws<InvalidOperationException>(() => marker.ReleaseSlot(slot));
            Assert.Throws<ArgumentOutOfRangeException>(() => marker.ReleaseSlot(1));
            Assert.Throws<ArgumentOutOfRangeException>(() => marker.MarkActive(-1, 1, "x"));
            // A slot size of 31 is refused, while 32 is accepted above.
            Assert.Throws<ArgumentOutOfRangeException>(() => new CrashMarker(NewPath(), slots: 1, slotSize: 31));
        }
    }
}
