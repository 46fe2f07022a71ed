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
            b.Run(2);
            Assert.Equal(0, e.stat);
            sw.setPosition(0);
            b.Run();
            Assert.Equal(1, e.stat);
            Assert.Equal(24 / (hcste.RINF_E / 1000), e.R.current, 9);
            b.Run(10);
            sw.setPosition(1);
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
            foreach (var o in new[] { power, capped, peak, mean }) b.sim.Connect(src.leadPos, o.leadin());
            b.Ground(power.leadout());
            b.Ground(capped.leadout());
            b.Ground(peak.leadout());
            b.Load(mean.leadout());
            var cap = new eout(b.sim, 9, 1e-4);
            var ind = new eout(b.sim, 10, 1000);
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
            Assert.InRange(power.stat, 57.5, 57.6);
            Assert.Equal(255, capped.stat);
            Assert.Equal(24, peak.stat, 6);
            Assert.Equal(0.0024, mean.stat, 6);
            Assert.InRange(ind.ind.current, 0.55 * 0.0024, 0.7 * 0.0024);
            b.Run(90);
            Assert.InRange(cap.cap.getVoltageDelta(), 0.55 * 24, 0.7 * 24);
        }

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
            foreach (var t in tables)
                for (int inputs = 0; inputs < 4; inputs++)
                {
                    var b = new Bench();
                    var src = b.Source(24);
                    var g = new elogic(ref b.sim, t.Key, 2);
                    var s0 = b.Switch(src.leadPos, g.getlead(0));
                    var s1 = b.Switch(src.leadPos, g.getlead(1));
                    var load = b.Load(g.getlead(2));
                    s0.setPosition((inputs & 2) != 0 ? 0 : 1);
                    s1.setPosition((inputs & 1) != 0 ? 0 : 1);
                    b.Part(g.Process);
                    b.Run(2);
                    Assert.Equal(24.0 * t.Value[inputs], Volts(load), 6);
                }
            var p = new Bench();
            var source = p.Source(24);
            var inverters = new elogic(ref p.sim, 9, 2);
            p.Switch(source.leadPos, inverters.getlead(0)).setPosition(0);
            var out0 = p.Load(inverters.getlead(1));
            var out1 = p.Load(inverters.getlead(3));
            p.Part(inverters.Process);
            p.Run(2);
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
            b.sim.Connect(d.getlead(1), jk.getlead(1));
            b.sim.Connect(d.getlead(1), t.getlead(0));
            b.Switch(src.leadPos, jk.getlead(0)).setPosition(0);
            b.Switch(src.leadPos, jk.getlead(2)).setPosition(0);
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
            Assert.Equal("1000", outputs());
            s.setPosition(1);
            clock.setPosition(0);
            b.Run(6);
            Assert.Equal("1111", outputs());
            Assert.Equal(0, Volts(nq), 6);
            clock.setPosition(1);
            data.setPosition(1);
            r.setPosition(0);
            b.Run(6);
            Assert.Equal("0111", outputs());
            clock.setPosition(0);
            b.Run(6);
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
                if (now != level) { Assert.InRange(run, step < 7 ? 4 : 5, 6); run = 0; level = now; }
                run++;
            }
            Assert.InRange(run, 1, 6);
            var bits = new List<int>();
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
            mix.prc = 0.25;
            b.Part(changeover.Process);
            b.Part(mix.Process);
            b.Run(2);
            Assert.Equal(new[] { 0, 24.0 }, new[] { Volts(leg1), Volts(leg2) }, new Tolerance(0.1));
            Assert.Equal(6, Volts(mixed), 3);
            changeover.stat = 1;
            b.Run(2);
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
                if ((0xB >> (3 - i) & 1) != 0) b.sim.Connect(src.leadPos, comparator.leadIn(i));
                b.sim.Connect(coder.leadOut(3 - i), comparator.leadIn(4 + i));
            }
            var results = new[] { b.Load(comparator.leadOut(0)), b.Load(comparator.leadOut(1)), b.Load(comparator.leadOut(2)) };
            b.Part(coder.Process);
            b.Part(comparator.Process);
            b.Run(3);
            Assert.Equal(new[] { 24.0, 0, 24, 0 }, Array.ConvertAll(bits, Volts), new Tolerance(1e-6));
            Assert.Equal(new[] { 0, 0, 24.0 }, Array.ConvertAll(results, Volts), new Tolerance(0.1));
            coder.val = 0xB;
            b.Run(6);
            Assert.Equal(new[] { 0, 24.0, 0 }, Array.ConvertAll(results, Volts), new Tolerance(0.1));
            coder.val = 0xC;
            b.Run(6);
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
            b.sim.Connect(src.leadPos, reverse.leadout(0));
            b.sim.Connect(src.leadPos, pair.leadin(0));
            b.sim.Connect(src.leadPos, pair.leadin(1));
            var loads = new[] { b.Load(forward.leadout(0)), b.Load(reverse.leadin(0)), b.Load(pair.leadout(0)), b.Load(pair.leadout(1)) };
            foreach (var d in new[] { forward, reverse, pair }) b.Part(d.Process);
            b.Run(3);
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
            Action press = () => { pulse.setPosition(0); b.Run(5); pulse.setPosition(1); b.Run(8); };
            b.Run(2);
            Assert.Equal(new[] { 0, 24.0, 0 }, new[] { Volts(upTrue), Volts(upFalse), Volts(downTrue) });
            press();
            Assert.Equal(1u, nibble.count);
            Assert.Equal(new[] { 0, 24.0, 0 }, new[] { Volts(upTrue), Volts(upFalse), Volts(downTrue) });
            press();
            Assert.Equal(new[] { 24.0, 0, 24 }, new[] { Volts(upTrue), Volts(upFalse), Volts(downTrue) });
            press();
            press();
            Assert.Equal(4u, nibble.count);
            Assert.Equal(24, Volts(four), 6);
            Assert.Equal(new[] { 2u, 0u }, new[] { up.count, down.count });
            reset.setPosition(0);
            b.Run(5);
            Assert.Equal(new[] { 0u, 0u, 2u }, new[] { nibble.count, up.count, down.count });
        }
    }
}
