using System;
using System.Collections.Generic;
using SharpCircuit;
using Y_ELM = SharpCircuit.Program.Y_ELM;

namespace YEngine.Tests
{
    /// <summary>A Circuit built and ticked as Program.Main ticks it: analyze, one tick, then each part's Process.</summary>
    class Bench
    {
        public Circuit sim = new Circuit();
        public List<Y_ELM> yelms = new List<Y_ELM>();
        readonly List<Action<double>> parts = new List<Action<double>>();

        /// <summary>A DC source of Program's kind: leadNeg grounded, leadPos at v volts.</summary>
        public DCVoltageSource Source(double v)
        {
            var s = sim.Create<DCVoltageSource>();
            s.maxVoltage = -v;
            Ground(s.leadNeg);
            return s;
        }

        public void Ground(Circuit.Lead l) { sim.Connect(l, sim.Create<Ground>().leadIn); }

        public SwitchSPST Switch(Circuit.Lead a, Circuit.Lead b)
        {
            var s = sim.Create<SwitchSPST>();
            s.setPosition(1);
            sim.Connect(a, s.lead0);
            sim.Connect(s.lead1, b);
            return s;
        }

        /// <summary>A load of 10 kOhm from l to ground.</summary>
        public Resistor Load(Circuit.Lead l)
        {
            var r = sim.Create<Resistor>();
            r.resistance = 10000;
            sim.Connect(l, r.leadIn);
            Ground(r.leadOut);
            return r;
        }

        public void Part(Action<double> process) { parts.Add(process); }

        public void Run(int ticks = 1, double dt = 0.01)
        {
            for (int t = 0; t < ticks; t++)
            {
                Program.ges += dt;
                sim.timeStep = dt;
                sim.analyze();
                sim.doTicks(1);
                foreach (var p in parts) p(dt);
            }
        }
    }
}
