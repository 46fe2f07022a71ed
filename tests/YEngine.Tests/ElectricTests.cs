/*
 * Checks the YEngine electric parts one rule at a time. Each test wires a part into a fresh Bench,
 * surrounded by SharpCircuit sources, switches and 10 kOhm loads, and runs the part's Process
 * after every tick. Results are read from the part's own fields or from the voltage on a load. The
 * expectations show that setPosition(0) closes a switch and setPosition(1) opens it. Bench.Run
 * advances the static Program.ges, so the class belongs to the Program.ges collection, whose tests
 * xUnit runs one at a time.
 */
using System;
using System.Collections.Generic;
using SharpCircuit;
using SharpCircuit.src;
using YEngine.src.electric;
using Xunit;

namespace YEngine.Tests
{
    /// <summary>The electric parts' rules, each part inside a Circuit ticked as Program ticks it.</summary>
    [Collection("Program.ges")]
    public class ElectricTests
    {
        [Fact]
        public void InputSwitchesOnAtOnceAndOffAfterItsFilterDecays()
        {
            var b = new Bench();
            var src = b.Source(24);
            var e = new ein(ref b.sim);
            var sw = b.Switch(src.leadPos, e.leadIn());
            b.Ground(e.leadOut());
            b.Part(e.Process);
            // Two ticks with the switch still open: the input reads 0.
            b.Run(2);
            Assert.Equal(0, e.stat);
            sw.setPosition(0);
            // One tick after the switch closes, the input already reads 1.
            b.Run();
            Assert.Equal(1, e.stat);
            // The current reported by e.R must equal 24 V over RINF_E/1000 ohms, to nine decimals.
            Assert.Equal(24 / (hcste.RINF_E / 1000), e.R.current, 9);
            b.Run(10);
            sw.setPosition(1);
            // After the switch opens, 1 holds through three ticks of 0.01 s and turns to 0 only on
            // the fourth.
            b.Run(3);
            Assert.Equal(1, e.stat);
            b.Run();
            Assert.Equal(0, e.stat);
        }

        [Fact]
        public void OutputsMeasurePowerPeakCurrentAndChargeTheirCapacitorOrInductor()
        {
            var b = new Bench();
            var src = b.Source(24);
            var power = new eout(b.sim, 0, 10000);
            var capped = new eout(b.sim, 7, 1000);
            var peak = new eout(b.sim, 3, 0);
            var mean = new eout(b.sim, 6, 0);
            // All four outputs hang off the 24 V source; power, capped and peak go straight to
            // ground, while mean goes to ground through a 10 kOhm load.
            foreach (var o in new[] { power, capped, peak, mean }) b.sim.Connect(src.leadPos, o.leadin());
            b.Ground(power.leadout());
            b.Ground(capped.leadout());
            b.Ground(peak.leadout());
            b.Load(mean.leadout());
            var cap = new eout(b.sim, 9, 1e-4);
            var ind = new eout(b.sim, 10, 1000);
            // cap and ind each sit behind their own 10 kOhm series resistor, so they charge with a
            // time constant instead of at once.
            foreach (var o in new[] { cap, ind })
            {
                var series = b.sim.Create<Resistor>();
                series.resistance = 10000;
                b.sim.Connect(src.leadPos, series.leadIn);
                b.sim.Connect(series.leadOut, o.leadin());
                b.Ground(o.leadout());
            }
            foreach (var o in new[] { power, capped, peak, mean, cap, ind }) b.Part(o.Process);
            b.Run(10);
            // The range holds 24 squared over 10000 (0.0576) times 1000, that is 57.6.
            Assert.InRange(power.stat, 57.5, 57.6);
            // capped, built with 7 and 1000, is expected to report its top value of 255.
            Assert.Equal(255, capped.stat);
            Assert.Equal(24, peak.stat, 6);
            // 24 V across the 10 kOhm load gives 24 / 10000 = 0.0024 A, the current mean is
            // expected to report.
            Assert.Equal(0.0024, mean.stat, 6);
            // 1000 over 10000 gives 0.1 s, the ten ticks just run. After one time constant a
            // current reaches 1 - 1/e, about 63% of its final 24/10000, which lies between the
            // bounds.
            Assert.InRange(ind.ind.current, 0.55 * 0.0024, 0.7 * 0.0024);
            b.Run(90);
            // 1e-4 times 10000 gives 1 s, matching the 100 ticks run in all, so the voltage is
            // again near 63% of 24.
            Assert.InRange(cap.cap.getVoltageDelta(), 0.55 * 24, 0.7 * 24);
        }

