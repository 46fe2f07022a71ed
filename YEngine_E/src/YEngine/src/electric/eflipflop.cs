/*
 * Simulates six kinds of flip-flop inside the shared Circuit, chosen by model: plain SR, clocked
 * SR, clocked data, toggle, clocked JK, and a clock that toggles on every rising edge. The
 * constructor creates the grounded input pins and the grounded output sources, and getlead maps
 * one flat pin index onto both sets. Each Process call reads every input, updates the stored state
 * stat1 (often only on a rising edge found through lastclockstat), and drives the two outputs in
 * opposite states at 24 V and 0 V. The persistent-data methods save stat1, lastclockstat and every
 * pin in one fixed order.
 */
using System.Linq;
using SharpCircuit;

namespace YEngine.src.electric
{
    class eflipflop
    {
        // two dc voltage sources
        public ein[] _in; // in pins
        public DCVoltageSource[] _out; // out pins

        private int model, nin, nout;
        
        // instant state
        // 0 : [0] = 0V     [1] = 24V (default)
        // 1 : [0] = 24V    [1] = 0V
        private int stat1;
        /// <summary>
        /// Input level seen at the previous Process call, used to detect rising edges; in model 3
        /// it records whether both inputs were high instead.
        /// </summary>
        private int lastclockstat;

        // attach to ein entries
        public eflipflop(ref Circuit sim, int _model)
        {
            model = _model;
            // model sets how many input pins are created; every model has two outputs, and stat1
            // starts at 0 in each case.
            switch (model) // SR
            {
                case 0:
                    nin = 2;
                    nout = 2;
                    stat1 = 0;
                    break;
                case 1: // C SR
                    nin = 3;
                    nout = 2;
                    stat1 = 0;
                    lastclockstat = 0;
                    break;
                case 2: // CD SR
                    nin = 2;
                    nout = 2;
                    stat1 = 0;
                    lastclockstat = 0;
                    break;
                case 3: // C T
                    nin = 2;
                    nout = 2;
                    stat1 = 0;
                    lastclockstat = 0;
                    break;
                case 4: // C JK
                    nin = 3;
                    nout = 2;
                    stat1 = 0;
                    lastclockstat = 0;
                    break;
                case 5: // Clock D Q
                    nin = 1;
                    nout = 2;
                    stat1 = 0;
                    lastclockstat = 0;
                    break;
            }

            _in = new ein[nin];
            for (int i=0; i<nin; i++)
            {
                _in[i] = new ein(ref sim);
                // Each input has a 10000-ohm resistor to ground, and its leadIn is the pin given
                // out.
                _in[i].R.resistance = 10000;
                sim.Connect(_in[i].R.leadOut, sim.Create<Ground>().leadIn);
            }

            _out = new DCVoltageSource[nout];
            for (int i=0; i<nout; i++)
            {
                _out[i] = sim.Create<DCVoltageSource>();
                sim.Connect(_out[i].leadPos, sim.Create<Ground>().leadIn);
                // Both outputs start at 0 V; the first Process call sets them to opposite states.
                _out[i].maxVoltage = 0;
            }
        }//fin fonction new()

        // return pin leads
        public Circuit.Lead getlead(int pos)
        {
            // Inputs come first and outputs follow: in model 1, positions 0 to 2 are the inputs
            // and 3 and 4 are the outputs.
            if(pos<nin) return _in[pos].R.leadIn;
            return _out[pos-nin].leadNeg;
        }//fin fonction getlead()

