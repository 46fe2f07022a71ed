/*
 * Drives four grounded DC sources from the low four bits of val: Process sets each to 24 V or 0 V,
 * leadOut exposes their negative leads, and only val is saved and restored.
 */
using SharpCircuit;
using SharpCircuit.src;

namespace YEngine.src.electric
{
    class ercodcs
    {
        public DCVoltageSource[] _out;

        public int model;
        public uint val;
        public ercodcs(ref Circuit sim, int _model, uint _val)
        {
            val = _val;

            model = _model;

            _out = new DCVoltageSource[4];
            for (int i = 0; i < 4; i++)
            {
                _out[i] = sim.Create<DCVoltageSource>();
                sim.Connect(_out[i].leadPos, sim.Create<Ground>().leadIn);
                _out[i].maxVoltage = 0;
            }
        }

        public void Process(double es)
        {
            // Bit k of val drives _out[k]; val 5 (binary 0101) puts 24 V on outputs 0 and 2 and 0
            // V on 1 and 3, and higher bits have no effect.
            _out[0].maxVoltage = (val & 1) == 0 ? 0 : 24;
            _out[1].maxVoltage = (val & 2) == 0 ? 0 : 24;
            _out[2].maxVoltage = (val & 4) == 0 ? 0 : 24;
            _out[3].maxVoltage = (val & 8) == 0 ? 0 : 24;
        }

        public Circuit.Lead leadOut(int pos)
        {
            return _out[pos].leadNeg;
        }

        public int getpersistentdatalength()
        {
            return 1;
        }

        public double[] getpersistentdata()
        {
            double[] d = new double[1];
            d[0] = val;
            return d;
        }

        public void setpersistentdata(double[] P)
        {
            val = (uint)P[0];
        }
    }
}