        /// <summary>
        /// Gives the voltage on the load's first lead, the end joined to the part; the load's other
        /// end is grounded.
        /// </summary>
        static double Volts(Resistor load) { return load.lead_volt[0]; }

        [Fact]
        public void LogicGatesFollowTheirTruthTables()
        {
            // model, expected output for inputs 00, 01, 10, 11
            var tables = new Dictionary<int, int[]>
            {
                [0] = new[] { 0, 0, 0, 1 }, [1] = new[] { 0, 1, 1, 1 }, [4] = new[] { 1, 1, 1, 0 },
                [5] = new[] { 1, 0, 0, 0 }, [12] = new[] { 0, 1, 1, 0 },
            };
            // Each truth-table row gets a fresh Bench, so no gate state carries over from the row
            // before.
            foreach (var t in tables)
                for (int inputs = 0; inputs < 4; inputs++)
                {
                    var b = new Bench();
                    var src = b.Source(24);
                    var g = new elogic(ref b.sim, t.Key, 2);
                    var s0 = b.Switch(src.leadPos, g.getlead(0));
                    var s1 = b.Switch(src.leadPos, g.getlead(1));
                    var load = b.Load(g.getlead(2));
                    // Bit 1 of inputs drives input 0 and bit 0 drives input 1. For inputs = 2 only
                    // s0 closes, which is row 10. An open switch leaves its input unconnected, and
                    // that counts as 0.
                    s0.setPosition((inputs & 2) != 0 ? 0 : 1);
                    s1.setPosition((inputs & 1) != 0 ? 0 : 1);
                    b.Part(g.Process);
                    b.Run(2);
                    // The load shows 24 V for an expected 1 and 0 V for an expected 0.
                    Assert.Equal(24.0 * t.Value[inputs], Volts(load), 6);
                }
            var p = new Bench();
            var source = p.Source(24);
            // Model 9 with 2 has two inverters: lead 0 in, lead 1 out; lead 2 in, lead 3 out.
            var inverters = new elogic(ref p.sim, 9, 2);
            p.Switch(source.leadPos, inverters.getlead(0)).setPosition(0);
            var out0 = p.Load(inverters.getlead(1));
            var out1 = p.Load(inverters.getlead(3));
            p.Part(inverters.Process);
            p.Run(2);
            // Lead 0 is held high, so lead 1 gives 0 V; lead 2 is left unconnected, so lead 3
            // gives 24 V.
            Assert.Equal(new[] { 0.0, 24 }, new[] { Volts(out0), Volts(out1) });
        }

        [Fact]
        public void FlipFlopsSetResetCopyAndToggleOnTheirClock()
        {
            var b = new Bench();
            var src = b.Source(24);
            var sr = new eflipflop(ref b.sim, 0);
            var d = new eflipflop(ref b.sim, 2);
            var jk = new eflipflop(ref b.sim, 4);
            var t = new eflipflop(ref b.sim, 5);
            var s = b.Switch(src.leadPos, sr.getlead(0));
            var r = b.Switch(src.leadPos, sr.getlead(1));
            var data = b.Switch(src.leadPos, d.getlead(0));
            var clock = b.Switch(src.leadPos, d.getlead(1));
            // One clock line feeds D's lead 1, JK's lead 1 and T's lead 0.
            b.sim.Connect(d.getlead(1), jk.getlead(1));
            b.sim.Connect(d.getlead(1), t.getlead(0));
            // JK's leads 0 and 2 are held high, so JK toggles on each clock edge it takes.
            b.Switch(src.leadPos, jk.getlead(0)).setPosition(0);
            b.Switch(src.leadPos, jk.getlead(2)).setPosition(0);
            // Outputs in order: SR, D, JK, T.
            var q = new[] { b.Load(sr.getlead(2)), b.Load(d.getlead(2)), b.Load(jk.getlead(3)), b.Load(t.getlead(1)) };
            var nq = b.Load(sr.getlead(3));
            foreach (var f in new[] { sr, d, jk, t }) b.Part(f.Process);
            Func<string> outputs = () => string.Concat(Array.ConvertAll(q, l => Volts(l) > 12 ? "1" : "0"));
            b.Run(2);
            Assert.Equal("0000", outputs());
            Assert.Equal(24, Volts(nq), 6);
            s.setPosition(0);
            data.setPosition(0);
            b.Run(6);
            // S goes high while the clock stays low, so only SR sets; D has data but no clock edge
            // yet.
            Assert.Equal("1000", outputs());
            s.setPosition(1);
            clock.setPosition(0);
            b.Run(6);
            // On the rising clock D copies its data of 1, and JK and T toggle from 0 to 1. SR
            // holds its state with S released, so its inverted output drops to 0 V.
            Assert.Equal("1111", outputs());
            Assert.Equal(0, Volts(nq), 6);
            clock.setPosition(1);
            data.setPosition(1);
            r.setPosition(0);
            b.Run(6);
            // The clock falls with data low and R high: only SR resets. The others keep 1, so they
            // do not act on a falling edge.
            Assert.Equal("0111", outputs());
            clock.setPosition(0);
            b.Run(6);
            // On the next rising edge D copies its 0, and JK and T toggle back to 0.
            Assert.Equal("0000", outputs());
        }

