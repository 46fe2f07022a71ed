/*
 * Models a hydraulic valve as a switched resistor in the SharpCircuit network. The caller sets
 * stat, and each Process call turns it into a near-infinite resistance when stat is 0 (closed) or
 * a near-zero one otherwise (open). Only model 0 creates the resistor, and the leads, Process and
 * persistence all work on index 0. Persisted data is stat followed by the resistor's own block.
 */
using System.Linq;
using SharpCircuit;
using PidController;
using SharpCircuit.src;

namespace YEngine.src.hydraulique{
    class hvanne{
        /// <summary>
        /// Process and the persistence methods use only index 0.
        /// </summary>
        public Resistor[] R;//contacts
        public int stat;//0 fermé 1 ouvert
        public int initialstat;
        public static uint maxcontacts=128;
        public int model;
        public int laststat;

        /// <summary>
        /// The resistor is created closed, so an initial open state takes effect only after the
        /// first Process call.
        /// </summary>
        public hvanne(Circuit sim,int _model,int _initialstat){
            this.model=_model;
            if(model == 0){
                R = new Resistor[1];
                R[0] = sim.Create<Resistor>();
                R[0].resistance = hcste.RINF;
            }
            initialstat = _initialstat;
            switch(model){
                default:
                break;    
            }
            stat = _initialstat;

            laststat = stat;
        }
        public Circuit.Lead leadIn(int pos){
            return R[pos].leadIn;
        }
        public Circuit.Lead LeadOut(int pos){
            return R[pos].leadOut;
        }        
        /// <summary>
        /// Maps stat to resistance: 0 gives hcste.RINF, and any other value gives hcste.REPSILON.
        /// </summary>
        public void Process(double es){
            var finf = hcste.RINF;
            var feps = hcste.REPSILON;
            switch(model){
                default:
                if(stat == 0) for(int i =0; i< 1; i++)R[i].resistance = finf;
                else for(int i =0; i< 1; i++) R[i].resistance = feps;
                break;
            }
            if(laststat!=stat){
                laststat=stat;
            }
        }
        public int getpersistentdatalength(){
            return 1+R[0].getpersistentdatalength();
        }
        public double[] getpersistentdata(){
            var L0 = new double[]{stat};
            for(int i = 0;i < 1;i++){
                var L1 = R[i].getpersistentdata();
                L0 = L0.Concat(L1).ToArray();
            }
            return L0;
        }
        /// <summary>
        /// Expects stat first, then R[0]'s block, as getpersistentdata writes them; stat is
        /// truncated to int.
        /// </summary>
        public void setpersistentdata(double[] P){
            stat = (int)P[0];
            var pos = 1;
            for(int i = 0;i < 1;i++){
                var leng = R[0].getpersistentdatalength();
                R[i].setpersistentdata(P.Skip(pos).Take(leng).ToArray());
                pos+=leng;
            }
        }
    }
}
