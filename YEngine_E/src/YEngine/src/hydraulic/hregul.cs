/*
 * Regulating elements for the hydraulic part of the simulation, built from SharpCircuit resistors
 * whose resistance is switched from node voltages. The model number chooses which resistors the
 * constructor creates and which of them it ties to ground. Process then compares lead voltages
 * with each other or with setupval/100000, sets R, and sometimes R2, to a high or low resistance,
 * and sets stat. When zsimsetup.usepidforh is on, models 11–14 go through processwpid, and model
 * 15 always does; there a PID controller's output chooses R's resistance at most once per 0.01 of
 * Program.ges. Only setupval and R are written to persistent data.
 */
using System.Linq;
using SharpCircuit;
using SharpCircuit.src;
using PidController;

namespace YEngine.src.hydraulic
{
    /// <summary>
    /// Regulator element; stat is its 0/1 state as set by Process or processwpid.
    /// </summary>
    class hregul
    {
        int model;
        public Resistor R, R2, R3;
        double setupval;
        public int stat;
        PidController.PidController pid;
        double lastr2time;
        double lasttime;

        public hregul(Circuit sim, int _model, double _setupval) {
            model = _model;
            setupval = _setupval;
            // For model numbers not listed here no resistor is created, and the lead accessors,
            // Process and persistence all need R.
            switch (model) {
                case 19:
                    R = sim.Create<Resistor>();
                    R.resistance = SharpCircuit.src.hcste.RINF;
                    R2 = sim.Create<Resistor>();
                    R2.resistance = SharpCircuit.src.hcste.RINF;
                    // R and R2 share their input lead, so Process can send the flow out through
                    // one or the other.
                    sim.Connect(R.leadIn, R2.leadIn);
                    break;
                case 11:
                case 12:
                case 21:
                case 23:
                    R = sim.Create<Resistor>();
                    // In PID mode R starts at 0.001 and lasttime starts the 0.01 rate limit;
                    // otherwise R starts at 1.
                    if (zsimsetup.usepidforh) {
                        pid = new PidController.PidController(0.00000001, 0.0000001, 0.0000001, 1000000000, 0.000001);
                        R.resistance = 0.001;
                        lasttime = Program.ges;
                    } else {
                        R.resistance = 1;
                    }
                    break;
                case 13:
                case 14:
                   
                    R = sim.Create<Resistor>();
                    if (zsimsetup.usepidforh) {
                        pid = new PidController.PidController(0.00000001, 0.0000001, 0.0000001, 1000000000, 0.000001);
                        R.resistance = 0.001;
                        lasttime = Program.ges;
                    } else {
                        R.resistance = 1;
                    }

                    R2 = sim.Create<Resistor>();
                    R2.resistance = SharpCircuit.src.hcste.RINF;
                    // R2 is a sensing branch to ground, starting at RINF, whose input voltage is
                    // compared with the threshold.
                    sim.Connect(
                       R2.leadOut,
                       sim.Create<Ground>().leadIn
                    );

                    
                    break;
                case 3:
                case 4:

                    R = sim.Create<Resistor>();
                    R.resistance = SharpCircuit.src.hcste.RINF;
                    R2 = sim.Create<Resistor>();
                    // A fixed 100000 sensing branch to ground, read through R2.lead_volt[0] by
                    // models 3 and 4.
                    R2.resistance = 100000;
                    sim.Connect(
                       R2.leadOut,
                       sim.Create<Ground>().leadIn
                    );

                    break;
                case 16:
                case 17:
                    R = sim.Create<Resistor>();
                    if (zsimsetup.usepidforh) {
                        pid = new PidController.PidController(0.00000001, 0.0000001, 0.0000001, 1000000000, 0.000001);
                        R.resistance = 0.001;
                        lasttime = Program.ges;
                    } else {
                        R.resistance = 1;
                    }
                    break;
                case 15:

                    R = sim.Create<Resistor>();
                    // Model 15 is always run by processwpid, so it gets its PID in both modes.
                    pid = new PidController.PidController(0.00000001, 0.0000001, 0.0000001, 1000000000, 0.000001);
                    if (zsimsetup.usepidforh) {
                        R.resistance = 0.001;
                        lasttime = Program.ges;
                    } else {
                        R.resistance = 1;
                    }
                   
                    R2 = sim.Create<Resistor>();
                    R2.resistance = SharpCircuit.src.hcste.RINF;
                    sim.Connect(
                       R2.leadOut,
                       sim.Create<Ground>().leadIn
                    );

                    // R3 is a second sensing branch to ground; model 15 reads it as an enable that
                    // is checked before the PID.
                    R3 = sim.Create<Resistor>();
                    R3.resistance = 10000;
                    sim.Connect(
                       R3.leadOut,
                       sim.Create<Ground>().leadIn
                    );
                    break;

            }
            stat = 0;
        }

        public Circuit.Lead leadin() {
            return R.leadIn;
        }
        public Circuit.Lead leadin2() {
            return R2.leadIn;
        }
        public Circuit.Lead leadin3() {
            return R3.leadIn;
        }
        public Circuit.Lead leadout() {
            return R.leadOut;
        }
        public Circuit.Lead leadout2() {
            return R2.leadOut;
        }