        [Fact]
        public void ClockSquareWaveAndPatternFollowProgramTime()
        {
            var b = new Bench();
            var square = new ehorloge(ref b.sim, 0, 0.1, 0);
            var pattern = new ehorloge(ref b.sim, 1, 0xA000, 0xA000);
            var l0 = b.Load(square.getlead(0));
            var l1 = b.Load(pattern.getlead(0));
            b.Part(square.Process);
            b.Part(pattern.Process);
            // Half a period of 0.1 is five steps of 0.01, or six when the sum of steps falls just short.
            int level = 0, run = 0;
            for (int step = 0; step < 40; step++)
            {
                b.Run();
                int now = Volts(l0) > 12 ? 1 : 0;
                // Every level change must come after a run of 5 or 6 ticks. Changes within the
                // first seven steps may come after a run of only 4.
                if (now != level) { Assert.InRange(run, step < 7 ? 4 : 5, 6); run = 0; level = now; }
                run++;
            }
            // The run still under way at the end must not yet exceed a half period.
            Assert.InRange(run, 1, 6);
            var bits = new List<int>();
            // 75 ticks first, then the pattern output is sampled every 150 ticks, 1.5 s of Program
            // time.
            b.Run(75);
            for (int step = 0; step < 4; step++)
            {
                b.Run(150);
                bits.Add(Volts(l1) > 12 ? 1 : 0);
            }
            Assert.Equal(new[] { 1, 0, 1, 0 }, bits);
        }

        [Fact]
        public void DetectorSwitchesItsLegOrMixesItsInputs()
        {
            var b = new Bench();
            var src = b.Source(24);
            var changeover = new edetect(ref b.sim, 0);
            b.sim.Connect(src.leadPos, changeover.leadOut(0));
            var leg1 = b.Load(changeover.leadOut(1));
            var leg2 = b.Load(changeover.leadOut(2));
            var mix = new edetect(ref b.sim, 8);
            b.sim.Connect(src.leadPos, mix.leadOut(1));
            var mixed = b.Load(mix.leadOut(2));
            // prc = 0.25 of the 24 V fed to lead 1 is expected at lead 2: 6 V.
            mix.prc = 0.25;
            b.Part(changeover.Process);
            b.Part(mix.Process);
            b.Run(2);
            // At stat 0 the changeover joins common lead 0 to leg 2.
            Assert.Equal(new[] { 0, 24.0 }, new[] { Volts(leg1), Volts(leg2) }, new Tolerance(0.1));
            Assert.Equal(6, Volts(mixed), 3);
            changeover.stat = 1;
            b.Run(2);
            // At stat 1 the changeover joins common lead 0 to leg 1 instead.
            Assert.Equal(new[] { 24.0, 0 }, new[] { Volts(leg1), Volts(leg2) }, new Tolerance(0.1));
        }

        [Fact]
        public void CoderDrivesTheBitsOfItsValueAndComparatorComparesTwoNibbles()
        {
            var b = new Bench();
            var coder = new ercodcs(ref b.sim, 0, 5);
            var bits = new Resistor[4];
            for (int i = 0; i < 4; i++) bits[i] = b.Load(coder.leadOut(i));
            var comparator = new ecomp4bits(ref b.sim, 0);
            var src = b.Source(24);
            b.sim.Connect(src.leadPos, comparator.leadIn(11));
            // A = 1011 on inputs 0..3 (input 0 the most significant), B from the coder: 0101 on inputs 4..7.
            for (int i = 0; i < 4; i++)
            {
                // For A = 1011: i = 0 reads bit 3 (set), so input 0 is high; i = 1 reads bit 2
                // (clear); i = 2 and 3 read set bits.
                if ((0xB >> (3 - i) & 1) != 0) b.sim.Connect(src.leadPos, comparator.leadIn(i));
                // Coder output 3 feeds input 4, so B's most significant bit comes from the coder's
                // highest output.
                b.sim.Connect(coder.leadOut(3 - i), comparator.leadIn(4 + i));
            }
            var results = new[] { b.Load(comparator.leadOut(0)), b.Load(comparator.leadOut(1)), b.Load(comparator.leadOut(2)) };
            b.Part(coder.Process);
            b.Part(comparator.Process);
            b.Run(3);
            // Value 5 shows as 24, 0, 24, 0 on outputs 0..3, so output 0 carries the least
            // significant bit.
            Assert.Equal(new[] { 24.0, 0, 24, 0 }, Array.ConvertAll(bits, Volts), new Tolerance(1e-6));
            // A = 11 is greater than B = 5, and only output 2 is high.
            Assert.Equal(new[] { 0, 0, 24.0 }, Array.ConvertAll(results, Volts), new Tolerance(0.1));
            coder.val = 0xB;
            b.Run(6);
            // Both values are 11 now, and only output 1 is high.
            Assert.Equal(new[] { 0, 24.0, 0 }, Array.ConvertAll(results, Volts), new Tolerance(0.1));
            coder.val = 0xC;
            b.Run(6);
            // B = 12 is greater than A = 11, and only output 0 is high.
            Assert.Equal(new[] { 24.0, 0, 0 }, Array.ConvertAll(results, Volts), new Tolerance(0.1));
        }

