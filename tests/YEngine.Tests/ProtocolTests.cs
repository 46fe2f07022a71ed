/*
 * Drives the engine program the way its caller does, through the Engine helper and its pipe:
 * circuits go in as lists of Part, change and step commands follow, and Iterate reads each part's
 * values back, keyed by the part's third argument. Most reads come after Settle, which gives the
 * engine time to act on the last command. DebugLogTests instead runs Program's private message
 * loop on a thread inside the test process. Tolerance lets arrays of doubles be compared within a
 * bound.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace YEngine.Tests
{
    /// <summary>YEngine_E started as a program and driven over its pipe, as the calling program does.</summary>
    public class ProtocolTests
    {
        /// <summary>
        /// Part type codes, passed as each Part's second argument; the other tests write further
        /// codes as bare numbers.
        /// </summary>
        const uint dc = 0, resistance = 2, wire = 3;

        // 24 V at (0,0) and 0 V at (2,0), 100 ohm from (0,0) to (1,0), a wire from (1,0) to (2,0).
        static readonly Part[] circuit =
        {
            new Part(1, dc, 101, new[] { 0, 0 }, 24),
            new Part(2, dc, 102, new[] { 2, 0 }, 0),
            new Part(3, resistance, 103, new[] { 0, 0, 1, 0 }, 100),
            new Part(4, wire, 104, new[] { 1, 0, 2, 0 }),
        };

        /// <summary>
        /// Waits 300 ms by wall clock so the engine can process the command just sent before the
        /// next read.
        /// </summary>
        static void Settle() { Thread.Sleep(300); }

        [Fact]
        public void StartsListensOnItsPipeAndExitsWhenTheCallerIsGone()
        {
            // Without a caller the engine still starts; its first captured output line must hold
            // the program's banner.
            using (var plain = new Engine(withcaller: false))
            {
                Assert.Null(plain.Iterate());
                // The output list is read only while holding its own lock.
                lock (plain.output) Assert.Contains("YENGINE_E", plain.output[0]);
            }
            using var e = new Engine();
            Assert.Null(e.Iterate());
            // Once the caller process is killed, the engine must exit on its own within 3 s.
            e.caller.Kill();
            Assert.True(e.engine.WaitForExit(3000));
        }

        [Fact]
        public void ConnectiondataBuildsTheCircuitOrAnswersTheMalformedPartsCode()
        {
            using var e = new Engine();
            e.pauseafter = 12; // the body comes after its header
            Assert.Equal(0, e.Build(0, circuit));
            // Back to zero, so the malformed builds below are sent without the pause.
            e.pauseafter = 0;
            // A dc part given four coordinates instead of two must be answered with -3.
            Assert.Equal(-3, e.Build(0, new Part(1, dc, 101, new[] { 0, 0, 1, 0 }, 24)));
            // A resistance given two coordinates instead of four must be answered with -7.
            Assert.Equal(-7, e.Build(0, new Part(3, resistance, 103, new[] { 0, 0 }, 100)));
        }

        [Fact]
        public void IterationAnswersEveryPartsValues()
        {
            using var e = new Engine();
            // Before any circuit is built, Iterate returns null.
            Assert.Null(e.Iterate());
            e.Build(0, circuit);
            Settle();
            var v = e.Iterate();
            // 24 V across 100 ohm: index 2 of part 101 reads 24 and index 1 reads 24 / 100 = 0.24.
            Assert.Equal(24, v[101][2], 4);
            Assert.Equal(0.24, v[101][1], 4);
            // Part 103 must read about { 0.24, 24, 0 }, each entry within 1e-3.
            Assert.Equal(new[] { 0.24, 24, 0 }, v[103], new Tolerance(1e-3));
            Assert.Equal(0.24, v[104][0], 4);
        }

        [Fact]
        public void ChangevalAndChangerecordstatChangeAPart()
        {
            using var e = new Engine();
            e.Build(0, circuit);
            e.Send(Engine.changerecordstat, 0u, 101u, 1u, 12.0);
            Settle();
            // After record field 1 of part 101 is set to 12, the current is 12 / 100 = 0.12.
            Assert.Equal(0.12, e.Iterate()[103][0], 4);
            e.Send(Engine.changeval, 0u, 3u, 0u, 0.0);
            Settle();
            // Once field 0 of part 3 is 0, the reading must lie within 1e-5 of zero; its sign is
            // not checked.
            Assert.InRange(Math.Abs(e.Iterate()[103][0]), 0, 1e-5);
            e.Send(Engine.changeval, 0u, 3u, 0u, 1.0);
            e.Send(Engine.changeval, 0u, 1u, 2u, 1.0);
            Settle();
            var v = e.Iterate();
            Assert.Equal(0, v[101][2], 4);
            Assert.Equal(0, v[103][0], 4);
        }

        [Fact]
        public void SimdoastepAdvancesAPausedCircuitByOneStep()
        {
            using var e = new Engine();
            // Every Iterate in this test passes -1.
            e.Iterate(-1);
            // With a 6 V, 0.5 Hz, 90 degree AC source at (5,0).
            e.Build(0, circuit[0], circuit[1], circuit[2], circuit[3], new Part(5, 1, 105, new[] { 5, 0 }, 6, 0.5, 90));
            Settle();
            // Before any step, part 103 still reads exactly 0.
            Assert.Equal(0, e.Iterate(-1)[103][0]);
            e.Send(Engine.simdoastep, 0u);
            Settle();
            var v = e.Iterate(-1);
            // One step is enough to reach the 0.24 value of the running circuit.
            Assert.Equal(0.24, v[103][0], 4);
            Assert.Equal(6, v[105][2], 1);
            // Field 1 of the AC part is set to 6 and the circuit stepped again; part 105 must
            // still read 6 to one decimal.
            e.Send(Engine.changeval, 0u, 5u, 1u, 6.0);
            e.Send(Engine.simdoastep, 0u);
            Settle();
            Assert.Equal(6, e.Iterate(-1)[105][2], 1);
        }

        [Fact]
        public void ReasonTwoTakesOverTheKeptPartsState()
        {
            using var e = new Engine();
            e.Build(0, circuit);
            e.Send(Engine.changerecordstat, 0u, 101u, 1u, 12.0);
            Settle();
            // Rebuilding with reason 2 keeps the 12 V change, so the current stays 0.12 rather
            // than going back to 0.24.
            Assert.Equal(0, e.Build(2, circuit));
            Settle();
            Assert.Equal(0.12, e.Iterate()[103][0], 4);
        }

        [Fact]
        public void ClosesimDropsTheCircuitAndReopensThePipe()
        {
            using var e = new Engine();
            e.Build(0, circuit);
            e.Send(Engine.closesim, 0u);
            // After closesim, a read on the old connection throws; Connect must succeed before
            // anything else is sent.
            Assert.Throws<IOException>(() => e.Read());
            e.Connect();
            Assert.Null(e.Iterate());
            Assert.Equal(0, e.Build(0, circuit));
            Settle();
            Assert.Equal(0.24, e.Iterate()[103][0], 4);
        }

        [Fact]
        public void AMsgAnswersThenExits()
        {
            using var e = new Engine();
            e.Send(Engine.AMsg, 0u);
            // AMsg must be answered with AMsgAnswer and the code 0, and the program must then exit
            // within 3 s with exit code 0.
            Assert.Equal(0, e.Answer(Engine.AMsgAnswer));
            Assert.True(e.engine.WaitForExit(3000));
            Assert.Equal(0, e.engine.ExitCode);
        }

        [Fact]
        public void LampInputValveDriverAndAttachedConnectorWorkThroughTheProgram()
        {
            using var e = new Engine();
            Assert.Equal(0, e.Build(0,
                new Part(1, dc, 101, new[] { 0, 0 }, 24),
                new Part(2, dc, 102, new[] { 5, 0 }, 0),
                new Part(3, 12, 103, new[] { 0, 0, 5, 0 }, 1, 0),
                new Part(4, 10, 104, new[] { 0, 0 }),
                new Part(5, 9, 105, new[] { 0, 0, 5, 0 }, 1),
                new Part(6, 16, 106, new[] { 0, 0 }, 5, 7),
                new Part(7, resistance, 107, new[] { 0, 0, 1, 0 }, 1e7),
                new Part(8, 10, 108, new[] { 1, 0 })));
            Settle();
            var v = e.Iterate();
            Assert.Equal(0.0024, v[103][1], 6);
            Assert.Equal(24, v[103][4], 4);
            Assert.Equal(1, v[104][2]);
            Assert.Equal(1, v[105][4]);
            Assert.Equal(0, v[108][2]);
            // Setting field 1 of part 6 to 1 must change index 2 of part 108 from 0 to 1.
            e.Send(Engine.changeval, 0u, 6u, 1u, 1.0);
            Settle();
            Assert.Equal(1, e.Iterate()[108][2]);
        }
    }

    /// <summary>Program's own message loop run inside the test process, where the debug log can be turned on.</summary>
    [Collection("Program.ges")]
    public class DebugLogTests
    {
        [Fact]
        public void ConnectiondataBuildsEveryPartWhileTheDebugLogIsOn()
        {
            // processincomingcmds is private and static, so it is found by reflection; each call
            // gets the same array of five nulls.
            var method = typeof(SharpCircuit.Program).GetMethod("processincomingcmds", BindingFlags.NonPublic | BindingFlags.Static);
            var args = new object[5];
            bool done = false;
            Assert.Equal(0, SharpCircuit.Program.openpipeserver("yengine_e_debuglog"));
            // Calls the loop once per pass, swallowing any exception thrown inside it, until done
            // is set.
            var loop = new Thread(() => { while (!done) { try { method.Invoke(null, args); } catch (TargetInvocationException) { } Thread.Sleep(1); } });
            // Set before the loop starts and reset in finally, so other tests see the default
            // again.
            SharpCircuit.src.zsimsetup.thisisdc = true;
            try
            {
                loop.Start();
                using var e = new Engine("yengine_e_debuglog");
                Assert.Equal(0, e.Build(0,
                    new Part(1, 0, 101, new[] { 0, 0 }, 24),
                    new Part(2, 3, 102, new[] { 0, 0, 1, 0 }),                        // wire
                    new Part(3, 10, 103, new[] { 1, 0 }),                             // input
                    new Part(4, 19, 104, new[] { 2, 0 }, 1, 1),                       // clock
                    new Part(5, 18, 105, new[] { 0, 0, 3, 0, 4, 0 }, 5),              // flip-flop
                    new Part(6, 15, 106, new[] { 0, 0, 1, 1, 1, 2, 1, 3, 1, 4, 1, 5, 1, 6, 1, 7, 1, 8, 1, 9, 1, 10, 1, 11 }, 0), // comparator
                    new Part(7, 17, 107, new[] { 0, 0, 5, 0, 5, 1, 5, 2 }, 0),        // detector
                    new Part(8, 13, 108, new[] { 0, 0, 6, 0 }, 0)));                  // diode
            }
            finally
            {
                // The thread is stopped and joined before the pipe server is closed, so no call
                // runs against a closed pipe.
                done = true;
                loop.Join();
                SharpCircuit.src.zsimsetup.thisisdc = false;
                SharpCircuit.Program.closepipeserver();
            }
        }
    }

    /// <summary>
    /// Two doubles count as equal when they differ by at most d.
    /// </summary>
    class Tolerance : System.Collections.Generic.IEqualityComparer<double>
    {
        readonly double d;
        public Tolerance(double d) { this.d = d; }
        public bool Equals(double a, double b) { return Math.Abs(a - b) <= d; }
        /// <summary>
        /// Every value hashes to 0, so values that count as equal never land in different buckets.
        /// </summary>
        public int GetHashCode(double a) { return 0; }
    }
}
