using System;
using SharpCircuit;
using YEngine.src.hydraulic;
using YEngine.src.hydraulique;
using Xunit;

namespace YEngine.Tests
{
    /// <summary>The hydraulic parts inside a Circuit built and ticked as Program.Main ticks its circuits:
    /// pressure is a node voltage, flow an element current.</summary>
    [Collection("Program.ges")]
    public class HydraulicTests
    {
        const double DT = 0.001;
        Circuit sim = new Circuit();
        DCVoltageSource pin, pout, pilot, pilot3;

        Ground Gnd() { return sim.Create<Ground>(); }

        /// <summary>A fixed pressure p at the lead: a DC source grounded at leadPos holds p at leadNeg.</summary>
        DCVoltageSource Pressure(double p, Circuit.Lead at)
        {
            var s = sim.Create<DCVoltageSource>();
            s.maxVoltage = p;
            sim.Connect(s.leadPos, Gnd().leadIn);
            sim.Connect(s.leadNeg, at);
            return s;
        }

        Resistor Load(Circuit.Lead at, double r)
        {
            var l = sim.Create<Resistor>();
            l.resistance = r;
            sim.Connect(at, l.leadIn);
            sim.Connect(l.leadOut, Gnd().leadIn);
            return l;
        }

        hsource Pump(double flux, double maxp)
        {
            var s = new hsource(sim, flux, maxp, Gnd(), 1);
            sim.Connect(s.leadin(), Gnd().leadIn); // the reserve
            return s;
        }

        /// <summary>n loops of Program.Main: time, analyze, one tick, then each part's Process.</summary>
        void Run(int n, params Action<double>[] parts)
        {
            for (int i = 0; i < n; i++)
            {
                SharpCircuit.Program.ges += DT;
                sim.timeStep = DT;
                sim.analyze();
                sim.doTicks(1);
                foreach (var p in parts) p(DT);
            }
        }

        [Theory]
        [InlineData(10, 2, 40)]    // 2 flows into 10: 2² * 10 = 40, under the limit
        [InlineData(100, 1, 100)]  // 2 would give 400: the flow is cut to 1, the pressure held at 100
        public void SourceReportsItsFlowAndPressureAndCutsItsFlowAtItsLimit(double load, double flux, double pression)
        {
            var s = Pump(2, 100);
            Load(s.leadout(), load);
            Run(1000, s.Process);
            Assert.Equal(flux, s.getflux(), 0.01);
            Assert.Equal(pression, s.getpression(), 0.5);
        }

        [Fact]
        public void VanneStopsTheFlowAtStat0AndLetsItPassAtAnyOtherStat()
        {
            var v = new hvanne(sim, 0, 0);
            Pressure(100, v.leadIn(0));
            var load = Load(v.LeadOut(0), 100);
            foreach (var stat in new[] { 1, 0, 2, 0 })
            {
                v.stat = stat;
                Run(2, v.Process);
                if (stat == 0) Assert.True(load.getCurrent() < 1e-9);
                else Assert.Equal(1, load.getCurrent(), 0.001);
            }
        }

        /// <summary>Inlet pressure i, the part, 100 to an outlet pressure o; pilot pressure p on R2 and R3.</summary>
        hregul Regul(int model, double setupval, double i, double o = 0, double p = 10)
        {
            var h = new hregul(sim, model, setupval);
            pin = Pressure(i, h.leadin());
            var load = sim.Create<Resistor>(); // 100
            sim.Connect(h.leadout(), load.leadIn);
            pout = Pressure(o, load.leadOut);
            if (h.R2 != null) pilot = Pressure(p, h.leadin2());
            if (h.R3 != null) pilot3 = Pressure(p, h.leadin3());
            return h;
        }

        bool Passes(hregul h) { return Math.Abs(h.R.getCurrent()) > 1e-3; }

        [Fact]
        public void Regul19JoinsTheHigherOfItsTwoOutletsToItsInlet()
        {
            var h = new hregul(sim, 19, 0);
            var load = Load(h.leadin(), 100);
            var a = Pressure(0, h.leadout());
            var b = Pressure(0, h.leadout2());
            foreach (var (pa, pb, stat) in new[] { (50, 80, 1), (80, 50, 0), (60, 60, 1) })
            {
                a.maxVoltage = pa;
                b.maxVoltage = pb;
                Run(2, h.Process);
                Assert.Equal(stat, h.stat);
                Assert.Equal(Math.Max(pa, pb) / 100.0, load.getCurrent(), 1e-4);
            }
        }