        [Fact]
        public void DiodeConductsForwardOnly()
        {
            var b = new Bench();
            var src = b.Source(24);
            var forward = new ediode(b.sim, 0);
            var reverse = new ediode(b.sim, 0);
            var pair = new ediode(b.sim, 1);
            b.sim.Connect(src.leadPos, forward.leadin(0));
            // reverse gets the source on its out lead and its load on the in lead, so current
            // would have to flow backward.
            b.sim.Connect(src.leadPos, reverse.leadout(0));
            b.sim.Connect(src.leadPos, pair.leadin(0));
            b.sim.Connect(src.leadPos, pair.leadin(1));
            var loads = new[] { b.Load(forward.leadout(0)), b.Load(reverse.leadin(0)), b.Load(pair.leadout(0)), b.Load(pair.leadout(1)) };
            foreach (var d in new[] { forward, reverse, pair }) b.Part(d.Process);
            b.Run(3);
            // forward and both diodes of the pair pass 24 V; reverse passes nothing.
            Assert.Equal(new[] { 24.0, 0, 24, 24 }, Array.ConvertAll(loads, Volts), new Tolerance(0.1));
        }

        [Fact]
        public void CountersCountEdgesToTheirPresetAndReset()
        {
            var b = new Bench();
            var src = b.Source(24);
            var nibble = new ecpt(ref b.sim, 0, 0, 1);
            var up = new ecpt(ref b.sim, 3, 2, 2);
            var down = new ecpt(ref b.sim, 4, 2, 3);
            var pulse = b.Switch(src.leadPos, nibble.leadIn(1));
            b.sim.Connect(nibble.leadIn(1), up.leadIn(0));
            b.sim.Connect(nibble.leadIn(1), down.leadIn(0));
            var reset = b.Switch(src.leadPos, nibble.leadIn(0));
            b.sim.Connect(nibble.leadIn(0), up.leadIn(1));
            b.sim.Connect(nibble.leadIn(0), down.leadIn(1));
            var upTrue = b.Load(up.leadOut(0));
            var upFalse = b.Load(up.leadOut(1));
            var downTrue = b.Load(down.leadOut(0));
            var four = b.Load(nibble.leadOut(1));
            foreach (var c in new[] { nibble, up, down }) b.Part(c.Process);
            // One press: the line closes for 5 ticks and opens for 8, giving one rising and one
            // falling edge.
            Action press = () => { pulse.setPosition(0); b.Run(5); pulse.setPosition(1); b.Run(8); };
            b.Run(2);
            Assert.Equal(new[] { 0, 24.0, 0 }, new[] { Volts(upTrue), Volts(upFalse), Volts(downTrue) });
            press();
            Assert.Equal(1u, nibble.count);
            Assert.Equal(new[] { 0, 24.0, 0 }, new[] { Volts(upTrue), Volts(upFalse), Volts(downTrue) });
            press();
            // Two presses reach up's preset: its lead 0 turns high and lead 1 low. down's lead 0
            // turns high as well.
            Assert.Equal(new[] { 24.0, 0, 24 }, new[] { Volts(upTrue), Volts(upFalse), Volts(downTrue) });
            press();
            press();
            Assert.Equal(4u, nibble.count);
            Assert.Equal(24, Volts(four), 6);
            // After four presses up stays at its 2 and down reads 0.
            Assert.Equal(new[] { 2u, 0u }, new[] { up.count, down.count });
            reset.setPosition(0);
            b.Run(5);
            // Reset takes nibble and up to 0 and brings down back to 2.
            Assert.Equal(new[] { 0u, 0u, 2u }, new[] { nibble.count, up.count, down.count });
        }

