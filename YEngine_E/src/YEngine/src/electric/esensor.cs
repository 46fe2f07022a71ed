/*
 * Models a changeover contact built from two resistors joined at their input leads: Process gives
 * one branch the hcste.REPSILON_E resistance and the other hcste.RINF_E according to stat, and the
 * persistent data saves stat together with both resistors' own data. Only model 2 builds the
 * resistors.
 */
using SharpCircuit;
using SharpCircuit.src;
using System.Linq;

namespace YEngine.src.electric
{
    class esensor
    {
        private int model;
        public int stat;
        public Resistor[] R;

        public esensor(Circuit sim, int _model)
        {
            model = _model;

            switch (model)
            {
                case 2:
                    R = new Resistor[2];
                    R[0] = sim.Create<Resistor>();
                    R[0].resistance = hcste.RINF_E;
                    R[1] = sim.Create<Resistor>();
                    R[1].resistance = hcste.RINF_E;

                    // Joining the inputs makes leadIn(0) and leadIn(1) the same common node, which
                    // the contact connects to either LeadOut(0) or LeadOut(1).
                    sim.Connect(R[0].leadIn, R[1].leadIn);
                    stat = 0;
                    break;
            }
        }

        public Circuit.Lead leadIn(int pos)
        {
            return R[pos].leadIn;
        }

        public Circuit.Lead LeadOut(int pos)
        {
            return R[pos].leadOut;
        }

        public void Process(double es)
        {
            switch (model)
            {
                case 2:
                    // stat 0 puts REPSILON_E on R[1] and RINF_E on R[0], and any other value swaps
                    // them; a change to stat takes effect on the next Process call.
                    if (stat == 0)
                    {
                        R[0].resistance = hcste.RINF_E;
                        R[1].resistance = hcste.REPSILON_E;
                    }
                    else
                    {
                        R[1].resistance = hcste.RINF_E;
                        R[0].resistance = hcste.REPSILON_E;
                    }
                    break;
            }
            return;
        }

        public int getpersistentdatalength()
        {
            return 1 + R[0].getpersistentdatalength() + R[1].getpersistentdatalength();
        }

        public double[] getpersistentdata()
        {
            double[] d = new double[1];
            d[0] = stat;
            double[] d1 = R[0].getpersistentdata();
            d = d.Concat(d1).ToArray();
            double[] d2 = R[1].getpersistentdata();
            return d.Concat(d2).ToArray();
        }

        public void setpersistentdata(double[] P)
        {
            // Reads stat from P[0], then R[0]'s data and R[1]'s data back to back, each slice
            // sized by that resistor's own length, so P must follow getpersistentdata's layout.
            stat = (int)P[0];
            int n = 1;
            int n1;
            n1 = R[0].getpersistentdatalength();
            R[0].setpersistentdata(P.Skip(n).Take(n1).ToArray());
            n += n1;
            n1 = R[1].getpersistentdatalength();
            R[1].setpersistentdata(P.Skip(n).Take(n1).ToArray());
            n += n1;
        }
    }
}
