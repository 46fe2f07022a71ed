/*
 * Models a hydraulic motor as a resistor in the SharpCircuit network. Process reads the flow
 * through the resistor, recomputes the resistance from friction and displacement, and derives the
 * rotation speed rspeed from the flow. Persistent data stores rspeed, the resistance and the flow,
 * followed by the resistor's own block.
 */
using System;
using System.Linq;
using SharpCircuit;
using PidController;
using SharpCircuit.src;


namespace YEngine.src.hydraulic{
    class hmotor{
        double disp;
        double friction;
        double load;
        public double rspeed;
        public Resistor R;
        double resistance;
        double flux;
        /// <summary>
        /// The resistor starts almost shorted at hcste.REPSILON until the first Process call sets
        /// the friction-based value.
        /// </summary>
        public hmotor(Circuit sim,double _disp, double _friction, double _load){
            flux = 0;
            rspeed = 0;
            disp = _disp;
            friction = _friction;
            load = _load;
            R = sim.Create<SharpCircuit.Resistor>();
            R.resistance = hcste.REPSILON;
        }
        public Circuit.Lead leadin(){
            return R.leadIn;
        }
        public Circuit.Lead leadout(){
            return R.leadOut;
        }
        public void Process(){
            flux = R.getCurrent();
            // Example: disp 0.01 and friction 3 give (0.01*1000)²*0.0015 = 0.15, so the resistance
            // is 3/0.15 = 20. The new value only affects the next circuit solve, because flux was
            // already read.
            resistance = friction/(0.0015*((disp*1000)*(disp*1000)));
            R.resistance = resistance;
            rspeed = flux/disp;
            // Speeds below 1 in magnitude are reported as stopped.
            if(Math.Abs(rspeed)<1){
                rspeed=0;
            }
        }
        public int getpersistentdatalength(){
            return 3+R.getpersistentdatalength();
        }
        public double[] getpersistentdata(){
            var L0 = new double[]{rspeed,resistance,flux};
            var L1 = R.getpersistentdata();
            return L0.Concat(L1).ToArray();
        }
        /// <summary>
        /// P must follow the layout of getpersistentdata: 3 own values, then the resistor's block.
        /// </summary>
        public void setpersistentdata(double[] P){
            rspeed = P[0];
            resistance = P[1];
            flux = P[2];
            var pos = 3;
            var size = R.getpersistentdatalength();
            R.setpersistentdata(P.Skip(pos).Take(size).ToArray());
        }
    }
}