        [Fact]
        public void CoilsFollowTheirModelsAndALockingCoilBlocksEnergising()
        {
            var b = new Bench();
            var src = b.Source(24);
            // The lambda takes (model, delay, locking) but hands them on in the order (locking,
            // model, delay).
            Func<int, double, int, ecoil> coil = (model, delay, locking) => new ecoil(b.sim, locking, model, delay, 0);
            ecoil plain = coil(0, 0, -1), toggle = coil(8, 0, -1), counter = coil(10, 3, -1), flasher = coil(11, 0.05, -1),
                onDelay = coil(3, 0.1, -1), offDelay = coil(4, 0.1, -1), onOff = coil(5, 0.1, -1), latch = coil(2, 0, -1),
                lockingCoil = coil(0, 0, -1), locked = coil(0, 0, 77);
            var drive = b.sim.Create<SwitchSPST>();
            drive.setPosition(1);
            b.sim.Connect(src.leadPos, drive.lead0);
            var all = new[] { plain, toggle, counter, flasher, onDelay, offDelay, onOff, latch, lockingCoil, locked };
            foreach (var c in all)
            {
                b.Ground(c.LeadOut(0));
                if (c.R2 != null) b.Ground(c.LeadOut(1));
                // lockingCoil is left off the drive line; lockSwitch alone energises it.
                if (c != lockingCoil) b.sim.Connect(drive.lead1, c.leadIn(0));
            }
            var second = b.Switch(src.leadPos, counter.leadIn(1));
            b.sim.Connect(counter.leadIn(1), latch.leadIn(1));
            var lockSwitch = b.Switch(src.leadPos, lockingCoil.leadIn(0));
            b.yelms.Add(new Program.Y_ELM());
            // This entry joins lockingCoil to userparam 77, the number locked was built with. The
            // test expects locked to stay off while lockingCoil is energised and to follow drive
            // once it is released.
            b.yelms.Add(new Program.Y_ELM { elm = lockingCoil, userparam = 77 });
            foreach (var c in all) b.Part(dt => c.Process(dt, ref b.yelms));
            // The flasher shows as '-' because its state at any moment depends on timing; it is
            // counted separately at the end.
            Func<string> stats = () => string.Concat(Array.ConvertAll(all, c => c == flasher ? "-" : c.stat.ToString()));
            // plain toggle counter flasher onDelay offDelay onOff latch locking locked
            lockSwitch.setPosition(0);
            b.Run(8);
            // Only lockingCoil, ninth in the string, is on.
            Assert.Equal("000-000010", stats());
            drive.setPosition(0);
            b.Run(2);
            // Two ticks after drive closes: plain, toggle, offDelay and latch are on at once,
            // onDelay and onOff are still waiting, and locked is held off.
            Assert.Equal("110-010110", stats());
            b.Run(11);
            // 13 ticks (0.13 s, past the 0.1 delay) after closing, onDelay and onOff are on.
            Assert.Equal("110-111110", stats());
            drive.setPosition(1);
            b.Run(8);
            // drive has opened: plain and onDelay drop at once, toggle and latch stay on, and
            // offDelay and onOff hold within their 0.1 s.
            Assert.Equal("010-011110", stats());
            b.Run(15);
            // 23 ticks after opening, offDelay and onOff are off too.
            Assert.Equal("010-000110", stats());
            lockSwitch.setPosition(1);
            for (int pulse = 0; pulse < 2; pulse++)
            {
                drive.setPosition(0);
                b.Run(8);
                // With lockingCoil released, locked now follows drive.
                Assert.Equal(1, locked.stat);
                drive.setPosition(1);
                b.Run(8);
            }
            // Toggle has flipped twice more and is on again. counter is on after three drive
            // closings in all, its count of 3: one before the loop and two in it.
            Assert.Equal("011-011100", stats());
            Assert.Equal(0u, counter.dyncounter);
            second.setPosition(0);
            b.Run(8);
            // Closing the second input puts counter's dyncounter back to 3 and switches latch off.
            Assert.Equal(3u, counter.dyncounter);
            Assert.Equal(0, latch.stat);
            drive.setPosition(0);
            int flashes = 0;
            for (int step = 0; step < 60; step++)
            {
                int was = flasher.stat;
                b.Run();
                if (flasher.stat != was) flashes++;
            }
            // Counts state changes over 60 ticks, 0.6 s, with drive closed.
            Assert.InRange(flashes, 9, 11);
        }