        [Theory] // threshold 5
        [InlineData(16, 3, 0, 0, true)]    // inlet under the threshold: open
        [InlineData(16, 10, 0, 0, false)]  // inlet at the threshold: shut
        [InlineData(16, 10, 20, 0, true)]  // outlet above the inlet: the relief opens
        [InlineData(17, 3, 0, 0, true)]
        [InlineData(17, 10, 0, 0, false)]
        [InlineData(17, 10, 20, 0, false)] // outlet above the inlet: shut
        [InlineData(4, 0, 10, 0, true)]    // outlet above the inlet, pilot under 5: open
        [InlineData(4, 10, 0, 0, false)]   // inlet above the outlet: shut
        [InlineData(4, 0, 10, 10, false)]  // pilot at the threshold: shut
        public void Regul4_16_17OpenOrShutByTheirPressures(int model, double i, double o, double p, bool open)
        {
            var h = Regul(model, 500000, i, o, p);
            Run(3, h.Process);
            Assert.Equal(open, Passes(h));
            if (model != 4) Assert.Equal(open ? 1 : 0, h.stat);
        }

        [Fact]
        public void Regul3OpensOnItsPilotOrReversePressureAndShuts0_1AfterBoth()
        {
            var h = Regul(3, 500000, 10);
            Run(3, h.Process);
            Assert.True(Passes(h));
            pilot.maxVoltage = 0;
            Run(80, h.Process);
            Assert.True(Passes(h));
            Run(40, h.Process);
            Assert.False(Passes(h));
            Assert.Equal(0, h.stat);
            pout.maxVoltage = 20;
            Run(3, h.Process);
            Assert.True(Passes(h));
        }

        [Theory]
        [InlineData(11)]
        public void Regul11And12ShutWhileTheirOutletIsUnderTheThreshold(int model)
        {
            var h = Regul(model, 500000, 10);
            Run(100, h.Process);
            Assert.True(Passes(h));
            Assert.Equal(1, h.stat);
            pin.maxVoltage = 3;
            Run(11000, h.Process);
            Assert.True(h.R.getCurrent() < 1e-9);
            Assert.Equal(0, h.stat);
        }

        [Theory]
        [InlineData(13, true)]
        [InlineData(15, true)]
        [InlineData(15, false)] // model 15 runs on its PID even with PID control off
        public void Regul13To15FollowTheirPilot(int model, bool pid)
        {
            SharpCircuit.src.zsimsetup.usepidforh = pid;
            var h = Regul(model, 500000, 10);
            SharpCircuit.src.zsimsetup.usepidforh = true;
            foreach (var (p, open) in new[] { (10, true), (0, false), (10, true) })
            {
                pilot.maxVoltage = p;
                Run(100, h.Process);
                Assert.Equal(open, Passes(h));
                Assert.Equal(open ? 1 : 0, h.stat);
            }
            if (pilot3 == null) return;
            pilot3.maxVoltage = 0; // model 15's second pilot shuts it too
            Run(100, h.Process);
            Assert.False(Passes(h));
        }

        [Theory]
        [InlineData(21)]
        public void Regul21And23LimitTheirFlowAndShutOnReversePressure(int model)
        {
            var h = Regul(model, 0.09, 3);
            Run(100, h.Process);
            Assert.Equal(0.03, h.R.getCurrent(), 1e-4); // under the limit: open
            pin.maxVoltage = 10;
            Run(2000, h.Process);
            Assert.Equal(0.09, h.R.getCurrent(), 1e-3); // 0.1 is cut to the limit
            pout.maxVoltage = 20;
            Run(2, h.Process);
            Assert.False(Passes(h));
        }

