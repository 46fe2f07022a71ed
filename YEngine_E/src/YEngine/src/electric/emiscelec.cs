/*
 * Builds one of several electrical units inside a SharpCircuit simulation, chosen by model: banks
 * of switch contacts (0, 1, 6 to 9), three- and two-channel sources scaled by a control voltage (4
 * and 5), a primary resistor feeding an AC or DC source (2 and 3), and a three-phase AC output
 * stage (10). The constructor creates and wires only the components of its model, and leadIn,
 * LeadOut and getlead map pin numbers to their leads for outside wiring. Process reads the
 * voltages and currents of the last solve and sets source voltages, resistances and switch
 * positions for the next one. Models 2, 3 and 10 keep an on/off state in electricstat, driven by a
 * smoothed input power with separate on and off thresholds, and models 2 and 3 also match the
 * primary resistance to the load. Only the switch models save and restore state through the
 * persistent-data methods.
 */
using SharpCircuit;
using SharpCircuit.src;
using System;
using System.Collections.Generic;
using System.Linq;

namespace YEngine.src.electric
{
    class emiscelec
    {
        /// <summary>
        /// Selects which components the constructor builds and which branch leadIn, LeadOut,
        /// getlead, Process and the persistent-data methods take, so all of them must see the same
        /// value.
        /// </summary>
        public int model;
        /// <summary>
        /// For models 0, 1 and 7 to 9 the constructor clamps this to 1..maxcontacts and builds that
        /// many switches; Process and the persistent-data methods loop over this count.
        /// </summary>
        public uint ncontacts;

        public ACVoltageSource ACV;
        public DCVoltageSource DCV;
        public Resistor InverterInput;
        public ACVoltageSource InverterOutputU;
        public ACVoltageSource InverterOutputV;
        public ACVoltageSource InverterOutputW;

        public Resistor[] R;
        public SwitchSPST[] S;
        public ACVoltageSource[] acv;
        public DCVoltageSource[] dcv;


        public Transformer T;
        public DiodeElm[] D;

        /// <summary>
        /// For switch models each Process step puts every contact at position 1 - stat, so 1 gives
        /// position 0 and 0 gives position 1; the constructor starts these models at 1, model 9
        /// drops it to 0 on overcurrent, and the persistent data stores it first.
        /// </summary>
        public int stat;

        /// <summary>
        /// Model 9 only: counts consecutive Process steps with a contact overcurrent, is cleared by
        /// any step without one and is set to -2 when the unit trips.
        /// </summary>
        public int shortcircuitcount;

        /// <summary>
        /// Model 2 multiplies the primary voltage by this to get the ACV amplitude and multiplies
        /// the ACV current by it to get the reflected primary current; with it at 0 the output
        /// stays at 0 V and the primary resistance is not updated.
        /// </summary>
        public double transfratio;

        /// <summary>
        /// Each Process call adds es here; the model 2, 3 and 10 paths set it back to 0 in the same
        /// call.
        /// </summary>
        public double elapsed;
        /// <summary>
        /// Models 4 and 5 clamp their control voltage to [imin, imax] and map it linearly onto
        /// [rmin/100, rmax/100].
        /// </summary>
        private double rmin;
        private double rmax;
        private double imin;
        private double imax;
        /// <summary>
        /// Gain from that mapping in the last step; a negative value swaps the first two input
        /// channels and scales by its magnitude.
        /// </summary>
        private double prc;
        /// <summary>
        /// Sliding window of voltage samples across the primary: up to 100 absolute values for
        /// model 3, 20 signed values for models 2 and 10.
        /// </summary>
        public List<double> measure;
        /// <summary>
        /// On/off state (1 or 0) of models 2, 3 and 10, changed by comparing filterelec with an on
        /// threshold and a lower off threshold.
        /// </summary>
        public int electricstat;
        /// <summary>
        /// Holds electricstat as it was before the current Process step changed it.
        /// </summary>
        public int lastelectricstat;
        /// <summary>
        /// Smoothed input power |i·v|: each step averages the old value with the new reading, so a
        /// steady power P starting from 0 reads P/2, 3P/4, 7P/8; model 3 caps it at 220.
        /// </summary>
        public double filterelec;
        /// <summary>
        /// Starting resistance of the model 2 and 3 primaries and of InverterInput, the upper limit
        /// for load matching, and the value restored when a unit switches off.
        /// </summary>
        public double maxprimaryr = 10000;
        /// <summary>
        /// Upper bound on ncontacts for the switch models, shared by every instance.
        /// </summary>
        public static uint maxcontacts = 128;