        [Fact]
        public void ContactsFollowTheirCoilWithTheirSenseDelaysAndChangeovers()
        {
            var b = new Bench();
            var src = b.Source(24);
            var coil = new ecoil(b.sim, -1, 0, 0, 0);
            var drive = b.Switch(src.leadPos, coil.leadIn(0));
            b.Ground(coil.LeadOut(0));
            var contacts = new[] { 0, 1, 6, 8, 12, 13 };
            var loads = new List<Resistor>();
            var parts = new List<econtact>();
            foreach (int model in contacts)
            {
                // All six contacts follow the same coil, each with 0.1 as its delay.
                var k = new econtact(b.sim, coil, 1, model, 0.1, 0, 0);
                parts.Add(k);
                b.sim.Connect(src.leadPos, k.leadIn(0));
                loads.Add(b.Load(k.LeadOut(0)));
                if (model >= 12) loads.Add(b.Load(k.LeadOut(1)));
            }
            b.Part(dt => coil.Process(dt, ref b.yelms));
            foreach (var k in parts) b.Part(k.Process);
            // NO, NC, on-delay, off-delay, crossing (two ways), transfer (two ways)
            Func<string> closed = () => string.Concat(loads.ConvertAll(l => Volts(l) > 12 ? "1" : "0"));
            b.Run(2);
            // Coil off: the NC contact and the crossing's first way are closed.
            Assert.Equal("01001000", closed());
            drive.setPosition(0);
            b.Run(3);
            // Three ticks with the coil on: NO, off-delay, the crossing's second way and the
            // transfer's second way are closed; the on-delay contact is still waiting.
            Assert.Equal("10010101", closed());
            b.Run(10);
            // 13 ticks after the coil came on, the on-delay contact has closed.
            Assert.Equal("10110101", closed());
            drive.setPosition(1);
            b.Run(8);
            // Coil off for 8 ticks: the on-delay contact opens at once, the off-delay one holds,
            // the crossing returns to its first way and the transfer is open both ways.
            Assert.Equal("01011000", closed());
            b.Run(10);
            // 18 ticks after the coil went off, the off-delay contact has opened as well.
            Assert.Equal("01001000", closed());
            parts[5].attachedcoil = null;
            parts[5].stat = 2;
            b.Run(2);
            // With no coil attached and stat 2, the transfer closes its first way.
            Assert.Equal("01001010", closed());
        }

        [Fact]
        public void CounterCoilsFixedCountContactsAndGatesCarryTheirStateIntoNewParts()
        {
            var b = new Bench();
            var src = b.Source(24);
            var counter = new ecoil(b.sim, -1, 10, 3, 0);
            var drive = b.Switch(src.leadPos, counter.leadIn(0));
            b.Ground(counter.LeadOut(0));
            b.Ground(counter.LeadOut(1));
            // fixed-count contacts given a contact count of 3
            var single = new econtact(b.sim, counter, 3, 28, 0, 0, 0);
            // Built with 2 where transfer2 below has 0, so transfer2 can report 2 only through the
            // copied data.
            var transfer = new econtact(b.sim, null, 3, 13, 0, 2, 0);
            foreach (var k in new[] { single, transfer }) { b.sim.Connect(src.leadPos, k.leadIn(0)); b.Load(k.LeadOut(0)); }
            b.Load(transfer.LeadOut(1));
            var gate = new elogic(ref b.sim, 0, 2);
            b.Part(dt => counter.Process(dt, ref b.yelms));
            b.Part(single.Process);
            b.Part(transfer.Process);
            b.Run(2);
            drive.setPosition(0);
            b.Run(5);
            // A single closing of drive leaves dyncounter at 2.
            Assert.Equal(2u, counter.dyncounter);
            var counter2 = new ecoil(b.sim, -1, 10, 3, 0);
            var transfer2 = new econtact(b.sim, null, 3, 13, 0, 0, 0);
            // counter2 and transfer2 are fresh parts that receive their state only through the
            // persistent data.
            counter2.setpersistentdata(counter.getpersistentdata());
            transfer2.setpersistentdata(transfer.getpersistentdata());
            Assert.Equal(2u, counter2.dyncounter);
            Assert.Equal(2, transfer2.stat);
            Assert.Equal(single.getpersistentdatalength(), single.getpersistentdata().Length);
            // gate is never wired or run; only the length of its data is compared.
            Assert.Equal(gate.getpersistentdatalength(), gate.getpersistentdata().Length);
        }

