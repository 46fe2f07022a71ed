// Stand-in for the SharpCircuit simulator library: the circuit elements that YEngine_E creates.
using System;

namespace SharpCircuit
{
    public abstract class CircuitElement
    {
        internal Circuit circuit;
        internal readonly Circuit.Lead[] leads;
        public double[] lead_volt;
        public double current;
        public string name;

        protected CircuitElement(int leadcount)
        {
            leads = new Circuit.Lead[leadcount];
            for (int k = 0; k < leadcount; k++) leads[k] = new Circuit.Lead(this);
            lead_volt = new double[leadcount];
        }

        public void setname(string n) { name = n; }
        public double getCurrent() { return current; }
        public double getVoltageDelta() { return lead_volt[0] - lead_volt[1]; }

        public int getpersistentdatalength() { return getpersistentdata().Length; }
        public virtual double[] getpersistentdata() { return new double[0]; }
        public virtual void setpersistentdata(double[] P) { }

        /// <summary>True when the element joins its leads' nodes electrically.</summary>
        internal virtual bool Conducts() { return true; }
        internal abstract void stamp(Matrix m);
        internal virtual void calculateCurrent(double[] x) { }
        protected int node(int k) { return leads[k].node; }
    }

    public class Ground : CircuitElement
    {
        public Ground() : base(1) { }
        public Circuit.Lead leadIn { get { return leads[0]; } }
        internal override void stamp(Matrix m) { }
    }

    public class Resistor : CircuitElement
    {
        public double resistance = 100;
        public double extraref;

        public Resistor() : base(2) { }
        public Circuit.Lead leadIn { get { return leads[0]; } }
        public Circuit.Lead leadOut { get { return leads[1]; } }
        public Circuit.Lead lead0 { get { return leads[0]; } }
        public Circuit.Lead lead1 { get { return leads[1]; } }

        /// <summary>The pressure (voltage) at lead n.</summary>
        public double getpression(int n) { return lead_volt[n]; }

        internal override void stamp(Matrix m) { m.Conductance(node(0), node(1), 1 / resistance); }
        internal override void calculateCurrent(double[] x) { current = getVoltageDelta() / resistance; }
        public override double[] getpersistentdata() { return new double[] { resistance }; }
        public override void setpersistentdata(double[] P) { resistance = P[0]; }
    }

    /// <summary>Reached only while zsimsetup.wireisresistor_e is off; its members must exist.</summary>
    public class Wire : Resistor
    {
        public Wire() { resistance = 1e-6; }
    }

    /// <summary>Switch: position 0 closed (conducts), 1 open.</summary>
    public class SwitchSPST : CircuitElement
    {
        public int position;

        public SwitchSPST() : base(2) { }
        public Circuit.Lead lead0 { get { return leads[0]; } }
        public Circuit.Lead lead1 { get { return leads[1]; } }

        public void setPosition(int p)
        {
            if (p != position && circuit != null) circuit.changed = true;
            position = p;
        }

        internal override bool Conducts() { return position == 0; }
        internal override void stamp(Matrix m) { if (position == 0) m.Conductance(node(0), node(1), 1e6); }
        internal override void calculateCurrent(double[] x) { current = position == 0 ? getVoltageDelta() * 1e6 : 0; }
        public override double[] getpersistentdata() { return new double[] { position }; }
        public override void setpersistentdata(double[] P) { setPosition((int)P[0]); }
    }

    /// <summary>An element whose lead voltages V(lead 0) − V(lead 1) are held by a source row.</summary>
    public abstract class VoltageElm : CircuitElement
    {
        internal int row;
        public double maxVoltage;
        public int shortcircuit;

        protected VoltageElm() : base(2) { }
        public Circuit.Lead leadNeg { get { return leads[0]; } }
        public Circuit.Lead leadPos { get { return leads[1]; } }

        /// <summary>Called every step; the short circuit is applied when the circuit is stamped.</summary>
        public void Process(double es) { }

        protected abstract double voltage();
        internal override void stamp(Matrix m) { m.Voltage(node(0), node(1), row, shortcircuit != 0 ? 0 : voltage()); }
        internal override void calculateCurrent(double[] x) { current = x[row]; }
        public override double[] getpersistentdata() { return new double[] { maxVoltage, shortcircuit }; }
        public override void setpersistentdata(double[] P) { maxVoltage = P[0]; shortcircuit = (int)P[1]; }
    }