        /// <summary>
        /// rmin, rmax, imin and imax are read only by models 4 and 5. Each case creates its parts
        /// with sim.Create and wires them with sim.Connect; grounding a lead fixes that node at the
        /// reference, so a sensing resistor's voltage delta reads its input against ground. Fields
        /// that a model does not build stay null.
        /// </summary>
        public emiscelec(Circuit sim, int _model, uint _ncontacts, double rmin, double rmax, double imin, double imax)
        {
            this.rmin = rmin;
            this.rmax = rmax;
            this.imin = imin;
            this.imax = imax;
            elapsed = 0;

            model = _model;
            ncontacts = _ncontacts;

            switch (model)
            {
                // Model 4: R[0] to R[2] sense three inputs (getlead pins 0 to 2), R[3] at 10000
                // ohms is the control input between pins 4 and 3, and the three AC sources,
                // grounded on their positive lead and starting at 0 V, drive pins 5 to 7.
                case 4:
                    R = new Resistor[4];
                    R[0] = sim.Create<Resistor>();
                    R[0].resistance = hcste.RINF_E;
                    sim.Connect(R[0].leadOut, sim.Create<Ground>().leadIn);
                    R[1] = sim.Create<Resistor>();
                    R[1].resistance = hcste.RINF_E;
                    sim.Connect(R[1].leadOut, sim.Create<Ground>().leadIn);
                    R[2] = sim.Create<Resistor>();
                    R[2].resistance = hcste.RINF_E;
                    sim.Connect(R[2].leadOut, sim.Create<Ground>().leadIn);
                    R[3] = sim.Create<Resistor>();
                    R[3].resistance = 10000;

                    acv = new ACVoltageSource[3];
                    acv[0] = sim.Create<ACVoltageSource>();
                    sim.Connect(acv[0].leadPos, sim.Create<Ground>().leadIn);
                    acv[0].maxVoltage = 0;
                    acv[1] = sim.Create<ACVoltageSource>();
                    sim.Connect(acv[1].leadPos, sim.Create<Ground>().leadIn);
                    acv[1].maxVoltage = 0;
                    acv[2] = sim.Create<ACVoltageSource>();
                    sim.Connect(acv[2].leadPos, sim.Create<Ground>().leadIn);
                    acv[2].maxVoltage = 0;
                    break;
                case 5:
                    // Model 5 is the two-channel form: R[0] and R[1] sense getlead pins 0 and 1,
                    // R[2] is the control input between pins 3 and 2, and dcv[0] and dcv[1] drive
                    // pins 4 and 5.
                    R = new Resistor[3];
                    R[0] = sim.Create<Resistor>();
                    R[0].resistance = hcste.RINF_E;
                    sim.Connect(R[0].leadOut, sim.Create<Ground>().leadIn);
                    R[1] = sim.Create<Resistor>();
                    R[1].resistance = hcste.RINF_E;
                    sim.Connect(R[1].leadOut, sim.Create<Ground>().leadIn);

                    dcv = new DCVoltageSource[2];
                    dcv[0] = sim.Create<DCVoltageSource>();
                    sim.Connect(dcv[0].leadPos, sim.Create<Ground>().leadIn);
                    dcv[0].maxVoltage = 0;
                    dcv[1] = sim.Create<DCVoltageSource>();
                    sim.Connect(dcv[1].leadPos, sim.Create<Ground>().leadIn);
                    dcv[1].maxVoltage = 0;
                    R[2] = sim.Create<Resistor>();
                    R[2].resistance = 10000;
                    break;
                case 2:
                    if (legacy == 1)
                    {
                        T = sim.Create<Transformer>();
                        T.isTrapezoidal = false;
                    }
                    else
                    {
                        // R[0] starts at maxprimaryr as the primary load between leadIn pins 0 and
                        // 1, and ACV at 0 V is the output across LeadOut pins 0 and 1; unlike the
                        // other sources built here, neither ACV lead is grounded.
                        measure = new List<double>();
                        ACV = sim.Create<ACVoltageSource>();
                        ACV.maxVoltage = 0;
                        R = new Resistor[1];
                        R[0] = sim.Create<Resistor>();
                        R[0].resistance = maxprimaryr;
                    }
                    break;
                case 10:
                    // Model 10: three 380 V, 5 Hz sources 0, 120 and 240 degrees apart, each
                    // grounded on its positive lead, drive LeadOut pins 2 to 4, and InverterInput
                    // between LeadOut pins 0 and 1 is the load whose power switches them.
                    measure = new List<double>();
                    InverterOutputU = sim.Create<ACVoltageSource>();
                    InverterOutputV = sim.Create<ACVoltageSource>();
                    InverterOutputW = sim.Create<ACVoltageSource>();
                    InverterOutputU.maxVoltage = 380;
                    InverterOutputU.frequency = 5;
                    InverterOutputU.phaseShift = 0;
                    InverterOutputV.maxVoltage = 380;
                    InverterOutputV.frequency = 5;
                    InverterOutputV.phaseShift = 120;
                    InverterOutputW.maxVoltage = 380;
                    InverterOutputW.frequency = 5;
                    InverterOutputW.phaseShift = 240;
                    InverterInput = sim.Create<Resistor>();
                    InverterInput.resistance = maxprimaryr;
                    sim.Connect(InverterOutputU.leadPos, sim.Create<Ground>().leadIn);
                    sim.Connect(InverterOutputV.leadPos, sim.Create<Ground>().leadIn);
                    sim.Connect(InverterOutputW.leadPos, sim.Create<Ground>().leadIn);
                    break;
                case 3:
                    if (rlegacy == 1)
                    {
                        // The four diodes form a full bridge: D[0] and D[1] share their inputs,
                        // D[2] and D[3] share their outputs, leadIn pins reach the two mixed nodes
                        // and LeadOut pins the two shared ends.
                        D = new DiodeElm[4];
                        for (int i = 0; i < 4; i++)
                        {
                            D[i] = sim.Create<DiodeElm>();
                        }
                        sim.Connect(D[0].leadIn, D[1].leadIn);
                        sim.Connect(D[0].leadOut, D[2].leadIn);
                        sim.Connect(D[1].leadOut, D[3].leadIn);
                        sim.Connect(D[2].leadOut, D[3].leadOut);
                    }
                    else
                    {
                        // R[0] is the primary between leadIn pins 0 and 1, and DCV, grounded on
                        // its positive lead and starting at 0 V, is the output on LeadOut pins 0
                        // and 1.
                        R = new Resistor[1];
                        R[0] = sim.Create<Resistor>();
                        R[0].resistance = maxprimaryr;
                        measure = new List<double>();
                        DCV = sim.Create<DCVoltageSource>();
                        sim.Connect(DCV.leadPos, sim.Create<Ground>().leadIn);
                        DCV.maxVoltage = 0;
                    }
                    break;
                case 0:
                case 1:
                    // Because ncontacts is unsigned, these two checks bound it to 1..128: 500
                    // becomes 128 and 0 becomes 1, so S holds at least one switch.
                    if (ncontacts > maxcontacts)
                    {
                        ncontacts = maxcontacts;
                    }
                    if (ncontacts < 1)
                    {
                        ncontacts = 1;
                    }
                    S = new SwitchSPST[ncontacts];
                    for (int i = 0; i < ncontacts; i++)
                    {
                        S[i] = sim.Create<SwitchSPST>();
                        // Each contact starts at position 0, the same position Process sets for
                        // stat 1, which is assigned just below.
                        S[i].setPosition(0);
                    }
                    stat = 1;
                    break;

                case 6:
                    S = new SwitchSPST[1];
                    S[0] = sim.Create<SwitchSPST>();
                    S[0].setPosition(0);
                    stat = 1;
                    break;
                case 7:
                case 8:
                case 9:
                    if (ncontacts > maxcontacts)
                    {
                        ncontacts = maxcontacts;
                    }
                    if (ncontacts < 1)
                    {
                        ncontacts = 1;
                    }
                    S = new SwitchSPST[ncontacts];
                    for (int i = 0; i < ncontacts; i++)
                    {
                        S[i] = sim.Create<SwitchSPST>();
                        S[i].setPosition(0);
                    }
                    stat = 1;
                    shortcircuitcount = 0;
                    break;
            }
        }