        [Fact]
        public void SensorClosesOnePathByItsState()
        {
            var b = new Bench();
            var src = b.Source(24);
            var sensor = new esensor(b.sim, 2);
            b.sim.Connect(src.leadPos, sensor.leadIn(0));
            var paths = new[] { b.Load(sensor.LeadOut(0)), b.Load(sensor.LeadOut(1)) };
            b.Part(sensor.Process);
            b.Run(2);
            // At stat 0 only the second path conducts.
            Assert.Equal(new[] { 0, 24.0 }, Array.ConvertAll(paths, Volts), new Tolerance(0.1));
            sensor.stat = 1;
            b.Run(2);
            // At stat 1 the sensor conducts on the first path instead.
            Assert.Equal(new[] { 24.0, 0 }, Array.ConvertAll(paths, Volts), new Tolerance(0.1));
        }

        static ACVoltageSource Alternating(Bench b, double volts, double frequency, double phase)
        {
            var ac = b.sim.Create<ACVoltageSource>();
            // Given as a negative maxVoltage, as Bench.Source does, so leadPos swings to the given
            // volts.
            ac.maxVoltage = -volts;
            ac.frequency = frequency;
            ac.phaseShift = phase;
            b.Ground(ac.leadNeg);
            return ac;
        }

        /// <summary>The largest absolute voltage of each load over the steps.</summary>
        static double[] Peaks(Bench b, int steps, double dt, params Resistor[] loads)
        {
            var peak = new double[loads.Length];
            for (int s = 0; s < steps; s++)
            {
                b.Run(1, dt);
                // Takes the largest absolute voltage across each load over the steps; the peaks
                // start at 0.
                for (int i = 0; i < loads.Length; i++) peak[i] = Math.Max(peak[i], Math.Abs(loads[i].getVoltageDelta()));
            }
            return peak;
        }

        [Fact]
        public void AlternatingSourceGivesItsSineUntilShorted()
        {
            var b = new Bench();
            var ac = Alternating(b, 24, 50, 90);
            var load = b.Load(ac.leadPos);
            b.Run(1, 0.001);
            // The expected value is the sine taken one step before sim.time, with the 90 degree
            // phase entered as pi/2.
            Assert.Equal(24 * Math.Sin(2 * Math.PI * 50 * b.sim.time - 2 * Math.PI * 50 * 0.001 + Math.PI / 2), load.lead_volt[0], 6);
            // 20 steps of 1 ms are one full period at 50 Hz, so the crest of 24 V is met.
            Assert.Equal(24, Peaks(b, 20, 0.001, load)[0], 3);
            ac.shortcircuit = 1;
            // After shortcircuit = 1, no voltage reaches the load over the next full period.
            Assert.Equal(0, Peaks(b, 20, 0.001, load)[0], 6);
        }

        [Fact]
        public void MiscellaneousPartsSwitchTripTransformRectifyDimAndInvert()
        {
            var b = new Bench();
            var src = b.Source(24);
            var contacts = new emiscelec(b.sim, 0, 2, 0, 0, 0, 0);
            var breaker = new emiscelec(b.sim, 9, 1, 0, 0, 0, 0);
            b.sim.Connect(src.leadPos, contacts.leadIn(1));
            var contactLoad = b.Load(contacts.LeadOut(1));
            b.sim.Connect(src.leadPos, breaker.leadIn(0));
            // The breaker joins the source straight to ground, so only the breaker limits the
            // current.
            b.Ground(breaker.LeadOut(0));
            var rectifier = new emiscelec(b.sim, 3, 0, 0, 0, 0, 0);
            b.sim.Connect(src.leadPos, rectifier.leadIn(0));
            b.Ground(rectifier.leadIn(1));
            var rectified = b.Load(rectifier.LeadOut(1));
            b.Ground(rectifier.LeadOut(0));
            var dimmer = new emiscelec(b.sim, 5, 0, 0, 100, 0, 10);
            b.sim.Connect(src.leadPos, dimmer.getlead(0));
            var control = b.Source(5);
            b.sim.Connect(control.leadPos, dimmer.getlead(3));
            b.Ground(dimmer.getlead(2));
            var dimmed = b.Load(dimmer.getlead(4));
            var inverter = new emiscelec(b.sim, 10, 0, 0, 0, 0, 0);
            b.sim.Connect(src.leadPos, inverter.LeadOut(0));
            b.Ground(inverter.LeadOut(1));
            var phaseU = b.Load(inverter.LeadOut(2));
            var mains = Alternating(b, 230, 50, 0);
            var transformer = new emiscelec(b.sim, 2, 0, 0, 0, 0, 0) { transfratio = 0.1 };
            b.sim.Connect(mains.leadPos, transformer.leadIn(0));
            b.Ground(transformer.leadIn(1));
            var secondary = b.sim.Create<Resistor>();
            secondary.resistance = 100;
            b.sim.Connect(transformer.LeadOut(0), secondary.leadIn);
            b.sim.Connect(transformer.LeadOut(1), secondary.leadOut);
            foreach (var m in new[] { contacts, breaker, rectifier, dimmer, inverter, transformer }) b.Part(m.Process);
            b.Run(2, 0.001);
            // Contacts of model 0 pass the 24 V at the start.
            Assert.Equal(24, Volts(contactLoad), 3);
            b.Run(2, 0.001);
            Assert.Equal(0, breaker.stat);
            // After four ticks of 1 ms the breaker has tripped: stat 0 and no current.
            Assert.Equal(0, breaker.S[0].current, 6);
            contacts.stat = 0;
            b.Run(2, 0.001);
            // With stat 0 the contacts open, and the load falls to 0 V.
            Assert.Equal(0, Volts(contactLoad), 3);
            Assert.Equal(24, Volts(rectified), 3);
            // 12 V is half of the 24 V supply, with 5 V on the dimmer's control lead.
            Assert.Equal(12, Volts(dimmed), 3);
            // 200 steps of 1 ms cover ten cycles of the 50 Hz mains.
            var peaks = Peaks(b, 200, 0.001, phaseU, secondary);
            Assert.Equal(380, peaks[0], 0);
            // 230 V times the ratio 0.1 gives 23 V, and the peak must lie within 20% of it.
            Assert.InRange(peaks[1], 0.8 * 23, 1.2 * 23);
        }