    public class DCVoltageSource : VoltageElm
    {
        protected override double voltage() { return maxVoltage; }
    }

    public class ACVoltageSource : VoltageElm
    {
        public double frequency = 50;
        public double phaseShift;

        protected override double voltage()
        {
            return maxVoltage * Math.Sin(2 * Math.PI * frequency * circuit.time + phaseShift * Math.PI / 180);
        }
    }

    /// <summary>sourceCurrent flows out of leadOut into the circuit and back in at leadIn.</summary>
    public class CurrentSource : CircuitElement
    {
        public double sourceCurrent;

        public CurrentSource() : base(2) { }
        public Circuit.Lead leadIn { get { return leads[0]; } }
        public Circuit.Lead leadOut { get { return leads[1]; } }

        internal override bool Conducts() { return false; }
        internal override void stamp(Matrix m) { m.Current(node(0), node(1), sourceCurrent); }
        internal override void calculateCurrent(double[] x) { current = sourceCurrent; }
    }

    /// <summary>Capacitor as a backward-Euler companion model over timeStep.</summary>
    public class CapacitorElm : CircuitElement
    {
        public double capacitance = 1e-5;
        double voltdiff;

        public CapacitorElm() : base(2) { }
        public Circuit.Lead leadIn { get { return leads[0]; } }
        public Circuit.Lead leadOut { get { return leads[1]; } }

        double g { get { return capacitance / circuit.timeStep; } }
        internal override void stamp(Matrix m)
        {
            m.Conductance(node(0), node(1), g);
            m.Current(node(0), node(1), -g * voltdiff);
        }
        internal override void calculateCurrent(double[] x)
        {
            current = g * (getVoltageDelta() - voltdiff);
            voltdiff = getVoltageDelta();
        }
        public override double[] getpersistentdata() { return new double[] { voltdiff }; }
        public override void setpersistentdata(double[] P) { voltdiff = P[0]; }
    }

    /// <summary>Inductor as a backward-Euler companion model over timeStep.</summary>
    public class InductorElm : CircuitElement
    {
        public double inductance = 1;

        public InductorElm() : base(2) { }
        public Circuit.Lead leadIn { get { return leads[0]; } }
        public Circuit.Lead leadOut { get { return leads[1]; } }

        double g { get { return circuit.timeStep / inductance; } }
        internal override void stamp(Matrix m)
        {
            m.Conductance(node(0), node(1), g);
            m.Current(node(0), node(1), current);
        }
        internal override void calculateCurrent(double[] x) { current += g * getVoltageDelta(); }
        public override double[] getpersistentdata() { return new double[] { current }; }
        public override void setpersistentdata(double[] P) { current = P[0]; }
    }

    /// <summary>Reached only behind legacy switches that the code holds at 0; conducts forward as a closed switch.</summary>
    public class DiodeElm : CircuitElement
    {
        public DiodeElm() : base(2) { }
        public Circuit.Lead leadIn { get { return leads[0]; } }
        public Circuit.Lead leadOut { get { return leads[1]; } }

        /// <summary>
        /// The conductance is one of two fixed values, picked from the lead voltages of the
        /// previous solution; the library's diode follows an exponential current curve instead.
        /// </summary>
        internal override void stamp(Matrix m) { m.Conductance(node(0), node(1), lead_volt[0] > lead_volt[1] ? 1e3 : 1e-9); }
        internal override void calculateCurrent(double[] x) { current = getVoltageDelta() * (lead_volt[0] > lead_volt[1] ? 1e3 : 1e-9); }
    }
}

namespace SharpCircuit
{
    /// <summary>Reached only behind the legacy switch that emiscelec holds at 0; its members exist, it stamps nothing.</summary>
    public class Transformer : CircuitElement
    {
        public bool isTrapezoidal;
        public double ratio = 1;

        public Transformer() : base(4) { }
        public Circuit.Lead lead0 { get { return leads[0]; } }
        public Circuit.Lead lead1 { get { return leads[1]; } }
        public Circuit.Lead lead2 { get { return leads[2]; } }
        public Circuit.Lead lead3 { get { return leads[3]; } }

        internal override bool Conducts() { return false; }
        /// <summary>
        /// The library's transformer couples its two windings through the ratio; here isTrapezoidal
        /// and ratio have no effect on any solved voltage or current.
        /// </summary>
        internal override void stamp(Matrix m) { }
    }
}
