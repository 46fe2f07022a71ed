/*
 * Implements a counter block for the circuit simulation in one of five modes chosen by model: a
 * 4-bit binary counter, or a preset counter that counts pulses up to pred (models 1 and 3) or down
 * from pred (models 2 and 4). The constructor builds grounded input resistors and grounded DC
 * voltage sources inside the shared Circuit, and leadIn and leadOut give those pins to the caller
 * for wiring. Each simulation step Process reads the inputs, finds rising edges by comparing with
 * the state kept from the previous call, updates count and drives the outputs at 0 or 24 V. The
 * three persistent-data methods save and restore count, the edge memory and every sub-part in one
 * fixed order that all three must share.
 */
using System.Linq;
using SharpCircuit;

namespace YEngine.src.electric
{
    class ecpt
    {
        public ein reset, pulse;
        /// <summary>
        /// outfalse is created only for models 3 and 4, which drive it as the complement of
        /// outtrue; in models 1 and 2 it stays unassigned.
        /// </summary>
        public DCVoltageSource outtrue, outfalse; // parfois les 2
        public uint pred; // preset count
        public uint count; // current count

        /// <summary>
        /// Model decides which fields exist: model 0 uses r0, clk and outA to outD, while models 1
        /// to 4 use reset, pulse and outtrue.
        /// </summary>
        public int model; // 0=4bit counter; 1/3=monostable; 2/4=bistable
        public ein r0, clk; // 4bit counter
        public DCVoltageSource outA, outB, outC, outD; // 4bit counter

        // last clock state when model=0
        public int lastclkstat;

        private uint asinum;

        /// <summary>
        /// outstat is not part of the saved data, because in models 1 to 4 Process recomputes it
        /// from count on every call before driving the outputs.
        /// </summary>
        private int lastpulsestat, outstat;

        public ecpt(ref Circuit sim, int _model, uint _pred, uint asinum)
        {
            this.asinum = asinum;
            model = _model;
            pred = _pred;
            if (model == 0)
            {
                r0 = new ein(ref sim); // reset entry
                // Each input resistor has its leadOut grounded, so its leadIn is the only pin
                // exposed for wiring.
                sim.Connect(r0.R.leadOut, sim.Create<Ground>().leadIn);
                clk = new ein(ref sim); // clock entry
                sim.Connect(clk.R.leadOut, sim.Create<Ground>().leadIn);
                // Each output source has leadPos grounded, so leadNeg is the pin that leadOut
                // returns; all four bits start at 0 V, matching count 0.
                outA = sim.Create<DCVoltageSource>(); sim.Connect(outA.leadPos, sim.Create<Ground>().leadIn); outA.maxVoltage = 0.0; // output LSB count
                outB = sim.Create<DCVoltageSource>(); sim.Connect(outB.leadPos, sim.Create<Ground>().leadIn); outB.maxVoltage = 0.0; // output count
                outC = sim.Create<DCVoltageSource>(); sim.Connect(outC.leadPos, sim.Create<Ground>().leadIn); outC.maxVoltage = 0.0; // output count
                outD = sim.Create<DCVoltageSource>(); sim.Connect(outD.leadPos, sim.Create<Ground>().leadIn); outD.maxVoltage = 0.0; // output MSB count
                count = 0;
            }
            else
            {
                reset = new ein(ref sim); // reset entry
                sim.Connect(reset.R.leadOut, sim.Create<Ground>().leadIn);
                pulse = new ein(ref sim); // pulse entry
                sim.Connect(pulse.R.leadOut, sim.Create<Ground>().leadIn);
                outtrue = sim.Create<DCVoltageSource>(); outtrue.maxVoltage = 0.0; sim.Connect(outtrue.leadPos, sim.Create<Ground>().leadIn); // output true
                if(model==3 || model==4)
                {
                    // outfalse starts at 24 V so that the pair begins in the false state, matching
                    // outstat 0.
                    outfalse = sim.Create<DCVoltageSource>(); outfalse.maxVoltage = 24.0; sim.Connect(outfalse.leadPos, sim.Create<Ground>().leadIn); // output false
                }
                // The countdown models start loaded with pred and fire when they reach 0; the
                // count-up models start from 0.
                if (model == 2 | model == 4) count = pred; else count = 0;
            }
        }//fin new
    
                             
        // return pin entries
        // 0=pulse, 1=reset
        public Circuit.Lead leadIn(int pos)
        {
            // In model 0, position 0 is the reset pin and position 1 is the clock pin; any other
            // position returns null.
            if (model == 0)
            {
                if (pos == 0) return r0.R.leadIn;
                if (pos == 1) return clk.R.leadIn;
                return null;
            }

            // In models 1 to 4, position 0 is the pulse pin and any other position is the reset
            // pin.
            if (pos == 0) return pulse.R.leadIn;
            return reset.R.leadIn;
        }


