/*
 * Models a hydraulic pump as a current source S feeding a near-zero resistor R, with a closed
 * safety resistor SR leading to the reservoir. The source current carries the square of the flow,
 * so getflux takes the square root of R's current. Each Process call reads the pressure at R,
 * nudges the flow toward the value that holds maxpression without exceeding fluxmax, and writes
 * the flow's square back to S.
 */
using System;
using System.Linq;
using SharpCircuit;
using PidController;
using SharpCircuit.src;


class hsource{
    public double flux;//l/s
    double fluxmax;//l/s
    double maxpression;//bar
    double pression;
    public Resistor R;
    public CurrentSource S;
    /// <summary>
    /// Shared by every instance and recomputed at the start of each Process call before use.
    /// </summary>
    static double itercoef=5000;
    public Resistor SR; 
    PidController.PidController pid;
    public uint userparam;
    double settime;
    double lasttime;
    public hsource(Circuit sim,double maxflux,double maxp,Ground reserveh, uint userparam){
        this.userparam=userparam;
        fluxmax = maxflux;
        flux = maxflux;
        pression = maxp;
        maxpression = maxp;

        S = sim.Create<SharpCircuit.CurrentSource>();
        S.setname("current source for hsource");
        R = sim.Create<SharpCircuit.Resistor>();
        R.setname("internal resistor for hsource");
        SR = sim.Create<SharpCircuit.Resistor>();
        SR.setname("internal security resistor for hsource");
        // Squared because getflux takes the square root of R's current, so maxflux = 2 l/s gives 4.
        S.sourceCurrent=maxflux*maxflux;
        sim.Connect(S.leadOut,R.leadIn);
        SR.resistance=hcste.RINF;
        sim.Connect(S.leadOut,SR.leadIn);
        sim.Connect(SR.leadOut,reserveh.leadIn);
        R.resistance=hcste.REPSILON;
    }

    public int getpersistentdatalength(){
        return 3+S.getpersistentdatalength()+R.getpersistentdatalength()+SR.getpersistentdatalength();
    }
    public double[] getpersistentdata(){
        var L1 = new double[]{flux,maxpression,fluxmax};
        var L2 = S.getpersistentdata();
        var L3 = R.getpersistentdata();
        var L4 = SR.getpersistentdata();
        // This order must match setpersistentdata and getpersistentdatalength: the 3 own values,
        // then S, R and SR.
        return L1.Concat(L2.Concat(L3.Concat(L4))).ToArray();
    }
    /// <summary>
    /// Restores flux and the three component blocks, skipping the two stored limits. It then
    /// restarts the source at full flow, fluxmax squared, and records the restore time in settime.
    /// </summary>
    public void setpersistentdata(double[] P){
        flux = P[0];
        var pos = 3;
        var leng = S.getpersistentdatalength();
        S.setpersistentdata(P.Skip(pos).Take(leng).ToArray());
        pos+=leng;
        leng = R.getpersistentdatalength();
        R.setpersistentdata(P.Skip(pos).Take(leng).ToArray());
        pos+=leng;
        leng = SR.getpersistentdatalength();
        SR.setpersistentdata(P.Skip(pos).Take(leng).ToArray());
        S.sourceCurrent = fluxmax*fluxmax;
        flux = fluxmax;
        settime = SharpCircuit.Program.ges;
    }
    /// <summary>
    /// The new limits take effect on the next Process call, which recomputes itercoef from them.
    /// </summary>
    public void set(double maxflux,double maxp){
        fluxmax = maxflux;
        maxpression = maxp;
    }
    public double getsetflux(){
        return S.sourceCurrent;
    }
    public double getflux(){
        return Math.Sqrt(R.getCurrent());
    }
    public double getpression(){
        return R.getpression(1);
    }
    public Circuit.Lead leadin(){
        return S.leadIn;
    }
    public double leadin_volt(){
        return S.lead_volt[0];
    }
    public double leadout_volt(){
        return S.lead_volt[1];
    }
    public Circuit.Lead leadout(){
        return R.leadOut;
    }
    /// <summary>
    /// Squares while keeping the sign, so -3 gives -9.
    /// </summary>
    double mypow(double v){
        if(v<0)return -(v*v);
        return v*v;
    }
    /// <summary>
    /// The controller output is squared with its sign kept to form the source current, matching the
    /// squared-flow convention.
    /// </summary>
    void Processwpid(double es){
        lasttime=SharpCircuit.Program.ges;
        pid.SetPoint = maxpression;
        pid.ProcessVariable = R.getpression(1);
        pid.GainIntegral = .01;
        pid.GainProportional = .01;
        var r = pid.ControlVariable(es);
        S.sourceCurrent=mypow(r);
    }
    public void Process(double es){
        pression = R.getpression(1);
        // Example: maxpression 100 and fluxmax 2 give c = 25 and itercoef = 50000*25/0.015625 =
        // 80,000,000.
        var c = maxpression/(fluxmax*fluxmax);
        itercoef = 50000*c/0.015625;
        // The pressure used for correction is capped at twice maxpression.
        if(pression>maxpression*2){
            pression = maxpression*2;
        }
        if(maxpression>0){
            if(pression>maxpression){
                var diffp = pression - maxpression;
                // With the example values, 10 above the target cuts the flow by 10/(80e6/10000) =
                // 0.00125 per step. The rise below for the same shortfall is only 10/(80e6*100) =
                // 1.25e-9.
                var g = diffp/(itercoef/(100*maxpression));
                flux-=g;
                if(flux<0)flux=hcste.AEPSILON;
            }
            if(pression<maxpression){
                if(flux<fluxmax){
                    // A flow of exactly 0 is first bumped to hcste.AEPSILON instead of being
                    // increased this step.
                    if(flux==0)flux=hcste.AEPSILON;
                    else{
                        var diffp = maxpression-pression;
                        var g = diffp/(itercoef*maxpression);
                        flux += g;
                    }
                }else{
                    flux = fluxmax;
                }
            }
            S.sourceCurrent = flux*flux;
        }
        // Plots pressure, target and ten times the source current on graph channels 4, 5 and 6.
        if(zsimsetup.usegraph){
            SharpCircuit.Program.sendtograph(4,pression,"pression");
            SharpCircuit.Program.sendtograph(5,maxpression,"maxpression");
            SharpCircuit.Program.sendtograph(6,10*S.sourceCurrent,"sourceCurrent*10");
        }
    }
}
