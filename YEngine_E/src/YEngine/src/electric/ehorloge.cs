/*
 * Drives a grounded DC voltage source as a clock based on the global time Program.ges. Model 0
 * flips the output between 0 and 24 V every freq/2 time units, and model 1 plays the 16 bits of
 * motif one at a time, from the highest bit down, advancing every 1.5 units. The persistent-data
 * methods save the bit position, the time of the last step and the output source.
 */
using System.Linq;
using SharpCircuit;

namespace YEngine.src.electric
{
    class ehorloge
    {
        private int model; // 0=continu  1=sequentiel
        public DCVoltageSource _out;
        /// <summary>
        /// Time of the last toggle or bit step, in the same units as Program.ges.
        /// </summary>
        public double lastgtime; // last ges time in milliseconds
        public double freq; //frequency
        public int stat;
        public uint motif; // model 1
        public int mpos;

        public ehorloge(ref Circuit sim, int _model, double _freq, uint _motif)
        {
            model = _model;
            freq = _freq;
            motif = _motif;
            _out = sim.Create<DCVoltageSource>(); sim.Connect(_out.leadPos, sim.Create<Ground>().leadIn); _out.maxVoltage = 0.0;
            lastgtime = Program.ges;
            // mpos counts down from 16, so the first step reads bit 15 (mask 1 << 15).
            mpos = 16;
            stat = 0;
        }
        
        // do some math
        public void Process(double es)
        {
            switch(model)
            {
                case 0: // continuous, stat=state
                    // A toggle happens every freq/2, so one full cycle takes freq: with freq 1000
                    // the output changes every 500 units.
                    if(Program.ges - lastgtime >= freq/2)
                    {
                        stat = 1 - stat;
                        lastgtime = Program.ges;
                    }
                    _out.maxVoltage = stat == 1 ? 24 : 0; //output
                    break;
                case 1: // Il faut attendre 1.5 => _out = pulse
                    if(Program.ges - lastgtime >= 1.5)
                    {
                        // The bit at mpos - 1 sets the output level; with motif 0x8001 the first
                        // step and the sixteenth step give 24 V and the fourteen steps between
                        // them give 0 V.
                        stat = ((motif & (1 << (mpos - 1))) == 0) ? 0 : 1;
                        mpos--;
                        // After bit 0 has been played, mpos goes back to 16 and the pattern
                        // repeats.
                        if(mpos==0) mpos=16;
                        lastgtime = Program.ges;
                    }
                    _out.maxVoltage = stat == 1 ? 24 : 0; //output
                    break;
            }
        }

        public Circuit.Lead getlead(int pos)
        {
            return _out.leadNeg;
        }

        public int getpersistentdatalength()
        {
            return (
                    2 +                             // model 0/1
                    _out.getpersistentdatalength()
                   );
        }

        public double[] getpersistentdata()
        {
            return (
                    new double[]
                    {
                        mpos,
                        lastgtime
                    }

                    .Concat(_out.getpersistentdata())
                   ).ToArray();
        }

        /// <summary>
        /// P holds mpos, then lastgtime, then the output source's data, starting at offset 2.
        /// </summary>
        public void setpersistentdata(double[] P)
        {
            int a = 2;
            mpos = (int)P[0];
            lastgtime = P[1];
            int s = _out.getpersistentdatalength();
            _out.setpersistentdata(P.Skip(a).Take(s).ToArray()); // get voltage source
            a += s;
        }

    }
}
