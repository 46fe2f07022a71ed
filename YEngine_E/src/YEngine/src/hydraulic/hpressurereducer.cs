/*
 * Models a hydraulic pressure reducer or relief element as a resistor R whose resistance is
 * adjusted on each step to hold a pressure, read as a lead voltage, near maxpression. Models 7, 10
 * and 20 also use a 10000 sensing resistor R2. The constructor wires R according to the model,
 * getlead hands out its leads for connection, and Process, called once per simulation step, runs
 * either a PID loop (when zsimsetup.usepidforh is set) or a 1% step rule. stat reports whether R's
 * inlet has reached maxpression.
 */
using System;
using System.Linq;
using SharpCircuit;
using PidController;
using SharpCircuit.src;

namespace YEngine.src.hydraulic{
    class hpressurereducer{
        /// <summary>
        /// The target pressure in most models, in the same units as the circuit's lead voltages.
        /// </summary>
        double maxpression;
        public Resistor R;
        public Resistor R2;
        /// <summary>
        /// Created only when zsimsetup.usepidforh is set. Processwpid rewrites its gains on every
        /// call.
        /// </summary>
        PidController.PidController pid;
        /// <summary>
        /// 1 when R's inlet voltage reached maxpression on the last step, otherwise 0.
        /// </summary>
        public int stat;
        public int model;
        /// <summary>
        /// Scales the setpoint for model 18 only. It is set from outside and persisted.
        /// </summary>
        public double elecdrive;
        /// <summary>
        /// Global simulation time (SharpCircuit.Program.ges) of the last PID step, used to derive
        /// the step length.
        /// </summary>
        double lasttime;
        public hpressurereducer(Circuit sim,int model,double maxp, Ground reserveh){
            this.model=model;
            switch(model){
                // Models 8 and 9 vent R's outlet straight into the reservoir ground, so getlead
                // exposes only R's inlet.
                case 8:
                case 9:{
                    maxpression = maxp;
                    R = sim.Create<SharpCircuit.Resistor>();
                    sim.Connect(R.leadOut,reserveh.leadIn);
                    stat=0;
                    // With PID control, R starts almost open at .001 and the controller refines
                    // it. Without PID control, R starts closed at hcste.RINF and Process adjusts
                    // it.
                    if(zsimsetup.usepidforh==true){
                        pid = new PidController.PidController(1E-8,1E-7,1E-7,maxpression*100,.001);
                        R.resistance=.001;
                        lasttime=SharpCircuit.Program.ges;
                    }else R.resistance=hcste.RINF;
                    break;
                }
                case 5:
                case 6:
                case 11:
                case 12:
                case 18:
                // These models leave both of R's leads free for the caller; their outlet is not
                // tied to the reservoir here.
                case 19:{//select ak810
                     maxpression = maxp;
                     R = sim.Create<SharpCircuit.Resistor>();
                     stat=0;
                     if(zsimsetup.usepidforh==true){
                        pid = new PidController.PidController(1E-8,1E-7,1E-7,maxpression*100,(model==18||model==19)?1E-7:.001);
                        R.resistance=.001;
                        lasttime=SharpCircuit.Program.ges;
                    }else R.resistance=hcste.RINF;
                    break;
                }
                case 20:{
                    maxpression = maxp;
                    R = sim.Create<SharpCircuit.Resistor>();
                    stat=0;
                    if(zsimsetup.usepidforh==true){
                        pid = new PidController.PidController(1E-8,1E-7,1E-7,maxpression*100,(model==18||model==19)?1E-7:.001);
                        R.resistance=.001;
                        lasttime=SharpCircuit.Program.ges;
                    }else R.resistance=hcste.RINF;
                    // R2 is a high-resistance tap whose inlet voltage model 20 reads as a
                    // backpressure to scale its setpoint.
                    R2 = sim.Create<SharpCircuit.Resistor>();
                    R2.resistance=10000;
                    stat=0;
                    break;
                }
                case 22:{//proop pressure reducer
                    maxpression = maxp;
                    R = sim.Create<SharpCircuit.Resistor>();
                    stat=0;
                    if(zsimsetup.usepidforh==true){
                        pid = new PidController.PidController(1E-8,1E-7,1E-7,maxpression*100,(model==18||model==19)?1E-7:.001);
                        R.resistance=.001;
                        lasttime=SharpCircuit.Program.ges;
                    }else R.resistance=hcste.RINF;
                    stat=0;
                    break;
                }
                case 7:{//pilot pressure reducer
                    maxpression = maxp;
                    R = sim.Create<SharpCircuit.Resistor>();
                    R2 = sim.Create<SharpCircuit.Resistor>();
                    // R2's outlet is grounded, so its inlet, exposed as lead 2, senses a pilot
                    // pressure through a 10000 resistance.
                    var g = sim.Create<Ground>();
                    sim.Connect(R2.leadOut,g.leadIn);
                    R2.resistance=10000;
                    stat=0;
                    if(zsimsetup.usepidforh==true){
                        pid = new PidController.PidController(1E-8,1E-7,1E-7,10000,1E-5);
                        R.resistance=.001;
                        lasttime=SharpCircuit.Program.ges;
                    }else R.resistance=hcste.RINF;
                    break;
                }
                // Model 10 combines both: R vents into the reservoir, and a grounded R2 senses the
                // pilot pressure that opens it.
                case 10:{
                    maxpression = maxp;
                    R = sim.Create<SharpCircuit.Resistor>();
                    R2 = sim.Create<SharpCircuit.Resistor>();
                    var g = sim.Create<Ground>();
                    sim.Connect(R2.leadOut,g.leadIn);
                    sim.Connect(R.leadOut,reserveh.leadIn);
                    R2.resistance=10000;
                    stat=0;
                    if(zsimsetup.usepidforh==true){
                        pid = new PidController.PidController(1E-8,1E-7,1E-7,10000,1E-5);
                        R.resistance=.001;
                        lasttime=SharpCircuit.Program.ges;
                    }else R.resistance=hcste.RINF;
                    break;
                }
                default:
                    break;
            }
        }
        /// <summary>
        /// Maps a port number to a lead for wiring. For the two-port models, 0 is R's outlet, 1 is
        /// R's inlet and any other value is R2's inlet. Model 10 gives R's inlet for 0 and R2's
        /// inlet otherwise, models 8 and 9 ignore pos, and unknown models return null.
        /// </summary>
        public Circuit.Lead getlead(int pos){
            switch(model){
                case 8:
                case 9:{
                    return R.leadIn;
                }
                case 5:
                case 6:
                case 11:
                case 12:
                case 18:
                case 19:
                case 20:
                case 22:
                    if(pos==0){
                        return R.leadOut;
                    }else if(pos==1){
                        return R.leadIn;
                    }else{
                        return R2.leadIn;
                    }
                case 10:{
                    if(pos==0){
                        return R.leadIn;
                    }else{
                        return R2.leadIn;
                    }
                }
                case 7:{
                    if(pos==0){
                        return R.leadOut;
                    }else if(pos==1){
                        return R.leadIn;
                    }else{
                        return R2.leadIn;
                    }
                }
                default:return null;
            }
        }
        /// <summary>
        /// The layout must match getpersistentdatalength and setpersistentdata: R.resistance,
        /// elecdrive, then R's own block.
        /// </summary>
        public double[] getpersistentdata(){
            var L0 =  new double[]{R.resistance,elecdrive};
            var L1 = R.getpersistentdata();
            return L0.Concat(L1).ToArray();
        }
        public int getpersistentdatalength(){
            return 2+R.getpersistentdatalength();
        }
        /// <summary>
        /// Reads back the layout written by getpersistentdata, so P must hold 2 values followed by
        /// R's block.
        /// </summary>
        public void setpersistentdata(double[] P){
            R.resistance = P[0];
            elecdrive = P[1];
            var pos = 2;
            var leng = R.getpersistentdatalength();
            R.setpersistentdata(P.Skip(pos).Take(leng).ToArray());
            pos+=R.getpersistentdatalength();
        }
        /// <summary>
        /// Runs one PID step. The es argument is replaced by the simulation time elapsed since
        /// lasttime, and the gains are reset on each call. The controller output becomes R's
        /// resistance directly, except in model 7, which uses it as a conductance.
        /// </summary>
        public void Processwpid(double es){
            switch(model){
                case 8:
                case 9:{
                    es = SharpCircuit.Program.ges-lasttime;
                    lasttime=SharpCircuit.Program.ges;
                    double r;
                    pid.SetPoint = maxpression;
                    pid.ProcessVariable = R.lead_volt[0];
                    pid.GainIntegral = 1;
                    pid.GainProportional = .00001;
                    pid.GainDerivative = 1E-8;
                    // Above the target, the elapsed time fed to the controller is scaled by 1000,
                    // so an elapsed 0.002 is passed as 2. Overpressure is therefore corrected much
                    // faster than underpressure is recovered.
                    if(pid.ProcessVariable>maxpression)
                        r = pid.ControlVariable(es*1000);
                    else
                        r = pid.ControlVariable(es);
                    R.resistance = r;
                    if(R.lead_volt[0]>=maxpression)stat=1;else stat=0;
                    break;
                }
                case 10:{//normaly close
                    es = SharpCircuit.Program.ges-lasttime;
                    // While the pilot pressure at R2 stays below maxpression, the valve is held
                    // shut. lasttime is not advanced in this branch, so the first regulated step
                    // after opening sees the whole closed period as its elapsed time.
                    if(R2.lead_volt[0] < maxpression ){
                        R.resistance = hcste.RINF;
                        stat=0;
                    }else{
                        lasttime=SharpCircuit.Program.ges;
                        double r;
                        pid.SetPoint = maxpression;
                        pid.ProcessVariable = R.lead_volt[0];
                        pid.GainIntegral = 1;
                        pid.GainProportional = .00001;
                        pid.GainDerivative = 1E-8;
                        if(pid.ProcessVariable>maxpression)
                            r = pid.ControlVariable(es*1000);
                        else
                            r = pid.ControlVariable(es);
                        R.resistance = r;
                        if(R.lead_volt[0]>=maxpression)stat=1;else stat=0;

                    }
                    break;
                }
                case 22:{//proop pressure reducer
                    es = SharpCircuit.Program.ges-lasttime;
                    lasttime=SharpCircuit.Program.ges;
                    double r;
                    // The process variable below is the higher of R's two lead voltages, so
                    // pressure on either side is limited to the target.
                    pid.SetPoint = maxpression;
                    //reduceur de debit
                    if(R.lead_volt[0]>R.lead_volt[1])
                        pid.ProcessVariable = R.lead_volt[0];
                    else
                        pid.ProcessVariable = R.lead_volt[1];

                    pid.GainIntegral = 1;
                    pid.GainProportional = .00001;
                    pid.GainDerivative = 1E-8;
                    if(pid.ProcessVariable>maxpression)
                        r = pid.ControlVariable(es*1000);
                    else
                        r = pid.ControlVariable(es);
                    R.resistance = r;
                    if(R.lead_volt[0]>=maxpression)stat=1;else stat=0;

                    break;
                }
                case 5:
                case 6:
                case 11:
                case 12:
                case 18:
                case 19:
                case 20:{//select ak810
                    es = SharpCircuit.Program.ges-lasttime;
                    lasttime=SharpCircuit.Program.ges;
                    double r;
                    pid.SetPoint = maxpression;
                    // Model 18 scales the target by elecdrive/10; for example, maxpression 200
                    // with elecdrive 5 gives a target of 100.
                    if(model==18)
                        pid.SetPoint = pid.SetPoint*elecdrive/10;
                    // For model 20 this reduces to R2's inlet voltage itself
                    // (maxpression*v/maxpression), so the target follows the backpressure. When
                    // maxpression is 0, the check skips the division and the target stays 0.
                    if(model==20 && maxpression!=0){// this mode need a minimum backpressure.
                        pid.SetPoint = pid.SetPoint*R2.lead_volt[0]/maxpression;
                    }
                    pid.ProcessVariable = R.lead_volt[0];
                    pid.GainIntegral = 1;
                    pid.GainProportional = .00001;
                    pid.GainDerivative = 1E-8;
                    // The speed-up still compares against maxpression, not against the scaled
                    // target.
                    if(pid.ProcessVariable>maxpression)
                        r = pid.ControlVariable(es*1000);
                    else
                        r = pid.ControlVariable(es);
                    R.resistance = r;
                    if(R.lead_volt[0]>=maxpression)stat=1;else stat=0;
                    break;
                }
                case 7:{//pilot pressure reducer
                    es = SharpCircuit.Program.ges-lasttime;
                    lasttime=SharpCircuit.Program.ges;
                    // The target is the lower of the two inlet pressures at R and R2, and the
                    // controlled value is R's outlet pressure.
                    pid.SetPoint = Math.Min(R.lead_volt[0],R2.lead_volt[0]);
                    pid.ProcessVariable = R.lead_volt[1];
                    pid.GainIntegral = .01;
                    pid.GainProportional = .00001;
                    pid.GainDerivative = 1E-8;
                    double amount;
                    // Unlike the other models, the speed-up here compares against the current
                    // target rather than maxpression.
                    if(pid.ProcessVariable>pid.SetPoint)
                        amount = pid.ControlVariable(es*1000);
                    else
                        amount = pid.ControlVariable(es);
                    // The output is treated as a conductance: an amount of 0.5 gives a resistance
                    // of 2, and smaller amounts close the path further.
                    R.resistance = 1/amount;
                    if(R.lead_volt[0]>=maxpression)stat=1;else stat=0;
                    break;
                }
                // Any other unlisted model lands here and leaves R unchanged.
                default:return;// nothing to do
            }
        }
        /// <summary>
        /// When zsimsetup.usepidforh is set, the call is routed to Processwpid. Otherwise the step
        /// rule below applies only to models 8, 9, 5, 6, 11 and 12, and every other model is left
        /// unchanged.
        /// </summary>
        public void Process(double es){
            if(zsimsetup.usepidforh) {Processwpid(es);return;}
            switch(model){
                case 8:
                case 9:{
                    // stat is set to 1 first. Above maxpression, R drops by 1% per step to pass
                    // more flow, and stat stays 1.
                    stat=1;
                    if(R.lead_volt[0]>maxpression){
                        R.resistance-=R.resistance/100;
                        break;
                    }else stat=0;
                    // Between 90% and 100% of maxpression, R rises by 1% per step; below 90%, it
                    // closes fully. With maxpression 100, an inlet of 95 raises R by 1%, while an
                    // inlet of 80 sets it to hcste.RINF.
                    if(R.lead_volt[0]>maxpression*.9f)
                        R.resistance+=R.resistance/100;
                    else
                        R.resistance=hcste.RINF;
                    break;
                }
                // Same rule as models 8 and 9; only the constructor wiring differs.
                case 5:
                case 6:
                case 11:
                case 12:{
                    stat=1;
                    if(R.lead_volt[0]>maxpression){
                        R.resistance-=R.resistance/100;
                        break;
                    }else stat=0;
                    if(R.lead_volt[0]>maxpression*.9f)
                        R.resistance+=R.resistance/100;
                    else
                        R.resistance=hcste.RINF;
                    break;
                }
                default:return;// nothing to do

            }
        }
    }
}
