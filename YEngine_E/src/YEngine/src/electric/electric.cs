/*
 * Builds logic gates, motors and output sensors on top of a SharpCircuit circuit. Each one reads
 * voltages and currents from its own circuit elements once per step and turns them into a state.
 * ein turns the power in a resistor into an on/off state with hysteresis. elogic puts several ein
 * inputs in front of DC voltage sources that it drives to 24 or 0 according to a gate model. emot
 * tracks sector, direction, speed and angle from its winding voltages. eout turns a resistor's
 * power, voltage or current into a stat value. Each class flattens its state into a double array,
 * and its set and get methods must agree on length and order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SharpCircuit;
using SharpCircuit.src;

namespace YEngine.src.electric {
    /// <summary>
    /// Input sensor built on one resistor; Process must run once per simulation step after the
    /// circuit has been solved, so current and voltage are up to date.
    /// </summary>
    class ein
    {

        public Resistor R;
        public int stat;
        /// <summary>
        /// Running average of the absolute power in R; each step halves the old value and adds half
        /// the new reading.
        /// </summary>
        public double filterelec;

        /// <summary>
        /// State from the previous Process call, so a change between two steps can be seen by
        /// comparing it with electricstat.
        /// </summary>
        public int lastelectricstat;
        public int electricstat;

        /// <summary>
        /// Creates the resistor inside the given circuit; the caller still has to connect its
        /// leads, and elogic replaces this resistance with 10000.
        /// </summary>
        public ein(ref Circuit sim)
        {
            R = sim.Create<Resistor>();
            R.resistance = hcste.RINF_E/1000;
        }

        /// <summary>
        /// es is accepted for a uniform Process signature but is not used here.
        /// </summary>
        public void Process(double es)
        {
            lastelectricstat = electricstat;
            // Example: with filterelec at 0 and a steady power of 0.012, one step gives 0.006, the
            // next 0.009, and the value converges on 0.012.
            filterelec = ((filterelec * 1) + Math.Abs(R.current*R.getVoltageDelta())) / 2;

            // Hysteresis: the state switches on above 0.005 but only switches off below 0.004, so
            // a reading between the two keeps the current state and does not chatter.
            if (electricstat == 0)
            {
                if (filterelec > 0.005) { electricstat = 1; }
            }
            else
            {
                if (filterelec < 0.004) { electricstat = 0; }
            }
            stat = electricstat;
        }

        public Circuit.Lead leadIn()
        {
            return R.leadIn;
        }
        public Circuit.Lead leadOut()
        {
            return R.leadOut;
        }

        /// <summary>
        /// Four local values followed by the resistor's own record; must match the layout written
        /// by getpersistentdata.
        /// </summary>
        public int getpersistentdatalength()
        {
            return 4 + R.getpersistentdatalength();

        }
        public double[] getpersistentdata()
        {

            // Order is stat, electricstat, lastelectricstat, filterelec, then the resistor data;
            // setpersistentdata reads in the same order.
            return new double[] { stat, electricstat, lastelectricstat, filterelec }.Concat(R.getpersistentdata()).ToArray();
        }
        public void setpersistentdata(double[] P)
        {
            // The integer states are stored as doubles and truncated back with a cast.
            stat = (int)P[0];
            electricstat = (int)P[1];
            lastelectricstat = (int)P[2];
            filterelec = P[3];
            int k = 4;
            int n = R.getpersistentdatalength();
            // The resistor slice starts right after the four local values and takes exactly the
            // length the resistor reports.
            R.setpersistentdata(P.Skip(k).Take(n).ToArray());
        }
    }

    /// <summary>
    /// Logic block: its inputs are ein sensors and its outputs are DC voltage sources whose
    /// maxVoltage is switched between 0 and 24 by Process.
    /// </summary>
    class elogic
    {

        /// <summary>
        /// Selects both the pin layout in the constructor and getlead and the gate function in
        /// Process; these three switch lists must stay in step.
        /// </summary>
        private int model;
        private int nin;
        private int nout;
        public ein[] _in;
        public DCVoltageSource[] _out;

        private int ncontacts;

        /// <summary>
        /// sim is passed by reference only to be handed on to ein; the new elements are created and
        /// connected inside it.
        /// </summary>
        public elogic(ref Circuit sim, int _model, int _ncontacts)
        {
            ncontacts = _ncontacts;

            model = _model;

            // Listed models are gates with ncontacts inputs and one shared output; every other
            // model gets one output per input, paired by index.
            switch (model)
            {
                case 0:
                case 1:
                case 4:
                case 5:
                case 6:
                case 7:
                case 10:
                case 11:
                case 12:
                case 13:
                    {
                        nin = ncontacts;
                        nout = 1;
                    }
                    break;
                default:
                    {
                        nin = ncontacts;
                        nout = ncontacts;
                    }
                    break;
            }

            _in = new ein[nin];
            // Each input resistor runs from its exposed lead to its own ground, so an input draws
            // current, and therefore reads as on, only when a voltage is applied to it.
            for (int i = 0; i < nin; i++)
            {
                _in[i] = new ein(ref sim);
                _in[i].R.resistance = 10000;
                sim.Connect(_in[i].R.leadOut, sim.Create<Ground>().leadIn);
            }
            _out = new DCVoltageSource[nout];
            // Each output source has its positive lead grounded and its negative lead exposed; it
            // starts at 0 volts until the first Process.
            for (int i = 0; i < nout; i++)
            {
                _out[i] = sim.Create<DCVoltageSource>();
                sim.Connect(_out[i].leadPos, sim.Create<Ground>().leadIn);
                _out[i].maxVoltage = 0;
            }
        }

        /// <summary>
        /// Maps a contact number to a circuit lead; returns null-free leads only for pos inside the
        /// model's range, otherwise the array access throws.
        /// </summary>
        public Circuit.Lead getlead(int pos)
        {

            switch (model)
            {
                case 0:
                case 1:
                case 4:
                case 5:
                case 6:
                case 7:
                case 10:
                case 11:
                case 12:
                case 13:
                    {
                        // Single-output layout: with ncontacts 2, positions 0 and 1 are inputs and
                        // position 2 is the output.
                        if (pos < nin) { return (_in[pos].R.leadIn); }
                        else { return (_out[pos - nin].leadNeg); }
                    }
                default:
                    {
                        // Paired layout alternates input and output: pos 4 is input 2 and pos 5 is
                        // output 2.
                        if ((pos & 1) == 0) { return (_in[pos / 2].R.leadIn); }
                        else { return (_out[pos / 2].leadNeg); }
                    }
            }
        }


        /// <summary>
        /// Inputs are processed first so every gate below sees this step's states; a model that
        /// matches no case leaves its outputs unchanged.
        /// </summary>
        public void Process(double es)
        {

            for (int i = 0; i < nin; i++) { _in[i].Process(es); }

            //and
            switch (model)
            {
                case 0://AND2_E
                case 6://AND3_E
                    {
                        bool and = true;
                        for (int i = 0; i < nin; i++) { if (_in[i].stat == 0) { and = false; } }
                        _out[0].maxVoltage = and ? 24 : 0;
                    }
                    break;
                case 2://P2_E
                case 8://P_E
                    {
                        // Per-contact models copy each input to the output with the same index.
                        for (int i = 0; i < nin; i++)
                        {
                            bool and = true;
                            if (_in[i].stat == 0) { and = false; }
                            _out[i].maxVoltage = and ? 24 : 0;
                        }
                    }
                    break;
                // Same test as AND with the output inverted: 0 volts only when every input is on.
                case 4://NAND2_E
                case 10://NAND3_E
                    {
                        bool and = true;
                        for (int i = 0; i < nin; i++) { if (_in[i].stat == 0) { and = false; } }
                        _out[0].maxVoltage = and ? 0 : 24;
                    }
                    break;
                case 3://N2_E
                case 9://N_E
                    {
                        // Per-contact inverse: each output is 24 volts while its own input is off.
                        for (int i = 0; i < nin; i++)
                        {
                            bool and = true;
                            if (_in[i].stat == 0) { and = false; }
                            _out[i].maxVoltage = and ? 0 : 24;
                        }
                    }
                    break;
                default:
                    break;
            }

            //or
            switch (model)
            {
                case 1://OR2_E
                case 7://OR3_E
                    {
                        bool any = false;
                        for (int i = 0; i < nin; i++) { if (_in[i].stat == 1) { any = true; } }
                        _out[0].maxVoltage = any ? 24 : 0;
                    }
                    break;
                case 13://XOR3_E
                case 12://XOR2_E
                    {
                        // Toggles once per active input, giving parity; with three inputs all on
                        // the output is 24 volts.
                        bool odd = false;
                        for (int i = 0; i < nin; i++) { if (_in[i].stat == 1) { odd = !odd; } }
                        _out[0].maxVoltage = odd ? 24 : 0;
                    }
                    break;
                case 5://NOR2_E
                case 11://NOR3_E
                    {
                        // Same test as OR with the output inverted: 24 volts only when no input is
                        // on.
                        bool any = false;
                        for (int i = 0; i < nin; i++) { if (_in[i].stat == 1) { any = true; } }
                        _out[0].maxVoltage = any ? 0 : 24;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Total length is the sum of the input records followed by the output records, the same
        /// order used by the get and set methods.
        /// </summary>
        public int getpersistentdatalength()
        {
            int n = 0;

            for (int i = 0; i < nin; i++) { n = n + _in[i].getpersistentdatalength(); }
            for (int i = 0; i < nout; i++) { n = n + _out[i].getpersistentdatalength(); }

            return n;
        }
        public double[] getpersistentdata()
        {
            double[] A = new double[0];

            // Records are appended in index order, inputs first, then outputs.
            for (int i = 0; i < nin; i++) { A = A.Concat(_in[i].getpersistentdata()).ToArray(); }
            for (int i = 0; i < nout; i++) { A = A.Concat(_out[i].getpersistentdata()).ToArray(); }

            return A;
        }
        public void setpersistentdata(double[] P)
        {
            // p is the running offset into P; each element takes its own reported length and
            // advances p by it.
            int n, p = 0;

            for (int i = 0; i < nin; i++)
            {
                n = _in[i].getpersistentdatalength();
                _in[i].setpersistentdata(P.Skip(p).Take(n).ToArray()); p = p + n;
            }

            for (int i = 0; i < nout; i++)
            {
                n = _out[i].getpersistentdatalength();
                _out[i].setpersistentdata(P.Skip(p).Take(n).ToArray()); p = p + n;
            }
        }
    }

    /// <summary>
    /// Motor or actuator model: watches the voltages across its windings and derives direction,
    /// speed, a smoothed signed speed and an accumulated angle.
    /// </summary>
    class emot
    {
        public Resistor[] R;
        public int model;

        /// <summary>
        /// Voltage below which there is no motion; speed grows linearly above it. Neither threshold
        /// is set in this class.
        /// </summary>
        public double seuilmini;
        /// <summary>
        /// Voltage span above seuilmini that maps to full speed 1.
        /// </summary>
        public double seuil;
        public double speed;
        public double signedspeed;
        /// <summary>
        /// Direction: 1, -1 or 0 when stopped.
        /// </summary>
        public int sens;
        public double angle;

        /// <summary>
        /// Sliding windows of recent absolute winding voltages, one per phase; models 1, 4 and 5
        /// use only the first, model 3 none.
        /// </summary>
        public List<double> measure;
        public List<double> measure2;
        public List<double> measure3;
        private double elapsed;

        /// <summary>
        /// Sector index 0 to 5 for the three-phase models, moved by at most one step per Process
        /// call.
        /// </summary>
        private int posrotor;
        private int lastposrotor;


        /// <summary>
        /// Builds the resistors that stand for the windings; models without a case are left with R
        /// unset.
        /// </summary>
        public emot(Circuit sim, int _model)
        {
            model = _model;

            switch (model)
            {
                case 0://MOTOR3_E
                case 6://MOTOR3ms_E
                    {
                        // Three resistors joined end to end in a ring, so each phase is the
                        // resistor between two of the three exposed leads.
                        R = new Resistor[3];

                        R[0] = sim.Create<Resistor>();
                        R[0].resistance = 10000;
                        R[1] = sim.Create<Resistor>();
                        R[1].resistance = 10000;
                        R[2] = sim.Create<Resistor>();
                        R[2].resistance = 10000;
                        sim.Connect(R[0].leadIn, R[1].leadOut);
                        sim.Connect(R[1].leadIn, R[2].leadOut);
                        sim.Connect(R[2].leadIn, R[0].leadOut);

                        measure = new List<double>();
                        measure2 = new List<double>();
                        measure3 = new List<double>();
                    }
                    break;
                case 2://MOTOR6_E
                    {
                        // Two separate three-resistor rings; Process adds the matching phases of
                        // both rings.
                        R = new Resistor[6];

                        R[0] = sim.Create<Resistor>();
                        R[0].resistance = 10000;
                        R[1] = sim.Create<Resistor>();
                        R[1].resistance = 10000;
                        R[2] = sim.Create<Resistor>();
                        R[2].resistance = 10000;
                        sim.Connect(R[0].leadIn, R[1].leadOut);
                        sim.Connect(R[1].leadIn, R[2].leadOut);
                        sim.Connect(R[2].leadIn, R[0].leadOut);
                        measure = new List<double>();
                        measure2 = new List<double>();
                        measure3 = new List<double>();


                        R[3] = sim.Create<Resistor>();
                        R[3].resistance = 10000;
                        R[4] = sim.Create<Resistor>();
                        R[4].resistance = 10000;
                        R[5] = sim.Create<Resistor>();
                        R[5].resistance = 10000;
                        sim.Connect(R[3].leadIn, R[4].leadOut);
                        sim.Connect(R[4].leadIn, R[5].leadOut);
                        sim.Connect(R[5].leadIn, R[3].leadOut);
                    }
                    break;
                case 3:
                    {
                        // Single winding without sample windows, because model 3 reads the signed
                        // voltage directly.
                        R = new Resistor[1];
                        R[0] = sim.Create<Resistor>();
                        R[0].resistance = 10000;
                    }
                    break;
                case 1://MOTOR1_E
                case 4://GEN1_E
                case 5://ACT1_E
                    {
                        R = new Resistor[1];
                        R[0] = sim.Create<Resistor>();
                        R[0].resistance = 10000;
                        measure = new List<double>();
                    }
                    break;
                default:
                    break;
            }

            sens = 0;
            speed = 0;
            signedspeed = 0;
            angle = 0;
            posrotor = 0;
        }

        /// <summary>
        /// Returns the external lead for winding pos, or null when the model has no winding at that
        /// position.
        /// </summary>
        public Circuit.Lead leadIn(int pos)
        {
            switch (model)
            {
                case 1:
                case 3:
                case 4:
                case 5:
                    {
                        switch (pos)
                        {
                            case 0: { return R[0].leadIn; }
                            default: { } break;
                        }
                    }
                    break;
                case 0:
                case 6:
                    {
                        switch (pos)
                        {
                            case 0: { return R[0].leadIn; }
                            case 1: { return R[1].leadIn; }
                            case 2: { return R[2].leadIn; }

                            default: { } break;
                        }
                    }
                    break;
                case 2:
                    {
                        switch (pos)
                        {
                            case 0: { return R[0].leadIn; }
                            case 1: { return R[1].leadIn; }
                            case 2: { return R[2].leadIn; }
                            case 3: { return R[3].leadIn; }
                            case 4: { return R[4].leadIn; }
                            case 5: { return R[5].leadIn; }
                            default: { } break;
                        }
                    }
                    break;
                default: { } break;
            }

            return null;
        }

        /// <summary>
        /// Only the single-resistor models expose an output lead; the ring models are closed
        /// internally, so every other call returns null.
        /// </summary>
        public Circuit.Lead LeadOut(int pos)
        {
            switch (model)
            {
                case 1:
                case 3:
                case 4:
                case 5:
                    {
                        switch (pos)
                        {
                            case 0: { return R[0].leadOut; }
                            default: { } break;
                        }
                    }
                    break;
                default: { } break;
            }

            return null;
        }

        /// <summary>
        /// Called once per simulation step; es is the step length and is used to integrate angle.
        /// </summary>
        public void Process(double es)
        {
            elapsed = elapsed + es;

            switch (model)
            {
                case 0://MOTOR3_E
                case 6://MOTOR3ms_E
                    {
                        // Absolute voltage across each phase, appended to that phase's window.
                        double V0 = Math.Abs(R[0].getVoltageDelta());
                        measure.Add(V0);
                        double V1 = Math.Abs(R[1].getVoltageDelta());
                        measure2.Add(V1);
                        double V2 = Math.Abs(R[2].getVoltageDelta());
                        measure3.Add(V2);
                        // A sample is added before the check, so a window holds at most 19 values.
                        if (measure.Count == 20) { measure.RemoveAt(0); }
                        if (measure2.Count == 20) { measure2.RemoveAt(0); }
                        if (measure3.Count == 20) { measure3.RemoveAt(0); }

                        double mean0 = 0, min0 = 0, max0 = 0;
                        // max starts at 0, which works because every sample is an absolute value.
                        for (int i = 0; i < measure.Count; i++) { mean0 = mean0 + measure[i]; if (measure[i] < min0) { min0 = measure[i]; } if (measure[i] > max0) { max0 = measure[i]; } }
                        mean0 = mean0 / measure.Count;

                        double mean1 = 0, min1 = 0, max1 = 0;
                        for (int i = 0; i < measure2.Count; i++) { mean1 = mean1 + measure2[i]; if (measure2[i] < min1) { min1 = measure2[i]; } if (measure2[i] > max1) { max1 = measure2[i]; } }
                        mean1 = mean1 / measure2.Count;

                        double mean2 = 0, min2 = 0, max2 = 0;
                        for (int i = 0; i < measure3.Count; i++) { mean2 = mean2 + measure3[i]; if (measure3[i] < min2) { min2 = measure3[i]; } if (measure3[i] > max2) { max2 = measure3[i]; } }
                        mean2 = mean2 / measure3.Count;

                        // A steady voltage, or none, gives a mean equal to the max, so motion is
                        // only counted when every phase has varied by more than 0.001 within the
                        // window.
                        if (Math.Abs(mean0 - max0) > 0.001 && Math.Abs(mean1 - max1) > 0.001 && Math.Abs(mean2 - max2) > 0.001)
                        {

                            // Sector machine: from each sector only the two neighbouring sectors
                            // can be reached, picked by whichever phase has the strictly largest
                            // voltage; if no neighbour's condition holds the sector stays.
                            switch (posrotor)
                            {
                                case 0:
                                    {
                                        if (V1 > V2 && V1 > V0) { posrotor = 5; }
                                        if (V2 > V1 && V2 > V0) { posrotor = 1; }
                                    }
                                    break;
                                case 1:
                                    {
                                        if (V0 > V2 && V0 > V1) { posrotor = 0; }
                                        if (V2 > V0 && V2 > V1) { posrotor = 2; }
                                    }
                                    break;
                                case 2:
                                    {
                                        if (V0 > V1 && V0 > V2) { posrotor = 1; }
                                        if (V1 > V0 && V1 > V2) { posrotor = 3; }
                                    }
                                    break;
                                case 3:
                                    {
                                        if (V2 > V1 && V2 > V0) { posrotor = 2; }
                                        if (V1 > V2 && V1 > V0) { posrotor = 4; }
                                    }
                                    break;
                                case 4:
                                    {
                                        if (V2 > V0 && V2 > V1) { posrotor = 3; }
                                        if (V0 > V2 && V0 > V1) { posrotor = 5; }
                                    }
                                    break;
                                case 5:
                                    {
                                        if (V1 > V0 && V1 > V2) { posrotor = 4; }
                                        if (V0 > V1 && V0 > V2) { posrotor = 0; }
                                    }
                                    break;

                            }

                            // Example: with seuilmini 2, seuil 10 and a peak of 7, speed is 0.5; a
                            // peak of 15 gives 1.3, clamped to 1.
                            double peak = Math.Max(Math.Max(max0, max1), max2);
                            if (peak > seuilmini)
                            {
                                speed = (peak - seuilmini) / seuil;
                                if (speed > 1) { speed = 1; }
                                // Direction comes from the sector index moving up or down around the
                                // six sectors. If the sector did not change, the previous direction is kept.
                                if (posrotor == (lastposrotor + 1) % 6) { sens = 1; }
                                if (posrotor == (lastposrotor + 5) % 6) { sens = -1; }
                            }
                            else { speed = 0; sens = 0; }
                            // Updated only while the phases are varying, so a pause does not erase
                            // the sector used for the next direction check.
                            lastposrotor = posrotor;
                        }
                        else
                        {
                            speed = 0;
                            sens = 0;
                        }

                        // Stopping resets signedspeed at once, while running moves it 1/30 of the
                        // way toward the signed speed each step; starting from 0 at speed 1 it
                        // becomes about 0.033.
                        if (sens == 0) { signedspeed = 0; }
                        // angle grows by at most 2 times es per step, because speed is clamped to
                        // 1.
                        if (sens == 1) { signedspeed = (signedspeed * 29 + speed) / 30; angle = angle + (2 * speed * es); }
                        if (sens == -1) { signedspeed = (signedspeed * 29 - speed) / 30; angle = angle - (2 * speed * es); }
                    }
                    break;
                case 2:
                    {
                        // Each phase sums the same winding of both rings, for example R[0] and
                        // R[3].
                        double V0 = Math.Abs(R[0].getVoltageDelta()) + Math.Abs(R[3].getVoltageDelta());
                        measure.Add(V0);
                        double V1 = Math.Abs(R[1].getVoltageDelta()) + Math.Abs(R[4].getVoltageDelta());
                        measure2.Add(V1);
                        double V2 = Math.Abs(R[2].getVoltageDelta()) + Math.Abs(R[5].getVoltageDelta());
                        measure3.Add(V2);

                        // Same window, variation test, sector machine and speed formula as models
                        // 0 and 6.
                        if (measure.Count == 20) { measure.RemoveAt(0); }
                        if (measure2.Count == 20) { measure2.RemoveAt(0); }
                        if (measure3.Count == 20) { measure3.RemoveAt(0); }

                        double mean0 = 0, min0 = 0, max0 = 0;
                        for (int i = 0; i < measure.Count; i++) { mean0 = mean0 + measure[i]; if (measure[i] < min0) { min0 = measure[i]; } if (measure[i] > max0) { max0 = measure[i]; } }
                        mean0 = mean0 / measure.Count;

                        double mean1 = 0, min1 = 0, max1 = 0;
                        for (int i = 0; i < measure2.Count; i++) { mean1 = mean1 + measure2[i]; if (measure2[i] < min1) { min1 = measure2[i]; } if (measure2[i] > max1) { max1 = measure2[i]; } }
                        mean1 = mean1 / measure2.Count;

                        double mean2 = 0, min2 = 0, max2 = 0;
                        for (int i = 0; i < measure3.Count; i++) { mean2 = mean2 + measure3[i]; if (measure3[i] < min2) { min2 = measure3[i]; } if (measure3[i] > max2) { max2 = measure3[i]; } }
                        mean2 = mean2 / measure3.Count;
                        
                        if (Math.Abs(mean0 - max0) > 0.001 && Math.Abs(mean1 - max1) > 0.001 && Math.Abs(mean2 - max2) > 0.001)
                        {

                            switch (posrotor)
                            {
                                case 0:
                                    {
                                        if (V1 > V2 && V1 > V0) { posrotor = 5; }
                                        if (V2 > V1 && V2 > V0) { posrotor = 1; }
                                    }
                                    break;
                                case 1:
                                    {
                                        if (V0 > V2 && V0 > V1) { posrotor = 0; }
                                        if (V2 > V0 && V2 > V1) { posrotor = 2; }
                                    }
                                    break;
                                case 2:
                                    {
                                        if (V0 > V1 && V0 > V2) { posrotor = 1; }
                                        if (V1 > V0 && V1 > V2) { posrotor = 3; }
                                    }
                                    break;
                                case 3:
                                    {
                                        if (V2 > V1 && V2 > V0) { posrotor = 2; }
                                        if (V1 > V2 && V1 > V0) { posrotor = 4; }
                                    }
                                    break;
                                case 4:
                                    {
                                        if (V2 > V0 && V2 > V1) { posrotor = 3; }
                                        if (V0 > V2 && V0 > V1) { posrotor = 5; }
                                    }
                                    break;
                                case 5:
                                    {
                                        if (V1 > V0 && V1 > V2) { posrotor = 4; }
                                        if (V0 > V1 && V0 > V2) { posrotor = 0; }
                                    }
                                    break;

                            }

                            double peak = Math.Max(Math.Max(max0, max1), max2);
                            if (peak > seuilmini)
                            {
                                speed = (peak - seuilmini) / seuil;
                                if (speed > 1) { speed = 1; }
                                if (posrotor == (lastposrotor + 1) % 6) { sens = 1; }
                                if (posrotor == (lastposrotor + 5) % 6) { sens = -1; }
                            }
                            else { speed = 0; sens = 0; }

                            lastposrotor = posrotor;
                        }
                        else
                        {
                            speed = 0;
                            sens = 0;
                        }

                        if (sens == 0) { signedspeed = 0; }
                        // Faster smoothing than models 0 and 6: a tenth of the gap is closed each
                        // step instead of a thirtieth.
                        if (sens == 1) { signedspeed = (signedspeed * 9 + speed) / 10; angle = angle + (2 * speed * es); }
                        if (sens == -1) { signedspeed = (signedspeed * 9 - speed) / 10; angle = angle - (2 * speed * es); }
                    }
                    break;
                case 1://MOTOR1_E
                case 4://GEN1_E
                case 5://ACT1_E
                    {
                        // Single winding: same 19-sample window and variation test as the ring
                        // models, but with no sector tracking.
                        double V0 = Math.Abs(R[0].getVoltageDelta());
                        measure.Add(V0);
                        if (measure.Count == 20) { measure.RemoveAt(0); }
                        double mean0 = 0, min0 = 0, max0 = 0;
                        for (int i = 0; i < measure.Count; i++) { mean0 = mean0 + measure[i]; if (measure[i] < min0) { min0 = measure[i]; } if (measure[i] > max0) { max0 = measure[i]; } }
                        mean0 = mean0 / measure.Count;

                        if (Math.Abs(mean0 - max0) > 0.001)
                        {
                            // The window maximum, not the latest sample, sets the speed.
                            V0 = max0;

                            if (V0 > seuilmini)
                            {
                                speed = (V0 - seuilmini) / seuil;
                                if (speed > 1) { speed = 1; }
                                signedspeed = speed;
                                sens = 1;
                                // Model 5 reports the negative direction and a negative
                                // signedspeed; the other two report positive ones.
                                if (model == 5) { sens = -1; signedspeed = -speed; }
                            }
                            else { speed = 0; sens = 0; }
                        }
                        else
                        {
                            speed = 0;
                            sens = 0;
                        }
                        if (sens == 0) { signedspeed = 0; }


                        // angle moves opposite to the direction shown by sens: it rises for model
                        // 5 and falls for models 1 and 4.
                        if (model == 5)
                        {
                            angle = angle + (2 * speed * es);
                        }
                        else
                        {
                            angle = angle - (2 * speed * es);
                        }
                    }
                    break;
                case 3:
                    {
                        // Signed voltage with no window, so a steady DC voltage turns this model;
                        // the polarity chooses the direction.
                        double V0 = R[0].getVoltageDelta();
                        if (V0 > seuilmini) { speed = (V0 - seuilmini) / seuil; if (speed > 1) { speed = 1; } sens = 1; }
                        else if (V0 < -seuilmini) { speed = -(-V0 - seuilmini) / seuil; if (speed < -1) { speed = -1; } sens = -1; }
                        else { speed = 0; sens = 0; }
                        signedspeed = speed;

                        // speed is already signed here, so angle follows the polarity directly.
                        angle = angle + (2 * speed * es);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only sens, speed, angle and the first resistor's data are stored; posrotor,
        /// lastposrotor, signedspeed, the other resistors and the sample windows are not part of
        /// this record.
        /// </summary>
        public int getpersistentdatalength()
        {

            return 3 + R[0].getpersistentdatalength();
            
        }
        public double[] getpersistentdata()
        {
            double[] A= { sens,speed,angle };
            double[] B = R[0].getpersistentdata();
            return A.Concat(B).ToArray();
        }
        public void setpersistentdata(double[] P)
        {
            // sens is stored as a double and truncated back to an int.
            sens = (int)P[0];
            speed = P[1];
            angle = P[2];
            int k = 3;
            int n = R[0].getpersistentdatalength();
            R[0].setpersistentdata(P.Skip(k).Take(n).ToArray());
        }


    }

    /// <summary>
    /// Output sensor: presents one two-lead element to the circuit and turns what flows through it
    /// into stat.
    /// </summary>
    class eout
    {
        public double stat;
        public Resistor R;
        private int model;
        /// <summary>
        /// Half-and-half running average of the absolute power in R, the same filter as ein uses.
        /// </summary>
        private double filterelec;
        public List<double> measure;
        /// <summary>
        /// Time since the last window sample; the sampling models reset it only after taking a
        /// sample.
        /// </summary>
        double elapsed;
        public CapacitorElm cap;
        public InductorElm ind;
        /// <summary>
        /// r is a resistance for the plain models and a capacitance or inductance for models 9 and
        /// 10; R is created in every case.
        /// </summary>
        public eout(Circuit sim,int _model,double r)
        {
            elapsed = 0;
            R = sim.Create<Resistor>();
            model = _model;

            switch (model)
            {
                case 0://MIN_E
                case 1://MAX_E
                case 2://SUP_E
                case 4://TON_E
                case 5://TONS_E
                case 7://TOFF_E
                case 8://TOFFS_E

                    {
                        R.resistance = r;
                    }
                    break;
                case 3://IMAX_E
                    {
                        // High resistance so the element draws little current while its voltage is
                        // sampled.
                        measure = new List<double>();
                        R.resistance = hcste.RINF_E;
                    }
                    break;
                case 6://IMIN_E
                    {
                        // Low resistance so the element carries current that can be sampled with
                        // little voltage across it.
                        measure = new List<double>();
                        R.resistance = hcste.REPSILON_E;
                    }
                    break;

                case 9://C_E
                    {
                        // For models 9 and 10 the exposed leads belong to the capacitor or
                        // inductor, so R is not reached through leadin or leadout.
                        cap = sim.Create<CapacitorElm>();
                        cap.capacitance = r;
                    }
                    break;
                case 10://L_E
                    {
                        ind = sim.Create<InductorElm>();
                        ind.inductance = r;
                    }
                    break;
            }
        }

        /// <summary>
        /// Picks the element whose leads are exposed: capacitor for model 9, inductor for model 10,
        /// resistor otherwise.
        /// </summary>
        public Circuit.Lead leadin()
        {
            if (model == 9)
            { return (cap.leadIn); }
            if (model == 10)
            { return (ind.leadIn); }
            return (R.leadIn);
        }
        public Circuit.Lead leadout()
        {
            if (model == 9)
            { return (cap.leadOut); }
            if (model == 10)
            { return (ind.leadOut); }
            return (R.leadOut);
        }

        public void Process(double es)
        {

            elapsed = elapsed + es;

            // Computed for every model, but only the plain models below read it.
            filterelec = ((filterelec * 1) + Math.Abs(R.current * R.getVoltageDelta())) / 2;
           
            switch (model)
            {
                
                case 0://MIN_E
                case 1://MAX_E
                case 2://SUP_E
                case 4://TON_E
                case 5://TONS_E
                
                case 7://TOFF_E
                case 8://TOFFS_E
                    {
                        // Scales filtered power by 1000 and caps it at 255; example: 0.1 gives
                        // 100, while 0.3 gives 300, capped to 255.
                        stat = filterelec * 1000;
                        if (stat > 255) { stat = 255; }
                    }
                    break;
                case 3://IMAX_E
                    {
                        stat = Math.Abs(R.getVoltageDelta());
                        // A sample is taken once more than 0.001 of elapsed time has gathered; the
                        // window keeps the latest 50.
                        if (elapsed > 0.001)
                        {
                            measure.Add(stat); if (measure.Count > 50) { measure.RemoveAt(0); }
                            elapsed = 0;
                        }
                        // stat becomes the largest absolute voltage in the window; before the
                        // first sample the window is empty and stat is 0.
                        double maxi = 0;
                        for (int i = 0; i < measure.Count; i++)
                        {
                            if (measure[i] > maxi) { maxi = measure[i]; }
                        }
                        stat = maxi;
                    }
                    break;
                case 6://IMIN_E
                    {
                        // Signed current, so readings with the opposite sign are stored as
                        // negative values.
                        stat = R.getCurrent();
                        if (elapsed > 0.001)
                        {
                            measure.Add(stat); if (measure.Count > 50) { measure.RemoveAt(0); }
                            elapsed = 0;
                        }

                        // max starts at 0, so stat is never negative: a window of only negative
                        // currents, or an empty one, gives 0.
                        double mean = 0, min = 0, max = 0;
                        for (int i = 0; i < measure.Count; i++) { mean = mean + measure[i]; if (measure[i] < min) { min = measure[i]; } if (measure[i] > max) { max = measure[i]; } }
                        mean = mean / measure.Count;

                        stat = max;
                    }
                    break;
                // Capacitor and inductor models produce no stat; their elements work only inside
                // the circuit.
                case 9://C_E
                    break;
                case 10://L_E
                    break;
            }
        }

        /// <summary>
        /// One value for stat followed by the resistor's record; the capacitor and inductor are not
        /// part of it.
        /// </summary>
        public int getpersistentdatalength()
        {
            return (1 + R.getpersistentdatalength());
        }
        public double[] getpersistentdata()
        {
            return (new double[] { stat }).Concat(R.getpersistentdata()).ToArray();
        }
        public void setpersistentdata(double[] P)
        {
            stat = P[0];
            int k = 1;
            int n = R.getpersistentdatalength();
            // The resistor slice starts after stat and takes the length the resistor reports,
            // mirroring getpersistentdata.
            R.setpersistentdata(P.Skip(k).Take(n).ToArray());
        }
    }
}
