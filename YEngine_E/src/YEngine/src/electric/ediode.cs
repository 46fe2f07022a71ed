/*
 * Models a diode as a resistor that Process switches between near-zero and near-infinite
 * resistance depending on which of its leads has the higher voltage. Model 1 adds a second
 * resistor, R2, that switches together with the first one, so one voltage comparison controls two
 * separate paths.
 */
using SharpCircuit.src;
using SharpCircuit;

namespace YEngine.src.electric
{
    class ediode
    {
        // model 0/2
        public DiodeElm D;

        // model 1
        public Resistor R, R2;

        public int model;
        private int legacy;

        public ediode(Circuit sim, int model)
        {
            this.model = model;

            switch (model)
            {
                case 0:
                case 2:
                    // The Resistor branch is taken whenever legacy is not 1, and Process reads
                    // only R, so it depends on this branch.
                    if (legacy == 1) D = sim.Create<DiodeElm>(); else R = sim.Create<Resistor>();
                    break;

                case 1:
                    if (legacy == 1) D = sim.Create<DiodeElm>(); else R = sim.Create<Resistor>();
                    R2 = sim.Create<Resistor>();
                    break;
            }
        }//fin fonction new()

        // return pin entries
        public Circuit.Lead leadin(int pos)
        {
            // Position 0 is the main element; any other position is R2, which exists only in model
            // 1.
            if (pos == 0)
            {
                if (legacy == 1) return D.leadIn; else return R.leadIn;
            }
            else
                return R2.leadIn;
        }//fin fonction leadin()


        // return pin leads
        public Circuit.Lead leadout(int pos)
        {
            if (pos == 0)
            {
                if (legacy == 1) return D.leadOut; else return R.leadOut;
            }
            else
                return R2.leadOut;
        }//fin fonction leadout()


        // do some math
        public void Process(double es)
        {
            switch (model)
            {
                case 0:
                case 2:
                    // The element conducts only when lead 0 is strictly above lead 1; equal
                    // voltages leave it open.
                    if (R.lead_volt[0] > R.lead_volt[1])
                        R.resistance = hcste.REPSILON_E;
                    else
                        R.resistance = hcste.RINF_E;
                    break;

                case 1:
                    // R2 copies R's state, so R2's own lead voltages never affect the decision.
                    if (R.lead_volt[0] > R.lead_volt[1])
                    {
                        R.resistance = hcste.REPSILON_E;
                        R2.resistance = hcste.REPSILON_E;
                    }
                    else
                    {
                        R.resistance = hcste.RINF_E;
                        R2.resistance = hcste.RINF_E;
                    }
                    break;
            }
        }//fin fonction Process()
    }
}