        /// <summary>A pump of 4 (flux 2) into a 1000 load and the part; the regulated pressure.</summary>
        Func<double> Reducer(int model, out hpressurereducer h, out hsource pump)
        {
            var reserve = Gnd();
            var r = h = new hpressurereducer(sim, model, 100, reserve);
            h.elecdrive = 5;
            pump = Pump(2, 1000);
            var n = pump.leadout();
            Load(n, 1000);
            if (model == 7)
            {
                // In series: inlet from the pump, outlet into 100, pilot 80.
                sim.Connect(n, h.getlead(1));
                Load(h.getlead(0), 100);
                Pressure(80, h.getlead(2));
                return () => r.R.lead_volt[1];
            }
            if (model == 8 || model == 9 || model == 10)
                sim.Connect(n, h.getlead(0));
            else
            {
                sim.Connect(n, h.getlead(1));
                sim.Connect(h.getlead(0), reserve.leadIn);
            }
            if (model == 10 || model == 20) pilot = Pressure(60, h.getlead(2));
            return () => r.R.lead_volt[0];
        }

        [Theory]
        [InlineData(5, 100)]
        [InlineData(8, 100)]
        [InlineData(19, 100)]
        [InlineData(22, 100)]
        [InlineData(18, 50)] // setting * elecdrive 5 / 10
        [InlineData(20, 60)] // setting * pilot 60 / setting
        [InlineData(7, 80)]  // outlet held at the lower of inlet and pilot
        [InlineData(10, 1000)] // pilot 60 under the setting: shut, the pump's own limit holds
        public void PressureReducerHoldsItsPressureAtItsSetting(int model, double pression)
        {
            var p = Reducer(model, out var h, out var pump);
            if (model == 10)
            {
                Run(2000, h.Process, pump.Process);
                Assert.Equal(pression, p(), 1.0);
                pilot.maxVoltage = 150; // pilot over the setting: relieves down to it
            }
            Run(6000, h.Process, pump.Process);
            Assert.Equal(model == 10 ? 100 : pression, p(), 1.0);
        }

        [Theory]
        [InlineData(10, 500)] // flow 10 / R 2 = 5, over disp 0.01
        [InlineData(0.001, 0)] // speed 0.05: under 1
        public void MotorReportsASpeedFromItsFlowAnd0Under1(double pression, double speed)
        {
            var m = new hmotor(sim, 0.01, 0.3, 0);
            Pressure(pression, m.leadin());
            sim.Connect(m.leadout(), Gnd().leadIn);
            Run(2, e => m.Process());
            Assert.Equal(speed, m.rspeed, 1e-6);
        }

        [Fact]
        public void PersistentDataCarriesEachPartsStateIntoANewPart()
        {
            hvanne v = null; hmotor m = null; hregul g = null; hpressurereducer r = null;
            hsource pump;
            Func<double> p = null;
            // Built twice, as connectiondata reason 2 builds a new circuit of new parts from the same list.
            foreach (var old in new[] { true, false })
            {
                sim = new Circuit();
                var v2 = new hvanne(sim, 0, 0);
                var m2 = new hmotor(sim, 0.01, 0.3, 0);
                Pressure(10, v2.leadIn(0));
                sim.Connect(v2.LeadOut(0), m2.leadin());
                sim.Connect(m2.leadout(), Gnd().leadIn);
                var g2 = Regul(21, 0.09, 10);
                p = Reducer(18, out var r2, out pump);
                if (old)
                {
                    v2.stat = 1;
                    r2.elecdrive = 7;
                    Run(2000, v2.Process, e => m2.Process(), g2.Process);
                    Assert.Equal(500, m2.rspeed, 0.01);
                    (v, m, g, r) = (v2, m2, g2, r2);
                    continue;
                }
                v2.setpersistentdata(v.getpersistentdata());
                m2.setpersistentdata(m.getpersistentdata());
                g2.setpersistentdata(g.getpersistentdata());
                r2.setpersistentdata(r.getpersistentdata());
                Assert.Equal(m.rspeed, m2.rspeed);
                Run(1, v2.Process, e => m2.Process(), g2.Process);
                Assert.Equal(1, v2.stat);
                Assert.Equal(500, m2.rspeed, 0.01); // a new motor's first speed comes from REPSILON
                Assert.Equal(0.09, g2.R.getCurrent(), 1e-3); // a new limiter passes 0.1 at first
                Run(3000, r2.Process, pump.Process);
            }
            Assert.Equal(70, p(), 0.1); // setting 100 * elecdrive 7 / 10
        }
    }
}