        /// <summary>
        /// Switch models return the first lead of contact pos, models 2 and 3 return the two ends
        /// of the primary (pos 0 or any other value), and the remaining models return
        /// R[pos].leadIn; pos must index an existing element.
        /// </summary>
        public Circuit.Lead leadIn(int pos)
        {
            switch (model)
            {
                case 0:
                case 1:
                case 6:
                case 7:
                case 8:
                case 9:
                    return S[pos].lead0;
                case 3:
                    if (rlegacy == 1)
                    {
                        if (pos == 0)
                        {
                            return D[2].leadIn;
                        }
                        else
                        {
                            return D[3].leadIn;
                        }
                    }
                    else
                    {
                        if (pos == 0)
                        {
                            return R[0].leadIn;
                        }
                        else
                        {
                            return R[0].leadOut;
                        }
                    }
                case 2:
                    if (legacy == 1)
                    {
                        if (pos == 0)
                        {
                            return T.lead0;
                        }
                        else
                        {
                            return T.lead2;
                        }
                    }
                    else
                    {
                        if (pos == 0)
                        {
                            return R[0].leadIn;
                        }
                        else
                        {
                            return R[0].leadOut;
                        }
                    }
                default:
                    return R[pos].leadIn;
            }
        }

        /// <summary>
        /// Model 10 maps pins 0 to 4 to the input resistor and the three output sources, switch
        /// models return the second lead of contact pos, model 3 returns DCV's positive (pos 0) or
        /// negative lead, model 2 ACV's negative (pos 0) or positive lead, and other models fall
        /// through to R[pos].leadOut.
        /// </summary>
        public Circuit.Lead LeadOut(int pos)
        {
            switch (model)
            {
                case 10:
                    switch (pos)
                    {
                        case 0:
                            return InverterInput.lead0;
                        case 1:
                            return InverterInput.lead1;
                        case 2:
                            return InverterOutputU.leadNeg;
                        case 3:
                            return InverterOutputV.leadNeg;
                        case 4:
                            return InverterOutputW.leadNeg;
                    }
                    break;
                case 0:
                case 1:
                case 6:
                case 7:
                case 8:
                case 9:
                    return S[pos].lead1;
                case 3:
                    if (rlegacy == 1)
                    {
                        if (pos == 0)
                        {
                            return D[0].leadIn;
                        }
                        else
                        {
                            return D[2].leadOut;
                        }
                    }
                    else
                    {
                        if (pos == 0)
                        {
                            return DCV.leadPos;
                        }
                        else
                        {
                            return  DCV.leadNeg;
                        }
                    }
                case 2:
                    if (legacy == 1)
                    {
                        if (pos == 0)
                        {
                            return T.lead1;
                        }
                        else
                        {
                            return T.lead3;
                        }
                    }
                    else
                    {
                        if (pos == 0)
                        {
                            return ACV.leadNeg;
                        }
                        else
                        {
                            return ACV.leadPos;
                        }
                    }
            }

            return R[pos].leadOut;
        }

