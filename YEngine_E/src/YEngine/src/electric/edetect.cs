/*
 * Builds one of two detector blocks inside the shared Circuit, chosen by model. Models 0 and 1
 * form a changeover switch: two resistors share a common pin, and the public stat decides which
 * branch conducts. Models 8 and 9 read the voltages across two input resistors and drive a
 * grounded DC source with a blend of them weighted by prc. Process applies the current state each
 * step, leadOut exposes the three pins, and the persistent-data methods save and restore stat and
 * the model's sub-parts in a fixed order.
 */
using System.Linq;
using SharpCircuit.src;
using SharpCircuit;

namespace YEngine.src.electric
{
    class edetect
    {
        // model=0/1: simple circuit
        // model=8/9: two inputs mix
		public int model;

        // model 0/1 => R
        private Resistor[] R;

        // model 0/1 => state (0/1)
        public int stat;

        // model 8/9 => percentage ratio of input2
        public double prc;

        // model 8/9 => inputs signals, array [2]
        public ein[] _in;

        // model 8/9 => dc voltage source
        private DCVoltageSource dcv;

        public edetect(ref Circuit sim, int _model)
        {
            model = _model;

            if (model == 0 || model == 1)
            {
                R = new Resistor[2];
                R[0] = sim.Create<Resistor>();
                R[0].resistance = hcste.RINF_E;
                R[1] = sim.Create<Resistor>();
                R[1].resistance = hcste.RINF_E;
                // Joining the two leadIn ends makes R[0].leadIn the common pin of the switch.
                sim.Connect(R[0].leadIn, R[1].leadIn);
                stat = 0;
            }

            if (model == 8 || model == 9)
            {
                dcv = sim.Create<DCVoltageSource>(); sim.Connect(dcv.leadPos, sim.Create<Ground>().leadIn); dcv.maxVoltage = 0.0;
                _in = new ein[2];
                // The input resistors are grounded and set to RINF_E/1000, so each input draws
                // little current while its voltage drop is still read.
                _in[0] = new ein(ref sim); sim.Connect(_in[0].R.leadOut, sim.Create<Ground>().leadIn); _in[0].R.resistance = hcste.RINF_E / 1000;
                _in[1] = new ein(ref sim); sim.Connect(_in[1].R.leadOut, sim.Create<Ground>().leadIn); _in[1].R.resistance = hcste.RINF_E / 1000;
                prc = 0.0;
            }
        }

        // do some math
        public void Process(double es)
        {
            if (model == 0 || model == 1)
            {
                // The two branches are always opposite: stat 1 closes R[0] and opens R[1], and any
                // other stat value opens R[0] and closes R[1]; stat is never changed here, only
                // set from outside or by setpersistentdata.
                R[0].resistance = stat == 1 ? hcste.REPSILON_E : hcste.RINF_E;
                R[1].resistance = stat == 0 ? hcste.REPSILON_E : hcste.RINF_E;
            }

            if (model == 8 || model == 9)
            {
                double v0 = _in[0].R.getVoltageDelta(); // en0
                double v1 = _in[1].R.getVoltageDelta(); // en1
                // This is a linear blend of the two inputs: with v0 = 0, v1 = 24 and prc = 0.25
                // the output is 0 + 24 * 0.25 = 6 V.
                double v = v0 + (v1 - v0) * prc;    // mix
                dcv.maxVoltage = v; // output
            }
        }

        /// <summary>
        /// For the switch models, pin 0 is common, pin 1 is the R[0] branch and pin 2 is the R[1]
        /// branch; for the blend models, pins 0 and 1 are the inputs and pin 2 is the output;
        /// anything else returns null.
        /// </summary>
        public Circuit.Lead leadOut(int pos)
        {
			if(model==0 || model==1)
			{
				if(pos==0) return R[0].leadIn;
				if(pos==1) return R[0].leadOut;
				if(pos==2) return R[1].leadOut;
			}
			if(model==8 || model==9)
			{
				if(pos==0) return _in[0].leadIn();
				if(pos==1) return _in[1].leadIn();
				if(pos==2) return dcv.leadNeg;
			}
			return null;
		}

		public int getpersistentdatalength()
		{
			int s = 1;
			if(model==0 || model==1)
			{
                s += R[0].getpersistentdatalength();
                s += R[1].getpersistentdatalength();
            }
			if(model==8 || model==9)
			{
				s += _in[0].getpersistentdatalength();
				s += _in[1].getpersistentdatalength();
				s += dcv.getpersistentdatalength();
			}
			return s;
		}

		public double[] getpersistentdata()
		{
			double[] sd;
			// stat is always saved first, even in the blend models, which keeps the header size at
			// 1 for every model.
			sd = new double[1]; sd[0] = stat; // simple type

			if(model==0 || model==1)
			{
				sd = sd.Concat(R[0].getpersistentdata()).ToArray();
				sd = sd.Concat(R[1].getpersistentdata()).ToArray();
			}

			if(model==8 || model==9)
			{
				sd = sd.Concat(_in[0].getpersistentdata()).ToArray();
				sd = sd.Concat(_in[1].getpersistentdata()).ToArray();
				sd = sd.Concat(dcv.getpersistentdata()).ToArray();
			}

			return sd;
		}

		/// <summary>
		/// P must follow the layout of getpersistentdata: stat, then each sub-part's slice in
		/// order, taken from the running offset a.
		/// </summary>
		public void setpersistentdata(double[] P)
		{
            stat = (int)P[0];
            int a = 1;
            int b;
            if(model==0 || model==1)
            {
                b = R[0].getpersistentdatalength();
                R[0].setpersistentdata(P.Skip(a).Take(b).ToArray()); // get resistance value
                a += b;
                b = R[1].getpersistentdatalength();
                R[1].setpersistentdata(P.Skip(a).Take(b).ToArray()); // get resistance value
                return;
            }
            if(model==8 || model==9)
            {
                b = _in[0].getpersistentdatalength();
                _in[0].setpersistentdata(P.Skip(a).Take(b).ToArray()); // get input 0
                a += b;
                b = _in[1].getpersistentdatalength();
                _in[1].setpersistentdata(P.Skip(a).Take(b).ToArray()); // get input 1
                a += b;
                b = dcv.getpersistentdatalength();
                dcv.setpersistentdata(P.Skip(a).Take(b).ToArray()); // get master voltage source
                return;
            }
        }
	}
}