        // do some math
        public void Process(double es)
        {
            for(int i=0; i<nin; i++) _in[i].Process(es);
            switch(model)
            {
                case 0: // S R
                    // Input 0 sets and input 1 resets; when both are high or both are low, stat1
                    // keeps its value.
                    if (_in[0].stat == 1 && _in[1].stat == 0) stat1 = 1;
                    if (_in[0].stat == 0 && _in[1].stat == 1) stat1 = 0;
                    if(stat1==1)
                    {
                        _out[0].maxVoltage = 24;
                        _out[1].maxVoltage = 0;
                    }
                    else
                    {
                        _out[0].maxVoltage = 0;
                        _out[1].maxVoltage = 24;
                    }
                    break;
                case 1: // BH SR
                    // Input 1 is the clock; inputs 0 (set) and 2 (reset) are read only on its
                    // rising edge, and lastclockstat is refreshed on every call.
                    if(_in[1].stat==1 && lastclockstat==0)
                    {
                        if (_in[0].stat == 1 && _in[2].stat == 0) stat1 = 1;
                        if (_in[0].stat == 0 && _in[2].stat == 1) stat1 = 0;
                    }
                    lastclockstat = _in[1].stat;
                    if(stat1==1)
                    {
                        _out[0].maxVoltage = 24;
                        _out[1].maxVoltage = 0;
                    }
                    else
                    {
                        _out[0].maxVoltage = 0;
                        _out[1].maxVoltage = 24;
                    }
                    break;
                case 2: // SR = Si = 1? => S=1 R=0. Si = 0? => S=0 R=1
                    if(_in[1].stat==1 && lastclockstat==0)
                    {
                        // Input 0 is copied into stat1 on each rising edge of input 1, so it works
                        // as a data flip-flop.
                        if (_in[0].stat == 1) stat1 = 1;
                        if (_in[0].stat == 0) stat1 = 0;
                    }
                    lastclockstat = _in[1].stat;
                    if(stat1==1)
                    {
                        _out[0].maxVoltage = 24;
                        _out[1].maxVoltage = 0;
                    }
                    else
                    {
                        _out[0].maxVoltage = 0;
                        _out[1].maxVoltage = 24;
                    }
                    break;
                case 3: // BH T
                    // One input high on its own sets or resets directly; the change to both inputs
                    // high flips stat1 once, and keeping both high does not flip it again.
                    if (_in[0].stat == 1 && _in[1].stat == 0) stat1 = 1;
                    if (_in[0].stat == 0 && _in[1].stat == 1) stat1 = 0;
                    if (_in[0].stat == 1 && _in[1].stat == 1 && lastclockstat == 0)
                    {
                        stat1 = (stat1 == 0) ? 1 : 0;
                    }
                    lastclockstat = (_in[0].stat == 1 && _in[1].stat == 1) ? 1 : 0;
                    if (stat1 == 1)
                    {
                        _out[0].maxVoltage = 24;
                        _out[1].maxVoltage = 0;
                    }
                    else
                    {
                        _out[0].maxVoltage = 0;
                        _out[1].maxVoltage = 24;
                    }
                    break;
                case 4: // BH JK
                    if (_in[1].stat == 1 && lastclockstat == 0)
                    {
                        // Input 0 acts as J and input 2 as K, both sampled on the rising edge of
                        // input 1; J and K both high flips the state.
                        if (_in[0].stat == 1 && _in[2].stat == 0) stat1 = 1;
                        if (_in[0].stat == 0 && _in[2].stat == 1) stat1 = 0;
                        if (_in[0].stat == 1 && _in[2].stat == 1)
                        {
                            stat1 = (stat1 == 0) ? 1 : 0;
                        }
                    }
                    lastclockstat = _in[1].stat;
                    if (stat1 == 1)
                    {
                        _out[0].maxVoltage = 24;
                        _out[1].maxVoltage = 0;
                    }
                    else
                    {
                        _out[0].maxVoltage = 0;
                        _out[1].maxVoltage = 24;
                    }
                    break;
                case 5: // PosEdge Clock D Q
                    // stat1 flips on every rising edge of input 0, so the output runs at half the
                    // input frequency: four rising edges give two full output cycles.
                    if(_in[0].stat==1 && lastclockstat==0)
                    {
                        stat1 = (stat1 == 0) ? 1 : 0;
                    }
                    lastclockstat = _in[0].stat;
                    if (stat1 == 1)
                    {
                        _out[0].maxVoltage = 24;
                        _out[1].maxVoltage = 0;
                    }
                    else
                    {
                        _out[0].maxVoltage = 0;
                        _out[1].maxVoltage = 24;
                    }
                    break;
            }
        }//fin fonction Process()

        public int getpersistentdatalength()
        {   
            // The 2 covers the stat1 and lastclockstat header; the total must match the length of
            // the getpersistentdata array.
            int s = 2;
            for(int i=0; i<nin; i++) s += _in[i].getpersistentdatalength();
            for(int i=0; i<nout; i++) s += _out[i].getpersistentdatalength();
            return s;
        }

        public double[] getpersistentdata()
        {
            double[] sd;
            sd = new double[2]; sd[0] = stat1; sd[1] = lastclockstat; // simple type

            for(int i=0; i<nin; i++) sd = sd.Concat(_in[i].getpersistentdata()).ToArray();
            for(int i=0; i<nout; i++) sd = sd.Concat(_out[i].getpersistentdata()).ToArray();

            return sd;
        }

        /// <summary>
        /// P must follow the layout of getpersistentdata: two header values, then each input, then
        /// each output, each sliced from the running offset a.
        /// </summary>
        public void setpersistentdata(double[] P)
        {
            stat1 = (int)P[0];
            lastclockstat = (int)P[1];
            int a = 2;
            int s;
            for(int i=0; i<nin; i++)
            {
                s = _in[i].getpersistentdatalength();
                _in[i].setpersistentdata(P.Skip(a).Take(s).ToArray()); // get input state
                a += s;
            }
            for(int i=0; i<nout; i++ )
            {
                s = _out[i].getpersistentdatalength();
                _out[i].setpersistentdata(P.Skip(a).Take(s).ToArray()); // get output state
                a += s;
            }
        }
    }
}