        [Fact]
        public void MotorsReadSpeedAndDirectionFromTheirWindings()
        {
            var b = new Bench();
            // Model 1 on 24 V AC at 50 Hz.
            var single = new emot(b.sim, 1) { seuilmini = 2, seuil = 44 };
            var ac = Alternating(b, 24, 50, 0);
            b.sim.Connect(ac.leadPos, single.leadIn(0));
            b.Ground(single.LeadOut(0));
            var still = new emot(b.sim, 1) { seuilmini = 2, seuil = 44 };
            // The same model on 24 V DC must stay at speed 0.
            b.sim.Connect(b.Source(24).leadPos, still.leadIn(0));
            b.Ground(still.LeadOut(0));
            var signed = new emot(b.sim, 3) { seuilmini = 2, seuil = 10 };
            // Source(-30) puts leadPos at -30 V.
            b.sim.Connect(b.Source(-30).leadPos, signed.leadIn(0));
            b.Ground(signed.LeadOut(0));
            var ahead = new emot(b.sim, 3) { seuilmini = 2, seuil = 10 };
            b.sim.Connect(b.Source(30).leadPos, ahead.leadIn(0));
            b.Ground(ahead.LeadOut(0));
            var forward = new emot(b.sim, 0) { seuilmini = 2, seuil = 10 };
            var backward = new emot(b.sim, 0) { seuilmini = 2, seuil = 10 };
            for (int phase = 0; phase < 3; phase++)
            {
                var source = Alternating(b, 24, 5, 120 * phase);
                b.sim.Connect(source.leadPos, forward.leadIn(phase));
                // backward gets phase p on lead (3 - p) mod 3: 0 degrees on lead 0, 120 on lead 2
                // and 240 on lead 1, so leads 1 and 2 are swapped.
                b.sim.Connect(source.leadPos, backward.leadIn((3 - phase) % 3));
            }
            foreach (var m in new[] { single, still, signed, ahead, forward, backward }) b.Part(m.Process);
            // 400 steps of 1 ms are 20 cycles at 50 Hz and 2 cycles at 5 Hz.
            b.Run(400, 0.001);
            Assert.Equal(0.5, single.signedspeed, 2);
            Assert.Equal(0, still.speed);
            // Model 3 answers its signed speed, clamped to 1 both ways.
            Assert.Equal(new[] { -1, -1.0, 1 }, new[] { signed.sens, signed.signedspeed, ahead.signedspeed });
            // The phase order sets the direction: swapping two phases reverses it.
            Assert.Equal(-1, forward.sens * backward.sens);
            // forward must turn faster than 0.5, with its speed of the same sign as its angle.
            Assert.True(Math.Abs(forward.signedspeed) > 0.5 && forward.signedspeed * forward.angle > 0);
            Assert.Equal(-forward.signedspeed, backward.signedspeed, 2);
            ac.maxVoltage = 0;
            b.Run(40, 0.001);
            // After 40 ms with the AC source at zero, single must have stopped.
            Assert.Equal(0, single.signedspeed);
        }
    }
}