        // return pin leads
        // 0 = true
        // 1 = false
        public Circuit.Lead leadOut(int pos)
        {
            if (model == 0)
            {
                // Positions run from the most significant bit down: 0 gives outD (bit 3) and 3
                // gives outA (bit 0).
                if (pos == 0) return outD.leadNeg;
                if (pos == 1) return outC.leadNeg;
                if (pos == 2) return outB.leadNeg;
                if (pos == 3) return outA.leadNeg;
                return null;
            }

            // Any position other than 0 returns outfalse, so position 1 only has a lead in models
            // 3 and 4.
            if (pos == 0) return outtrue.leadNeg;
            return outfalse.leadNeg;
        }


        // do some math
        public void Process(double es)
        {
            if (model == 0)
            {
                r0.Process(es);
                clk.Process(es);

                // Reset is applied before the clock edge is checked, so a rising clock edge during
                // the same step as a high reset leaves count at 1 rather than 0.
                if (r0.stat == 1)
                {
                    count = 0;
                }

                // raising clock
                if (clk.stat == 1 && lastclkstat == 0)
                {
                    // An edge counts only when the clock is high now and was low at the previous
                    // call; count wraps after 15, so the sixteenth edge gives 0.
                    count = count + 1;
                    if (count == 16)
                    {
                        count = 0;
                    }
                }

                // Each output carries one bit of count: for count 6 (binary 0110), outA is 0 V,
                // outB and outC are 24 V and outD is 0 V.
                outA.maxVoltage = (count & 1) == 0 ? 0 : 24;
                outB.maxVoltage = (count & 2) == 0 ? 0 : 24;
                outC.maxVoltage = (count & 4) == 0 ? 0 : 24;
                outD.maxVoltage = (count & 8) == 0 ? 0 : 24;

                lastclkstat = clk.stat;
            }

            else
            {
                pulse.Process(es);
                reset.Process(es);

                if (model == 1 || model == 3) // archi monostable
                {
                    // Count-up mode: each rising edge on the pulse input adds one, using
                    // lastpulsestat from the previous call.
                    if (pulse.stat == 1 && lastpulsestat == 0) count++;

                    // preset count atteint => on met a la position true
                    if (count >= pred)
                    {
                        // count is held at pred once reached, so extra pulses do not raise it;
                        // with pred 3 the third rising edge makes outstat 1.
                        count = pred;
                        outstat = 1;
                    }

                    // preset count non atteint => on met a la postion false
                    if (count < pred)
                    {
                        outstat = 0;
                    }

                    // reset, on remet le compteur a pred
                    if (reset.stat == 1)
                    {
                        count = pred;
                    }

                    // reset, on remet le compteur a 0
                    if (reset.stat == 1)
                    {
                        // Both reset blocks run in turn, so while reset is high count ends the
                        // step at 0; outstat was already set this step, so the output drops on the
                        // next call, and with pred 0 the test count >= pred always passes and the
                        // output stays true.
                        count = 0;
                    }

                    // output
                    if (outstat == 1)
                    {
                        outtrue.maxVoltage = 24;
                        if (model == 3) outfalse.maxVoltage = 0;
                    }
                    else
                    {
                        outtrue.maxVoltage = 0;
                        if (model == 3) outfalse.maxVoltage = 24;
                    }
                }

                if (model == 2 || model == 4) // archi bistable
                {
                    // Countdown mode: each rising edge lowers count but never below 0; with pred 2
                    // the second edge makes count 0 and sets outstat to 1.
                    if (pulse.stat == 1 && lastpulsestat == 0 && count > 0) count--;
                    if (count == 0) outstat = 1;
                    if (count > 0) outstat = 0;

                    // reset, on remet le compteur a pred
                    if (reset.stat == 1)
                    {
                        // Reset reloads pred after outstat has been chosen, so the outputs go back
                        // to false only on the next call.
                        count = pred;
                    }

                    // output
                    if (outstat == 1)
                    {
                        outtrue.maxVoltage = 24;
                        if (model == 4) outfalse.maxVoltage = 0;
                    }
                    else
                    {
                        outtrue.maxVoltage = 0;
                        if (model == 4) outfalse.maxVoltage = 24;
                    }
                }
                // The pulse level is stored after both modes have run so that the next call can
                // detect a rising edge.
                lastpulsestat = pulse.stat;
            }
        }

