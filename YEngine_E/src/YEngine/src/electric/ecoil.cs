/*
 * Builds relay coils, a 4-bit comparator, a switched connector and relay contacts on top of a
 * SharpCircuit simulation, each backed by Resistor or SwitchSPST elements made in its constructor.
 * On each step ecoil.Process turns the power dissipated in its resistors into a smoothed on/off
 * electrical state, then uses its model number to turn that into logicstat and stat.
 * econtact.Process reads the stat of its attached coil as it stood after that coil's last Process,
 * and sets its switch positions from it. ecomp4bits reads eight inputs as two 4-bit numbers and
 * drives three output resistors, and econ maps an externally set stat to a resistance. Coils,
 * contacts and econ save their state as a flat double array followed by their circuit elements'
 * own data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpCircuit;
using SharpCircuit.src;
using PidController;

namespace YEngine.src.electric
{
    /// <summary>
    /// Coil driven by the power in R, plus the power in R2 as a second input for models 2, 9 and
    /// 10; the model number chooses how that input becomes logicstat and stat.
    /// </summary>
    class ecoil
    {
      
        public Resistor R, R2;

        /// <summary>
        /// stat is the 0/1 output that contacts and locking coils read; laststat is brought level
        /// with it at the end of each Process.
        /// </summary>
        public int stat, laststat;
        public int logicstat, lastlogicstat;
        public int electricstat, lastelectricstat;
        public int electricstat2, lastelectricstat2;
        public int model;
        /// <summary>
        /// onduring and offduring add up step time while electricstat is 1 or 0, flicktime times
        /// the flicker of model 11, and filterelec and filterelec2 hold the smoothed power of R and
        /// R2.
        /// </summary>
        public double onduring = 0, offduring = 0, delay = 0, flicktime = 0, filterelec = 0, filterelec2 = 0;
        /// <summary>
        /// Used by model 10 only: counter is the reload value and dyncounter the count still
        /// remaining.
        /// </summary>
        public uint counter, dyncounter;
        ecoil lockingcoil;
        /// <summary>
        /// A userparam value that is resolved to an ecoil in yelms on the first Process; -1 means
        /// no locking coil.
        /// </summary>
        int lockingcoilnum;
        uint asinum;
        /// <summary>
        /// Program.ges at the last restore; electricstat and electricstat2 cannot drop to 0 until
        /// more than 0.1 after it.
        /// </summary>
        double settime;

        public ecoil(Circuit sim, int _lockingcoilnum, int _model, double _delay, uint _asinum) {
            asinum = _asinum;
            model = _model;
            delay = _delay;
            if (model == 10) {
                // The count is delay truncated, so delay 3.7 gives counter 3 and dyncounter 3.
                counter = (uint)_delay;
                dyncounter = counter;
            }
            lockingcoilnum = _lockingcoilnum;
            R = sim.Create<Resistor>();
            // R2 stays null for other models, so only pos 0 of leadIn and LeadOut can be used with
            // them.
            if (model == 2 || model == 9 || model == 10) {
                R2 = sim.Create<Resistor>();
                R2.resistance = 10000;
            }
            R.resistance = 10000;
            stat = 0;
            onduring = 0;
            offduring = 0;
            flicktime = 0;
        }

        /// <summary>
        /// Any pos other than 0 selects R2.
        /// </summary>
        public Circuit.Lead leadIn(int pos) {
            if (pos == 0) {
                return R.leadIn;
            } else {
                return R2.leadIn;
            }
        }
        public Circuit.Lead LeadOut(int pos) {
            if (pos == 0) {
                return R.leadOut;
            } else {
                return R2.leadOut;
            }
        }

        public void Process(double es, ref List<Program.Y_ELM> yelms) {

            // The locking coil is looked up lazily here, because the coil it refers to may not
            // exist yet when this one is built.
            if ((lockingcoil == null)) {
                if ((lockingcoilnum != -1)) {
                    // The scan starts at index 1, so yelms[0] is never matched; the first
                    // non-deleted element with a matching userparam wins, and the cast throws if
                    // its elm is not an ecoil.
                    for (int n = 1; n < yelms.Count; n++) {
                        if (!yelms[n].deleted && yelms[n].userparam == lockingcoilnum) {
                            lockingcoil = ((ecoil)yelms[n].elm);
                            break;
                        }
                    }
                    // If nothing matched, lockingcoilnum becomes -1, so later steps do not repeat
                    // the scan.
                    if (lockingcoil == null) {
                        lockingcoilnum = -1;
                    }
                }
            }
            lastelectricstat = electricstat;

            // Each step averages the old value with the present power |I·V|; from 0, a steady
            // power of 0.02 gives 0.01 and then 0.015, so electricstat turns on at the second
            // step.
            filterelec = ((filterelec * 1) + System.Math.Abs(R.current * R.getVoltageDelta())) / 2;

            if (model == 2 || model == 9 || model == 10) {
                lastelectricstat2 = electricstat2;
                filterelec2 = ((filterelec2 * 1) + System.Math.Abs(R2.current * R2.getVoltageDelta())) / 2;

            }


            // Hysteresis: turning on needs more than 0.01, turning off needs less than 0.001. With
            // no power, 0.02 halves to 0.000625 after five steps before the coil can release.
            if (electricstat == 0) {
                // A locking coil only blocks turning on; once this coil is on, its release does
                // not depend on the locking coil.
                if (filterelec > 0.01 && ((lockingcoil == null) || lockingcoil.stat == 0)) {
                    electricstat = 1;
                }
            } else {
                // The 0.1 hold after settime stops a restored coil from dropping at once, since
                // filterelec is not part of the saved data.
                if (filterelec < 0.001 && Program.ges - settime > 0.1) {
                    electricstat = 0;
                }
            }

            if (model == 2 || model == 9 || model == 10) {

                if (electricstat2 == 0) {
                    // The second input uses its own thresholds, on above 0.05 and off below 0.04,
                    // with the same hold after a restore.
                    if (filterelec2 > 0.05 ) {
                        electricstat2 = 1;
                    }
                } else {
                    if (filterelec2 < 0.04 && Program.ges - settime > 0.1) {
                        electricstat2 = 0;
                    }
                }
            }


            // Only the timer of the present electrical state grows; the other is zeroed, so every
            // timed model measures time since the last change.
            if (electricstat == 0) {
                offduring += es;
                onduring = 0;
                flicktime = 0;
            } else {
                onduring += es;
                flicktime += es;
                offduring = 0;
            }

            lastlogicstat = logicstat;
            switch (model) {
                default:
                    break;
                // While energized, logicstat flips each time flicktime passes delay. With delay
                // 0.5 and es 0.1 it flips on the sixth step, when flicktime reaches 0.6. Releasing
                // the coil forces it to 0.
                case 11: //flickcoil
                    if (electricstat == 1) {
                        if (flicktime > delay) {
                            flicktime = 0;
                            logicstat = 1 - logicstat;
                        }
                    } else {
                        logicstat = 0;
                    }
                    break;
                // A high second input reloads dyncounter from counter. Each rising edge of the
                // first input counts down one, stopping at 0, and logicstat is 1 only when the
                // count is 0. With counter 3, the third pulse gives 1.
                case 10://counter
                    if (electricstat2 == 1) {
                        dyncounter = counter;
                    }
                    if ((electricstat == 1) && (lastelectricstat == 0) && dyncounter > 0) {
                        dyncounter -= 1;
                    }
                    if (dyncounter == 0) {
                        logicstat = 1;
                    } else {
                        logicstat = 0;
                    }
                    break;

                case 2:
                // Set by the first input alone and reset by the second alone; when both or neither
                // are on, the previous logicstat is kept.
                case 9: //latch
                    if (electricstat == 1 && electricstat2 == 0) {
                        logicstat = 1;
                    }
                    if (electricstat2 == 1 && electricstat == 0) {
                        logicstat = 0;
                    }
                    break;
                // These models follow electricstat with no delay.
                case 0:
                case 1:
                case 6:
                case 7:
                    logicstat = electricstat;
                    break;

                case 8://togglecoil
                    // Toggles only on a rising edge, the step where electricstat leaves 0, so a
                    // coil that stays energized toggles once.
                    if (electricstat != 0 && lastelectricstat == 0) {
                        logicstat = 1 - logicstat;
                    }
                    break;

                case 3:// timecoil_On
                    // delay 0 follows the input at once. Otherwise, with delay 2 and es 0.5,
                    // logicstat turns 1 on the fourth energized step and drops as soon as the
                    // input goes off.
                    if (delay == 0) {
                        logicstat = electricstat;
                    } else {
                        if (onduring >= delay) {
                            logicstat = 1;
                        } else {
                            logicstat = 0;
                        }
                    }
                    break;
                case 4: //timecoil_Off
                    // Turns on at once, and turns off only after offduring reaches delay; before
                    // that the previous value is kept.
                    if (electricstat == 0) {
                        if (offduring >= delay) {
                            logicstat = 0;
                        }
                    } else {
                        logicstat = 1;
                    }
                    break;
                case 5:// timecoil_OnOff
                    // Both edges are delayed, and while a timer has not yet reached delay the
                    // previous logicstat is kept.
                    if (electricstat == 0) {
                        if (offduring >= delay) {
                            logicstat = 0;
                        }
                    } else {
                        if (onduring >= delay) {
                            logicstat = 1;
                        }
                    }
                    break;
            }

            // stat is 1 only when logicstat is exactly 1; any other value gives 0.
            if (logicstat == 1) {
                stat = 1;
            } else {
                stat = 0;
            }

            if (laststat != stat) {
                laststat = stat;
            }
        }

        public int getpersistentdatalength() {
            return 7 + R.getpersistentdatalength();
        }

        /// <summary>
        /// Saved layout: stat, onduring, offduring, electricstat, logicstat, lastlogicstat,
        /// dyncounter, then R; this must match getpersistentdatalength's 7.
        /// </summary>
        public double[] getpersistentdata() {
            double[] a = new double[] { stat, onduring, offduring, electricstat, logicstat, lastlogicstat, dyncounter };
            double[] b = R.getpersistentdata();
            return a.Concat(b).ToArray();
        }

        /// <summary>
        /// P must have the layout written by getpersistentdata; the first seven values are cast
        /// back to int or uint, and the slice after them, of R's length, goes to R.
        /// </summary>
        public void setpersistentdata(double[] P) {
            stat = (int)P[0];
            onduring = P[1];
            offduring = P[2];
            electricstat = (int)P[3];
            logicstat = (int)P[4];
            lastlogicstat = (int)P[5];
            dyncounter = (uint)P[6];
            int start = 7;
            int len = R.getpersistentdatalength();
            R.setpersistentdata(P.Skip(start).Take(len).ToArray());
            // Marks the restore time so that the release hold in Process starts from here.
            settime = Program.ges;
        }

    }


    /// <summary>
    /// Compares two 4-bit values read from eight inputs and shows less-than, equal and greater-than
    /// on three output resistors that share one input lead.
    /// </summary>
    class ecomp4bits
    {
        int model;
        Resistor[] R;
        ein[] _in;

        /// <summary>
        /// All three resistors get their leadIn joined to a common lead; each of the eight ein
        /// inputs has its R.leadOut tied to its own ground.
        /// </summary>
        public ecomp4bits(ref Circuit sim, int _model) {
            R = new Resistor[3];
            _in = new ein[8];
            model = _model;
            for (int n = 0; n < 3; n++) {
                R[n] = sim.Create<Resistor>();
                R[n].resistance = SharpCircuit.src.hcste.RINF_E;
            }

            sim.Connect(
                R[0].leadIn,
                R[1].leadIn
               );

            sim.Connect(
             R[0].leadIn,
             R[2].leadIn
            );

            for (int n = 0; n < 8; n++) {
                _in[n] = new ein(ref sim);
                sim.Connect(
                    _in[n].R.leadOut,
                    sim.Create<Ground>().leadIn
                );
            }

        }

        /// <summary>
        /// Every input is processed first, so the bits come from this step's stats. _in[0..3] build
        /// a with _in[0] as bit 8, and _in[4..7] build b with _in[4] as bit 8.
        /// </summary>
        public void Process(double e) {
            UInt32 a = 0, b = 0;
            for (int n = 0; n < 8; n++) {
                _in[n].Process(e);
            }
            // For example, with _in[0..3] stats of 0,1,0,1, a = 0x4 | 0x1 = 5.
            if (_in[3].stat != 0) a |= 0x1;
            if (_in[2].stat != 0) a |= 0x2;
            if (_in[1].stat != 0) a |= 0x4;
            if (_in[0].stat != 0) a |= 0x8;

            if (_in[7].stat != 0) b |= 0x1;
            if (_in[6].stat != 0) b |= 0x2;
            if (_in[5].stat != 0) b |= 0x4;
            if (_in[4].stat != 0) b |= 0x8;

            // Exactly one of the three resistors is set to REPSILON_E and the other two to RINF_E:
            // R[1] when a equals b, R[0] when a < b, R[2] when a > b.
            if (a == b) {
                R[1].resistance = SharpCircuit.src.hcste.REPSILON_E;
            } else {
                R[1].resistance = SharpCircuit.src.hcste.RINF_E;
            }
            if (a < b) {
                R[0].resistance = SharpCircuit.src.hcste.REPSILON_E;
            } else {
                R[0].resistance = SharpCircuit.src.hcste.RINF_E;
            }
            if (a > b) {
                R[2].resistance = SharpCircuit.src.hcste.REPSILON_E;
            } else {
                R[2].resistance = SharpCircuit.src.hcste.RINF_E;
            }

        }
        /// <summary>
        /// pos 0 gives the a&lt;b output, 1 the equal output and 2 the a&gt;b output.
        /// </summary>
        public Circuit.Lead leadOut(int pos) {
            return R[pos].leadOut;
        }

        public Circuit.Lead leadIn(int pos) {
            // pos 11 gives the common lead of the three outputs, and pos 0–7 the inputs; any other
            // pos indexes past _in and throws.
            if (pos == 11) {
                return R[0].leadIn;
            } else {
                return _in[pos].leadIn();
            }
        }
    }

    /// <summary>
    /// Element whose single resistor follows a stat that other code sets; num and attachedconnum
    /// are only stored.
    /// </summary>
    class econ
    {
        public Resistor R;
        public int stat;
        public int attachedconnum;
        public uint num;

        public econ(ref Circuit sim, uint num, int _model, int _attachedconnum) {
            this.num = num;
            attachedconnum = _attachedconnum;
            // Only model 5 creates R. For other models R stays null, and Process, the persistence
            // methods and leadIn all dereference it.
            switch (_model) {
                case 5:
                    R = sim.Create<Resistor>();
                    R.resistance = SharpCircuit.src.hcste.RINF_E;
                    stat = 0;
                    break;

            }
        }

        public void Process(double e, ref Circuit sim, ref List<Program.Y_ELM> yelms) {
            // stat 0 gives RINF_E, and any non-zero stat gives REPSILON_E.
            if (stat == 0) {
                R.resistance = SharpCircuit.src.hcste.RINF_E;
            } else {
                R.resistance = SharpCircuit.src.hcste.REPSILON_E;
            }

        }

        public int getpersistentdatalength() {
            return 1 + R.getpersistentdatalength();
        }

        public double[] getpersistentdata() {
            double[] a = new double[] { stat };
            double[] b = R.getpersistentdata();
            return a.Concat(b).ToArray();
        }

        /// <summary>
        /// Index 0 is stat and the rest, of R's length, goes back to R.
        /// </summary>
        public void setpersistentdata(double[] P) {
            stat = (int)P[0];
            int start = 1;
            int len = R.getpersistentdatalength();
            R.setpersistentdata(P.Skip(start).Take(len).ToArray());
        }

        /// <summary>
        /// Returns R's leadOut, not its leadIn.
        /// </summary>
        public Circuit.Lead leadIn() {
            return R.leadOut;
        }
    }

    /// <summary>
    /// Relay contact made of SwitchSPST elements whose positions follow an attached coil's stat,
    /// optionally through on and off delays, with the model number choosing the switch layout and
    /// polarity.
    /// </summary>
    class econtact {
        /// <summary>
        /// Upper limit for the contact count asked of the default layout.
        /// </summary>
        public static UInt32 maxcontacts = 128;
        static double HIGHRES = SharpCircuit.src.hcste.RINF_E * SharpCircuit.src.hcste.RINF_E * SharpCircuit.src.hcste.RINF_E * SharpCircuit.src.hcste.RINF_E;

        public SharpCircuit.SwitchSPST[] S;
        public YEngine.src.electric.ecoil attachedcoil;

        public uint ncontacts;
        public int stat;
        public int initialstat;

        public int model;
        public int laststat;
        double delay;
        
        double onduring, offduring;
        uint asinum;

        /// <summary>
        /// Builds the switches for the model, drops coils of model 6 or 7, and picks the starting
        /// stat.
        /// </summary>
        public econtact(Circuit sim, ecoil coil, uint _ncontacts, int _model, double _delay, int _initialstat, uint _asinum) {
            asinum = _asinum;
            delay = _delay;
            model = _model;
            ncontacts = _ncontacts;
            // The contact count is limited to 1..128; models with a fixed switch count ignore it
            // and take their own switch count, which persistence and the default loop then use.
            if (ncontacts > maxcontacts)
                ncontacts = maxcontacts;
            if (ncontacts < 1)
                ncontacts = 1;
            attachedcoil = coil;
            // Models 28–32 always get one switch, models 12, 13, 24, 25 and 43 two, and every
            // other model gets the clamped ncontacts.
            switch (model) {
                case 28:
                case 29:
                case 30:
                case 31:
                case 32:
                    S = new SwitchSPST[1];
                    S[0] = sim.Create<SwitchSPST>();
                    S[0].setPosition(1);
                    break;

                case 12:
                case 13:
                case 24:
                case 25:
                case 43:
                    S = new SwitchSPST[2];
                    S[0] = sim.Create<SwitchSPST>();
                    S[0].setPosition(1);
                    S[1] = sim.Create<SwitchSPST>();
                    S[1].setPosition(1);
                    // we attach them together
                    sim.Connect(
                            S[0].lead0,
                            S[1].lead0
                        );

                    break;

                default:
                    S = new SwitchSPST[ncontacts];
                    for (uint n = 0; n < ncontacts; n++) {
                        S[n] = sim.Create<SwitchSPST>();
                        S[n].setPosition(1);
                    }
                    break;

            }
            // ncontacts is reset to the real switch count, so Process and persistence loop over
            // exactly the switches that exist.
            ncontacts = (uint)S.Length;
            if (attachedcoil != null) {
                // A coil of model 6 or 7 is detached, so Process never updates stat from it and
                // the contact keeps its starting or restored stat.
                if (attachedcoil.model == 6 || attachedcoil.model == 7) {
                    attachedcoil = null;
                }
            }
            initialstat = _initialstat;
            // Only these models start from initialstat; every other model starts at 0.
            switch (model) {
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 19:
                case 20:
                case 22:
                case 23:
                case 24:
                case 25:
                case 26:
                case 27:
                case 37:
                case 38:
                    stat = initialstat;
                    break;
                default:
                    stat = 0;
                    break;
            }
            laststat = stat;
        }

        public Circuit.Lead leadIn(int pos) {
            return S[pos].lead0;
        }
        public Circuit.Lead LeadOut(int pos) {
            return S[pos].lead1;
        }

        public void Process(double es) {
            // With no coil, stat is left as it is and only the switch positions below are
            // reapplied.
            if (attachedcoil != null) {
                if (attachedcoil.stat != 0) {
                    offduring = 0;
                    onduring += es;
                } else {
                    onduring = 0;
                    offduring += es;
                }

                switch (model) {
                    case 6:
                    // On-delay: stat becomes 1 once the coil has been on for delay. With delay 0
                    // it follows the coil directly.
                    case 7://timedelay_ON
                        if (delay > 0) {
                            if (onduring >= delay) stat = 1; else stat = 0;
                        } else {
                            stat = attachedcoil.stat;
                        }

                        break;
                    case 8://timedelay_OFF
                    // Off-delay: stat is 1 at once while the coil is on, and becomes 0 after the
                    // coil has been off for delay; until then the old stat is kept.
                    case 9:
                        if (attachedcoil.stat != 0) {
                            stat = 1;
                        } else {
                            if (offduring >= delay) stat = 0;
                        }

                        break;
                    case 10://timedelay_onoff
                    // Both edges are delayed, and the old stat is held while either timer is still
                    // short of delay.
                    case 11:
                        if (attachedcoil.stat != 0) {
                            if (onduring >= delay) stat = 1;
                        } else {
                            if (offduring >= delay) stat = 0;
                        }
                        break;
                    default:
                        stat = attachedcoil.stat;
                        break;
                }
            }

            // By default stat 0 puts switches at position 1 and stat 1 puts them at position 0;
            // the models listed below swap this.
            int lstat = 1, hstat = 0;
            switch (model) {
                case 1:
                case 3:
                case 5:
                case 7:
                case 9:
                case 11://timedelay_onoffn
                case 15:// timecontact 
                case 18:
                case 23:

                case 34:
                case 36:
                case 38:
                case 40:
                case 42:
                    lstat = 0;
                    hstat = 1;
                    break;
                    
            }

            switch (model) {
                // Two switches driven opposite to each other. For model 12, stat 0 puts S[0] at 0
                // and S[1] at 1, and stat 1 reverses them.
                case 12://crossing
                case 24:
                case 43:
                    if (stat == 0) {
                        S[0].setPosition(hstat);
                        S[1].setPosition(lstat);
                    } else {
                        S[0].setPosition(lstat);
                        S[1].setPosition(hstat);
                    }
                    break;

                case 13://transfer
                case 25:
                    // Three-state layout: stat 2 and stat 1 each put one switch at hstat and the
                    // other at lstat, and stat 0 puts both at lstat. Any other stat leaves the
                    // positions unchanged.
                    switch (stat) {
                        case 2:
                            S[0].setPosition(hstat);
                            S[1].setPosition(lstat);
                            break;
                        case 1:
                            S[0].setPosition(lstat);
                            S[1].setPosition(hstat);
                            break;
                        case 0:
                            S[0].setPosition(lstat);
                            S[1].setPosition(lstat);
                            break;
                    }
                    break;


                default:
                    // Every switch takes the same position.
                    if (stat == 0) { //NC
                        for (int n = 0; n < ncontacts; n++) {
                            S[n].setPosition(lstat);
                        }
                    } else {//NO
                        for (int n = 0; n < ncontacts; n++) {
                            S[n].setPosition(hstat);
                        }
                    }
                    break;

            }
            if (laststat != stat) {
                laststat = stat;
            }

        }

        /// <summary>
        /// Every switch is counted with S[0]'s length, which holds because all of them are
        /// SwitchSPST.
        /// </summary>
        public int getpersistentdatalength() {
            return 3 + (int)ncontacts * S[0].getpersistentdatalength();
        }

        public double[] getpersistentdata() {
            double[] a = new double[3];
            a[0] = stat;
            a[1] = onduring;
            a[2] = offduring;
            for (int n = 0; n < ncontacts; n++) {
                double[] b = S[n].getpersistentdata();
                a = a.Concat(b).ToArray();
            }
            return a;
        }

        /// <summary>
        /// Restores stat and both timers, then walks P in slices of one switch's length, in the
        /// same order getpersistentdata wrote them.
        /// </summary>
        public void setpersistentdata(double[] P) {
            stat = (int)P[0];
            onduring = P[1];
            offduring = P[2];
            int start = 3;
            for (int n = 0; n < ncontacts; n++) {
                int len = S[0].getpersistentdatalength();
                S[n].setpersistentdata(P.Skip(start).Take(len).ToArray());
                start += len;
            }
        }


    }


}