        /// <summary>
        /// Each case runs at most once per 0.01 of Program.ges. es is replaced by the time since
        /// the last run, so the PID integrates over the real interval and not over a single step.
        /// </summary>
        void processwpid(double es) {
            switch (model) {
                case 11:
                case 12:
                    if (Program.ges - lasttime < 0.01) {
                        return;
                    }
                    es = Program.ges - lasttime;
                    lasttime = Program.ges;
                    // Below the threshold the setpoint is 1000000. At or above it the setpoint
                    // equals the measured value, so the error is zero. For example, setupval
                    // 200000 gives a threshold of 2.
                    if (R.lead_volt[1] < setupval / 100000) {
                        pid.SetPoint = 1000000;
                    } else {
                        pid.SetPoint = R.lead_volt[1];
                    }
                    pid.ProcessVariable = R.lead_volt[1];
                    pid.GainIntegral = 0.1;
                    pid.GainProportional = 0.0001;

                    double a = pid.ControlVariable(es);
                    // The PID output is clamped: above 1000000 it becomes RINF squared, below
                    // 0.0001 it becomes REPSILON, and anything in between is used directly as the
                    // resistance.
                    if (a > 1000000) {
                        R.resistance = SharpCircuit.src.hcste.RINF * SharpCircuit.src.hcste.RINF;
                    } else {
                        if (a < 0.0001) {
                            R.resistance = SharpCircuit.src.hcste.REPSILON;
                        } else {
                            R.resistance = a;
                        }

                    }
                    if (R.lead_volt[1] < setupval / 100000) {
                        stat = 0;
                    } else {
                        stat = 1;
                    }
                    break;
                case 13:
                case 14:
                    if (Program.ges - lasttime < 0.01) {
                        return;
                    }
                    es = Program.ges - lasttime;
                    lasttime = Program.ges;
                    // Here the threshold is tested on R2's input and the PID output only chooses
                    // between RINF squared and REPSILON.
                    if (R2.lead_volt[0] < setupval / 100000) {
                        pid.SetPoint = 1000000;
                    } else {
                        pid.SetPoint = 0.000001;
                    }
                    pid.ProcessVariable = R.lead_volt[1];
                    pid.GainIntegral = 0.1;
                    pid.GainProportional = 1;

                    if (pid.ControlVariable(es) > 1000000) {
                        R.resistance = SharpCircuit.src.hcste.RINF * SharpCircuit.src.hcste.RINF;
                    } else {
                        R.resistance = SharpCircuit.src.hcste.REPSILON;
                    }
                    if (R2.lead_volt[0] < setupval / 100000) {
                        stat = 0;
                    } else {
                        stat = 1;
                    }
                    
                    break;

                case 15:
                    if (Program.ges - lasttime < 0.01) {
                        return;
                    }
                    es = Program.ges - lasttime;
                    lasttime = Program.ges;
                    // If R3's input is below the threshold, R is set to RINF and stat to 0 before
                    // the PID runs; lasttime has already moved on, so the next run still waits
                    // 0.01.
                    if (R3.lead_volt[0] < setupval / 100000) {
                        R.resistance = SharpCircuit.src.hcste.RINF;
                        stat = 0;
                        return;
                    }
                    
                    if (R2.lead_volt[0] < setupval / 100000) {
                        pid.SetPoint = 1000000;
                    } else {
                        pid.SetPoint = 0.000001;
                    }
                    pid.ProcessVariable = R.lead_volt[1];
                    pid.GainIntegral = 0.1;
                    pid.GainProportional = 1;

                    if (pid.ControlVariable(es) > 1000000) {
                        R.resistance = SharpCircuit.src.hcste.RINF * SharpCircuit.src.hcste.RINF;
                    } else {
                        R.resistance = SharpCircuit.src.hcste.REPSILON;
                    }
                    if (R2.lead_volt[0] < setupval / 100000) {
                        stat = 0;
                    } else {
                        stat = 1;
                    }
                    break;
            }

        }
        public void Process(double es) {

         
            switch (model) {
                case 19: //{pneumatic_output}
                    // The side with the higher R.lead_volt[1] decides: R low and R2 very high with
                    // stat 0, or the reverse with stat 1.
                    if (R.lead_volt[1] > R2.lead_volt[1]) {
                        stat = 0;
                        R.resistance = SharpCircuit.src.hcste.REPSILON;
                        R2.resistance = SharpCircuit.src.hcste.RINF * SharpCircuit.src.hcste.RINF;
                    } else {
                        stat = 1;
                        R2.resistance = SharpCircuit.src.hcste.REPSILON;
                        R.resistance = SharpCircuit.src.hcste.RINF * SharpCircuit.src.hcste.RINF;
                    }
                    break;
                case 16: //{vacumrelief}
                    // Open (REPSILON, stat 1) when the inlet is not above the outlet, or when the
                    // inlet is below setupval/100000; otherwise closed.
                    if (R.lead_volt[0] <= R.lead_volt[1]) {
                        stat = 1;
                        R.resistance = SharpCircuit.src.hcste.REPSILON;
                    } else {
                        if (R.lead_volt[0] >= setupval / 100000) {
                            stat = 0;
                            R.resistance = SharpCircuit.src.hcste.RINF;
                        } else {
                            stat = 1;
                            R.resistance = SharpCircuit.src.hcste.REPSILON;
                        }
                    }
                    break;
                case 17: //{overpressure}
                    // Closed when the inlet is not above the outlet or has reached the threshold;
                    // open only while the inlet is above the outlet and below the threshold.
                    if (R.lead_volt[0] <= R.lead_volt[1]) {
                        stat = 0;
                        R.resistance = SharpCircuit.src.hcste.RINF;
                    } else {
                        if (R.lead_volt[0] >= setupval / 100000) {
                            stat = 0;
                            R.resistance = SharpCircuit.src.hcste.RINF;
                        } else {
                            stat = 1;
                            R.resistance = SharpCircuit.src.hcste.REPSILON;
                        }
                    }
                    break;
                case 3: {//max_pressure_with_delay
                        // While its condition holds, R is open and lastr2time is refreshed. R
                        // closes only after the condition has been false for more than 0.1 of
                        // Program.ges; until then stat and R keep their values.
                        if (R.lead_volt[0] < R.lead_volt[1] || R2.lead_volt[0] >= setupval / 100000) {
                            lastr2time = Program.ges;
                            stat = 1;
                            R.resistance = SharpCircuit.src.hcste.REPSILON;
                        } else {
                            if (Program.ges - lastr2time > 0.1) {
                                stat = 0;
                                R.resistance = SharpCircuit.src.hcste.RINF;
                            }
                        }
                        break;
                    }
                case 4: {//min_pressure_with_delay
                        // Closes at once when the inlet is above the outlet or R2's input has
                        // reached the threshold, and opens otherwise; this case has no timing.
                        if (R.lead_volt[0] > R.lead_volt[1] || R2.lead_volt[0] >= setupval / 100000) {
                            stat = 0;
                            R.resistance = SharpCircuit.src.hcste.RINF;
                        } else {
                            stat = 1;
                            R.resistance = SharpCircuit.src.hcste.REPSILON;
                        }

                        break;
                    }
                case 13:
                case 14:
                    if (zsimsetup.usepidforh) {
                        processwpid(es);
                    } else {
                        // Non-PID mode: a plain threshold on R2's input voltage.
                        if (R2.lead_volt[0] < setupval / 100000) {
                            stat = 0;
                            R.resistance = SharpCircuit.src.hcste.RINF;
                        } else {
                            stat = 1;
                            R.resistance = SharpCircuit.src.hcste.REPSILON;
                        }
                    }
                    break;
                case 15:   //reactor
                    processwpid(es);
                    break;
                case 11:  //pressure
                case 12:  //vacum
                    if (zsimsetup.usepidforh) {
                        processwpid(es);
                    } else {
                        // Non-PID mode: a plain threshold on R's output voltage.
                        if (R.lead_volt[1] < setupval / 100000) {
                            stat = 0;
                            R.resistance = SharpCircuit.src.hcste.RINF;
                        } else {
                            stat = 1;
                            R.resistance = SharpCircuit.src.hcste.REPSILON;
                        }
                    }
                    break;
                case 21://pressurelimit
                case 23://vacuumlimit
                    stat = 0;
                    // setupval 0 or a reversed voltage closes R. Otherwise R resumes from 1 and
                    // moves in steps of 0.01 to hold the current at setupval.
                    if (setupval == 0) {
                        R.resistance = SharpCircuit.src.hcste.RINF;
                        break;
                    }
                    if (R.lead_volt[1] > R.lead_volt[0]) {
                        R.resistance = SharpCircuit.src.hcste.RINF;
                        stat = 0;
                        break;
                    }
                    if (R.resistance == SharpCircuit.src.hcste.RINF) {
                        R.resistance = 1;
                    }
                    // At or above setupval, R rises by 0.01 each step and stat is 1. Below it, R
                    // falls by 0.01 while above 0.01, so 0.015 goes to 0.005 and then stops.
                    if (R.current >= setupval) {
                        stat = 1;
                        R.resistance += 0.01;
                    } else {
                        if (R.resistance > 0.01) {
                            R.resistance -= 0.01;
                        }
                    }
                    break;

            }
        }

        
        public int getpersistentdatalength() {
            return 1 + R.getpersistentdatalength();
        }

        public double[] getpersistentdata() {
            double[] a = new double[] { setupval };
            double[] b = R.getpersistentdata();
            return a.Concat(b).ToArray();
        }

        /// <summary>
        /// Index 0, setupval, is skipped, so setupval keeps its constructed value; only R's slice
        /// is restored.
        /// </summary>
        public void setpersistentdata(double[] P) {
            int start = 1;
            int len = R.getpersistentdatalength();
            R.setpersistentdata(P.Skip(start).Take(len).ToArray());
        }

    }

}