        /// <summary>
        /// Flat pin numbering served only for models 4 and 5; any other model, or a pin number not
        /// listed, returns null.
        /// </summary>
        public Circuit.Lead getlead(int pos)
        {
            if (model == 4)
            {
                switch (pos)
                {
                    case 0:
                        return R[0].leadIn;
                    case 1:
                        return R[1].leadIn;
                    case 2:
                        return R[2].leadIn;
                    case 5:
                        return acv[0].leadNeg;
                    case 6:
                        return acv[1].leadNeg;
                    case 7:
                        return acv[2].leadNeg;
                    case 4:
                        return R[3].leadIn;
                    case 3:
                        return R[3].leadOut;
                }
            }
            if (model == 5)
            {
                switch (pos)
                {
                    case 0:
                        return R[0].leadIn;
                    case 1:
                        return R[1].leadIn;
                    case 4:
                        return dcv[0].leadNeg;
                    case 5:
                        return dcv[1].leadNeg;
                    case 3:
                        return R[2].leadIn;
                    case 2:
                        return R[2].leadOut;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs in two passes: the first handles model 4 and 5 scaling and model 9 overcurrent, and
        /// the second handles on/off state, load matching and contact positions. An early return in
        /// either pass skips everything after it in that call.
        /// </summary>
        public void Process(double es)
        {
            elapsed += es;
            switch (model)
            {
                case 4:
                    {
                        // With imax equal to imin the mapping would divide by zero, so the call
                        // returns at once and both passes are skipped, leaving the outputs as they
                        // were.
                        if (imax - imin == 0) return;
                        double v = R[3].getVoltageDelta();
                        if (v < imin) v = imin;
                        if (v > imax) v = imax;
                        // Worked example with imin 0, imax 10, rmin -100 and rmax 100: v 7.5 gives
                        // 0.75, then 1.5, then prc 0.5, while v 2.5 gives prc -0.5.
                        v = v - imin;
                        v = v / (imax - imin);
                        v = v * ((rmax - rmin) / 100);
                        v = v + rmin / 100;
                        prc = v;

                        // A negative gain feeds acv[0] from R[1] and acv[1] from R[0] while acv[2]
                        // keeps R[2]; with R[0] at 100 V, R[1] at 80 V and prc -0.5, acv[0] gets
                        // 40 and acv[1] gets 50.
                        if(prc < 0)
                        {
                            acv[0].maxVoltage = R[1].getVoltageDelta() * -prc;
                            acv[1].maxVoltage = R[0].getVoltageDelta() * -prc;
                            acv[2].maxVoltage = R[2].getVoltageDelta() * -prc;
                        }
                        else
                        {
                            acv[0].maxVoltage = R[0].getVoltageDelta() * prc;
                            acv[1].maxVoltage = R[1].getVoltageDelta() * prc;
                            acv[2].maxVoltage = R[2].getVoltageDelta() * prc;
                        }
                    }
                    break;
                case 5:
                    {
                        if (imax - imin == 0) return;
                        double v = R[2].getVoltageDelta();
                        if (v < imin) v = imin;
                        if (v > imax) v = imax;
                        v = v - imin;
                        v = v / (imax - imin);
                        v = v * ((rmax - rmin) / 100);
                        v = v + rmin / 100;
                        prc = v;

                        // Same swap for two channels: a negative gain feeds dcv[0] from R[1] and
                        // dcv[1] from R[0], scaled by -prc.
                        if (prc < 0)
                        {
                            dcv[0].maxVoltage = R[1].getVoltageDelta() * -prc;
                            dcv[1].maxVoltage = R[0].getVoltageDelta() * -prc;
                        }
                        else
                        {
                            dcv[0].maxVoltage = R[0].getVoltageDelta() * prc;
                            dcv[1].maxVoltage = R[1].getVoltageDelta() * prc;
                        }

                    }
                    break;
                case 9:
                    uint i;
                    // Model 9 scans the contacts and stops at the first whose current magnitude
                    // reaches 1000000.
                    for (i = 0; i < ncontacts; i++)
                    {
                        if (Math.Abs(S[i].current) >= 1000000)
                        {
                            // The old value is compared before the increment, so the unit trips on
                            // the third consecutive overcurrent step: 0 becomes 1, 1 becomes 2,
                            // then 2 passes the test, stat becomes 0 and the count is set to -2.
                            if(shortcircuitcount++ >= 2)
                            {
                                stat = 0;
                                shortcircuitcount = -2;
                            }
                            break;
                        }
                    }
                    // i reaches ncontacts only when no contact ended the loop early, so any step
                    // without overcurrent clears the count.
                    if (i == ncontacts)
                    {
                        shortcircuitcount = 0;
                    }
                    break;
                case 0:
                    break;
                case 1:
                    break;
                case 2:
                    break;
                case 3:
                    break;
            }

            double NOCONTACT_RESISTANCE = hcste.RINF_E;
            double CONTACT_RESISTANCE = hcste.REPSILON_E;

            switch (model)
            {
                case 3:
                    if (legacy == 0)
                    {
                        // Each step stores the absolute primary voltage and drops the oldest
                        // sample once the window passes 100.
                        double vd = Math.Abs(R[0].getVoltageDelta());
                        measure.Add(vd);
                        if (measure.Count > 100) measure.RemoveAt(0);

                        elapsed = 0;
                        lastelectricstat = electricstat;
                        // Averages the previous value with this step's primary power; for example,
                        // 0 and a new reading of 0.001 give 0.0005.
                        filterelec = (filterelec * 1 + (Math.Abs(
                            R[0].current * R[0].getVoltageDelta()))) / 2;
                        if (filterelec > 220) filterelec = 220;
                        // Switches on when the smoothed power passes 0.0002 (24 V on DCV) and off
                        // when it falls below 0.0001 (0 V and R[0] back to maxprimaryr); between
                        // the two thresholds the state holds.
                        if (electricstat == 0)
                        {
                            if (filterelec > 0.0002)
                            {
                                electricstat = 1;
                                vd = 0;
                                for (int i = 0; i < measure.Count; i++)
                                {
                                    if (measure[i] > vd)
                                    {
                                        vd = measure[i];
                                    }
                                }
                                // At switch-on, if the primary current is below 0.0001 the sample
                                // window is emptied and starts filling again.
                                if (Math.Abs(R[0].current) < 0.0001)
                                {
                                    measure = new List<double>();
                                    vd = 0;
                                }
                                DCV.maxVoltage = 24;
                            }
                        }
                        else
                        {
                            if (filterelec < 0.0001)
                            {
                                electricstat = 0;
                                DCV.maxVoltage = 0;
                                R[0].resistance = maxprimaryr;
                            }
                        }
                        // Load matching runs only while DCV carries current, so a zero current
                        // never reaches the division.
                        double cr = Math.Abs(DCV.current);
                        if (cr != 0)
                        {
                            double vr = Math.Abs(R[0].getVoltageDelta());
                            // The primary resistance moves a third of the way toward the load's
                            // apparent resistance (v/i), capped at maxprimaryr. Example: R = 10000 and
                            // v/i = 100 give 6700.
                            R[0].resistance = (R[0].resistance * 2 + Math.Min(maxprimaryr, vr / cr)) / 3;
                        }
                    }
                    break;
                case 2:
                    if (legacy == 1)
                    {
                        // The transformer takes the current transfratio every step.
                        T.ratio = transfratio;
                    }
                    else
                    {
                        lastelectricstat = electricstat;
                        filterelec = (filterelec * 1 + (Math.Abs(
                            R[0].current * R[0].getVoltageDelta()))) / 2;
                        // Switches on when the smoothed power passes 0.05, setting the amplitude
                        // to the present primary voltage times transfratio (50 V and ratio 2 give
                        // 100), and off below 0.02.
                        if (electricstat == 0)
                        {
                            if (filterelec > 0.05)
                            {
                                ACV.maxVoltage = Math.Abs(R[0].getVoltageDelta() *
                                    transfratio);
                                electricstat = 1;
                            }
                        }
                        else
                        {
                            // Once the window is full, the amplitude is recomputed from the mean
                            // absolute sample of the window as it stood before this step's sample
                            // is added: a mean of 100 with ratio 0.5 gives 100 × 0.5 × 1.55 =
                            // 77.5.
                            if (measure.Count == 20)
                            {
                                double mx = 0;
                                for (int i = 0; i < 20; i++)
                                {
                                    mx += Math.Abs(measure[i]);
                                }
                                ACV.maxVoltage = (mx / 20 * transfratio) * 1.55;
                            }
                            // The off check comes after the amplitude update, so a step that
                            // switches off ends with ACV at 0 V.
                            if (filterelec < 0.02)
                            {
                                ACV.maxVoltage = 0;
                                electricstat = 0;
                            }
                        }
                        // The signed primary voltage joins the window after the amplitude update,
                        // and the oldest sample drops once it passes 20.
                        measure.Add(R[0].getVoltageDelta());
                        if (measure.Count > 20) measure.RemoveAt(0);
                        elapsed = 0;
                        if (measure.Count == 20)
                        {
                            if (electricstat == 0)
                            {
                                ACV.maxVoltage = 0;
                                R[0].resistance = maxprimaryr;
                                // While off, the early return leaves the primary at maxprimaryr and
                                // skips the load matching below.
                                return;
                            }
                            // A zero product, for example with transfratio at 0, skips the
                            // resistance update and so avoids dividing by zero.
                            double cr = Math.Abs(ACV.current * transfratio);
                            if (cr != 0)
                            {
                                double vr = Math.Abs(R[0].getVoltageDelta());
                                // The primary takes the reflected load, v divided by the secondary
                                // current times the ratio, capped at maxprimaryr.
                                R[0].resistance = Math.Min(maxprimaryr, vr / cr);
                            }
                        }
                    }
                    break;
                case 10:
                    {
                        // Uses the same smoothing and the same 0.05 and 0.02 thresholds as model
                        // 2, but reads InverterInput and switches all three outputs between 380 V
                        // and 0 V together.
                        lastelectricstat = electricstat;
                        filterelec = (filterelec * 1 + (Math.Abs(
                            InverterInput.current * InverterInput.getVoltageDelta()))) / 2;
                        if (electricstat == 0)
                        {
                            if (filterelec > 0.05)
                            {
                                InverterOutputU.maxVoltage = 380;
                                InverterOutputV.maxVoltage = 380;
                                InverterOutputW.maxVoltage = 380;
                                electricstat = 1;
                            }
                        }
                        else
                        {
                            if (filterelec < 0.02)
                            {
                                InverterOutputU.maxVoltage = 0;
                                InverterOutputV.maxVoltage = 0;
                                InverterOutputW.maxVoltage = 0;
                                electricstat = 0;
                            }
                        }
                        // Only the window's length is used here: once 20 samples are held, an off
                        // state forces the outputs to 0 V and InverterInput back to maxprimaryr.
                        measure.Add(InverterInput.getVoltageDelta());
                        if (measure.Count > 20) measure.RemoveAt(0);
                        elapsed = 0;
                        if (measure.Count == 20)
                        {
                            if (electricstat == 0)
                            {
                                InverterOutputU.maxVoltage = 0;
                                InverterOutputV.maxVoltage = 0;
                                InverterOutputW.maxVoltage = 0;
                                InverterInput.resistance = maxprimaryr;
                                return;
                            }
                        }
                    }
                    break;
                case 0:
                case 1:
                case 6:
                case 7:
                case 8:
                case 9:
                    {
                        // Applies stat every step, so a change to stat, including a model 9 trip
                        // earlier in this same call, reaches the contacts now: stat 1 puts them at
                        // position 0 and stat 0 at position 1.
                        for (uint i = 0; i < ncontacts; i++)
                        {
                            S[i].setPosition(1 - stat);
                        }
                    }
                    break;
                default:
                    // Models without their own case here set the first ncontacts resistors to
                    // NOCONTACT_RESISTANCE when stat is 0 and to CONTACT_RESISTANCE otherwise.
                    if (stat == 0)
                    {
                        for (uint i = 0; i < ncontacts; i++)
                        {
                            R[i].resistance = NOCONTACT_RESISTANCE;
                        }
                    }
                    else
                    {
                        for (uint i = 0; i < ncontacts; i++)
                        {
                            R[i].resistance = CONTACT_RESISTANCE;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Static flags shared by every instance: at 1, legacy selects the Transformer path for
        /// model 2 and rlegacy the diode bridge for model 3; both start at 0.
        /// </summary>
        private static int legacy = 0;

        private static int rlegacy = 0;

        /// <summary>
        /// Counts one value for stat plus ncontacts times the first switch's length; for example, 3
        /// contacts of length 2 give 7. Other models return 0.
        /// </summary>
        public int getpersistentdatalength()
        {
            switch (model)
            {
                case 0:
                case 1:
                    return 1 + (int)ncontacts * S[0].getpersistentdatalength();
                case 6:
                case 7:
                case 8:
                case 9:
                    return 1 + (int)ncontacts * S[0].getpersistentdatalength();

            }
            return 0;
        }

        /// <summary>
        /// Layout is stat followed by each switch's data in index order, with the arrays appended
        /// one after another; other models return an empty array.
        /// </summary>
        public double[] getpersistentdata()
        {
            switch (model)
            {
                case 0:
                case 1:
                case 6:
                case 7:
                case 8:
                case 9:
                    double[] d = new double[1];
                    d[0] = stat;
                    for (uint i = 0; i < ncontacts; i++)
                    {
                        double[] d1 = S[i].getpersistentdata();
                        d = d.Concat(d1).ToArray();
                    }
                    return d;
            }
            return new double[0];
        }

        /// <summary>
        /// Reads the same layout back: stat from P[0], then each switch takes its own length
        /// starting at offset n, so with switches of length 2 the second switch reads P[3] and
        /// P[4]. P must come from getpersistentdata with the same ncontacts.
        /// </summary>
        public void setpersistentdata(double[] P)
        {
            switch (model)
            {
                case 0:
                case 1:
                case 6:
                case 7:
                case 8:
                case 9:
                    stat = (int)P[0];
                    int n = 1;
                    int n1;
                    for (uint i = 0; i < ncontacts; i++)
                    {
                        n1 = S[i].getpersistentdatalength();
                        S[i].setpersistentdata(P.Skip(n).Take(n1).ToArray());
                        n += n1;
                    }
                    break;

            }
        }
    }
}