        /// <summary>
        /// The value returned must equal the length of the getpersistentdata array: 2 header values
        /// for model 0 and 3 for the other models, plus the size of each sub-part.
        /// </summary>
        public int getpersistentdatalength()
        {
            if (model == 0)
            {
                return (
                    // model 0
                    2 +
                    r0.getpersistentdatalength() +
                    clk.getpersistentdatalength() +
                    outA.getpersistentdatalength() +
                    outB.getpersistentdatalength() +
                    outC.getpersistentdatalength() +
                    outD.getpersistentdatalength()
                    );
            }
            int siz = (
                    // model (1,2,3,4)
                    3 +
                    pulse.getpersistentdatalength() +
                    reset.getpersistentdatalength() +
                    outtrue.getpersistentdatalength()
            );
            if (model == 3 || model == 4) siz += outfalse.getpersistentdatalength();
            return siz;
        }

        public double[] getpersistentdata()
        {
            if (model == 0)
            {
                return (new double[]
                    {
                        // model 0
                        count,
                        lastclkstat
                    }

                    // r0 r0
                    .Concat(r0.getpersistentdata())

                    // clk entry
                    .Concat(clk.getpersistentdata())

                    // output A
                    .Concat(outA.getpersistentdata())

                    // output B
                    .Concat(outB.getpersistentdata())

                    // output C
                    .Concat(outC.getpersistentdata())

                    // output D
                    .Concat(outD.getpersistentdata())
                    ).ToArray();
            }

            // The order is count, lastpulsestat, pulse.stat, then reset, pulse and outtrue, with
            // outfalse last for models 3 and 4; setpersistentdata reads in the same order.
            double[] P = (new double[]
            {
                // model 1/2/3/4
                count,
                lastpulsestat,
                pulse.stat
            }

            // reset entry
            .Concat(reset.getpersistentdata())

            // pulse entry
            .Concat(pulse.getpersistentdata())

            // output true
            .Concat(outtrue.getpersistentdata())
            ).ToArray();

            if (model == 3 || model == 4)
            {
                // output false
                P = P.Concat(outfalse.getpersistentdata()).ToArray();
            }

            return P;

        }

        /// <summary>
        /// P must hold at least getpersistentdatalength values in the order written by
        /// getpersistentdata; each sub-part gets its own slice through Skip and Take, starting at
        /// the running offset a.
        /// </summary>
        public void setpersistentdata(double[] P)
        {
            int a, b;
            if (model == 0)
            {
                count = (uint)P[0];
                lastclkstat = (int)P[1];
                a = 2;
                int s = r0.getpersistentdatalength();
                r0.setpersistentdata(P.Skip(a).Take(s).ToArray());
                a += s;
                s = clk.getpersistentdatalength();
                clk.setpersistentdata(P.Skip(a).Take(s).ToArray());
                a += s;
                s = outA.getpersistentdatalength();
                outA.setpersistentdata(P.Skip(a).Take(s).ToArray());
                a += s;
                s = outB.getpersistentdatalength();
                outB.setpersistentdata(P.Skip(a).Take(s).ToArray());
                a += s;
                s = outC.getpersistentdatalength();
                outC.setpersistentdata(P.Skip(a).Take(s).ToArray());
                a += s;
                s = outD.getpersistentdatalength();
                outD.setpersistentdata(P.Skip(a).Take(s).ToArray());
                a += s;
                return;
            }

            count = (uint)P[0];
            lastpulsestat = (int)P[1];
            pulse.stat = (int)P[2];

            // The sub-part data begins after the three header values; reset comes before pulse
            // here, as it does when the data is written.
            a = 3;
            b = reset.getpersistentdatalength();
            reset.setpersistentdata(P.Skip(a).Take(b).ToArray());
            a += b;

            b = pulse.getpersistentdatalength();
            pulse.setpersistentdata(P.Skip(a).Take(b).ToArray());
            a += b;

            b = outtrue.getpersistentdatalength();
            outtrue.setpersistentdata(P.Skip(a).Take(b).ToArray());
            a += b;

            if (model == 3 || model == 4)
            {
                b = outfalse.getpersistentdatalength();
                outfalse.setpersistentdata(P.Skip(a).Take(b).ToArray());
            }
        }
    }
}
