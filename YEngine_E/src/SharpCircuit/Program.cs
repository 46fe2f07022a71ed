/*
 * Runs a circuit simulation server. A client sends commands over a named pipe; this process builds
 * SharpCircuit circuits from the element records it receives, advances them by measured elapsed
 * time, and replies with per-element currents, voltages and states. Incoming records become Y_ELM
 * entries. postcreation then folds zero-resistance links into neighbouring resistors, groups
 * entries by shared connection points, can drop groups without a source, and can give each group
 * its own Circuit, before addelm builds and wires the elements. The loop in Main handles one
 * command per pass, swaps in a rebuilt entry list while carrying over each element's persistent
 * state, steps every Circuit in parallel, and then calls each element's own Process. State is
 * shared through static fields and through locals of Main passed by reference, so the command
 * handler and the loop work on the same circuit array and lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SharpCircuit.src;
using YEngine;
using electric = YEngine.src.electric;

namespace SharpCircuit
{
    /// <summary>
    /// Everything here is static. Apart from the Parallel.For over circuits in Main, all of it runs
    /// on the single thread of Main's loop, which calls the command handler and the stepping code
    /// one after the other.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Number of entries that replacewires folded into a neighbouring resistor during the
        /// latest postcreation run; postcreation sets it back to zero before it starts.
        /// </summary>
        static int gnreplaced;
        /// <summary>
        /// Number of group members that postcreation marked deleted because their group holds no
        /// source; zeroed at the start of each postcreation run. Entries marked deleted only
        /// because the entry that absorbed them was deleted are not counted.
        /// </summary>
        static int gndeleted;
        /// <summary>
        /// Step length written at the end of every pass in Main where elapsed time is positive, and
        /// sent as a double in each iteration reply. After a single step in step mode it holds 1.0;
        /// while paused it holds the measured elapsed time.
        /// </summary>
        static double globales;
        /// <summary>
        /// Run mode, taken from the body of each iteration request. -1 advances only when
        /// simdoastep requests are pending, -10 multiplies the elapsed time by ten, 10 divides it
        /// by ten, and any other value steps at the measured rate.
        /// </summary>
        static int simmode;
        /// <summary>
        /// Pending single steps. simdoastep commands add one only while simmode is -1, and Main
        /// uses up one per stepped pass.
        /// </summary>
        static int simdoastep;
        /// <summary>
        /// Total simulated time, the running sum of every step length handed to the circuits.
        /// sendtograph stamps its samples with it and measures its per-column rate limit against
        /// it.
        /// </summary>
        public static double ges;
        /// <summary>
        /// Must be non-zero before sendtograph writes anything; while it is 0, sendtograph returns
        /// -2.
        /// </summary>
        public static int ygraphpipe = 0;

        /// <summary>
        /// Main calls this about every 100 ms and exits once the window whose handle came as the
        /// first argument no longer exists.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool IsWindow(UInt32 hwnd);

        /// <summary>
        /// Opens the server end of the command pipe under the given name. createincomingpipe
        /// returns this result, and Main exits with -1 when it is negative.
        /// </summary>
        [DllImport("pipecomdll3.dll")]
        public static extern int openpipeserver(string name);
        /// <summary>
        /// Closes the command pipe; the closesim command calls it through closeincomingpipe and
        /// then opens the pipe again.
        /// </summary>
        [DllImport("pipecomdll3.dll")]
        public static extern int closepipeserver();
        /// <summary>
        /// Sends len bytes back to the connected client; answer and the iteration reply both use
        /// it.
        /// </summary>
        [DllImport("pipecomdll3.dll")]
        public static extern int writepipeserver(UInt32 len, byte[] data);
        /// <summary>
        /// Number of bytes queued on the command pipe. processincomingcmds reads nothing until this
        /// exceeds the 8-byte header size.
        /// </summary>
        [DllImport("pipecomdll3.dll")]
        public static extern int leninpipeserver();
        /// <summary>
        /// Reads between minlen and maxlen bytes into data. Callers compare the return value with
        /// the requested length and drop the message on any other value.
        /// </summary>
        [DllImport("pipecomdll3.dll")]
        public static extern int readpipeserver(UInt32 minlen, UInt32 maxlen, byte[] data);

        /// <summary>
        /// Client-side calls to another process's pipe: sendtograph writes graph samples through
        /// writepipeclient, and the test helpers use the rest.
        /// </summary>
        [DllImport("pipecomdll3.dll")]
        public static extern int openpipeclient(string name);
        [DllImport("pipecomdll3.dll")]
        public static extern int closepipeclient();
        [DllImport("pipecomdll3.dll")]
        public static extern int writepipeclient(UInt32 len, byte[] data);
        [DllImport("pipecomdll3.dll")]
        public static extern int leninpipeclient();
        [DllImport("pipecomdll3.dll")]
        public static extern int readpipeclient(UInt32 minlen, UInt32 maxlen, byte[] data);

        /// <summary>
        /// Performance-counter reading taken at the previous pass. Main measures each step's
        /// elapsed ticks from it and moves it forward. A first-creation connectiondata resets it,
        /// so the time spent building is not counted as simulated time.
        /// </summary>
        static private Int64 AT;
        /// <summary>
        /// Fills lpPerformanceCount with the current high-resolution tick count; dividing a
        /// difference of two readings by the frequency below gives seconds.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out Int64 lpPerformanceCount);

        /// <summary>
        /// Ticks per second of the performance counter, read once in Main to turn tick differences
        /// into seconds.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out Int64 lpFrequency);

        /// <summary>
        /// A connection point given by grid coordinates. Two terminals with the same x and y belong
        /// to the same node. It serves as a dictionary key, so two points count as equal exactly
        /// when both fields match, by default struct equality.
        /// </summary>
        public struct Y_CON
        {
            /// <summary>
            /// Horizontal grid coordinate, read from the client as a signed 32-bit value.
            /// </summary>
            public int x;
            /// <summary>
            /// Vertical grid coordinate, read from the client as a signed 32-bit value.
            /// </summary>
            public int y;
        }

        /// <summary>
        /// One node of the circuit being built. It holds the lead first registered at the point,
        /// the indices of every entry touching the point, and the Circuit index of the first entry.
        /// </summary>
        public struct Y_CON2
        {
            /// <summary>
            /// Lead that each later terminal at this point is connected to. It is null for nodes
            /// made in the connections-only pass, where no element objects exist.
            /// </summary>
            public Circuit.Lead lead;
            /// <summary>
            /// Indices into the entry list, one per terminal registered here. An entry with two
            /// terminals on the same point therefore appears twice.
            /// </summary>
            public List<int> objs;
            /// <summary>
            /// Index in the Circuit array of the entry that first registered this point.
            /// postcreation creates its grounding resistor in that Circuit.
            /// </summary>
            public int res;
        }

        /// <summary>
        /// One element as described by the client, plus the bookkeeping that postcreation and
        /// addelm add. Its list index is the element's identity inside this process, and index 0 is
        /// the Ground entry made by resetengine. Because this is a struct, a change to a copy taken
        /// from a list has no effect until the copy is written back into the list.
        /// </summary>
        public struct Y_ELM
        {
            /// <summary>
            /// Simulated object built by addelm, cast back by kind in the command handler and in
            /// Main. It stays null until the build pass, and it also stays null for entries that
            /// are replaced or deleted and for y_emp models that build nothing.
            /// </summary>
            public object elm;
            /// <summary>
            /// Element kind, a yelmt value sent by the client. It selects the branch in addelm, the
            /// record layout in the iteration reply and the Process call in Main.
            /// </summary>
            public UInt32 type;
            /// <summary>
            /// Variant within the kind. The connectiondata handler copies it from one of the
            /// parameters, and which parameter depends on the kind; it is -1 for kinds that have no
            /// variant.
            /// </summary>
            public int model;
            /// <summary>
            /// Client value echoed in each reply record; changerecordstat uses it to find its
            /// target entry.
            /// </summary>
            public UInt32 userparam;
            /// <summary>
            /// Client identifier. changeval looks up entries by it, a y_contacteur finds its coil
            /// by it, and Main matches old and new entries across a rebuild by it. Main treats
            /// values with the top bit set as empty.
            /// </summary>
            public UInt32 unic;
            /// <summary>
            /// Connection points in terminal order. addelm maps each position to one specific lead
            /// of the element, so the order is part of the protocol with the client.
            /// </summary>
            public List<Y_CON> cons;
            /// <summary>
            /// Numeric parameters in the order the client sent them. The connectiondata handler
            /// checks their count per kind before the entry is stored.
            /// </summary>
            public double[] _params;
            
            /// <summary>
            /// When true, Main calls the element's Process after every stepped pass.
            /// </summary>
            public bool needprocess;
            /// <summary>
            /// Non-zero for entries that keep their connected group alive in postcreation. The
            /// handler sets it to 1 for y_dcsource, y_ac, y_in, y_ercodcs and y_emp entries.
            /// </summary>
            public int issource;
            /// <summary>
            /// Index of the resistor entry that absorbed this one in replacewires, or -1. Absorbed
            /// entries are not built, and a y_wire that was absorbed reports the absorbing entry's
            /// values instead.
            /// </summary>
            public int replacedby;
            /// <summary>
            /// True when this entry runs opposite to the entry that absorbed it. A wire reply then
            /// negates the current and swaps the two voltages, so the values read in this entry's
            /// own direction.
            /// </summary>
            public bool replaceinverted;
            /// <summary>
            /// Set by postcreation for members of a group without a source. addelm skips such
            /// entries, and replies send zeros for their values.
            /// </summary>
            public bool deleted;
            /// <summary>
            /// Index of the Circuit in the sim array that this entry is built in. It is 0 until
            /// postcreation assigns group indices, which it does only with
            /// zsimsetup.matrixfractione.
            /// </summary>
            public int res;
        }

        /// <summary>
        /// A set of entry indices joined through shared connection points, built node by node in
        /// postcreation.
        /// </summary>
        public struct Y_RES
        {
            public List<int> objs;
        }

        /// <summary>
        /// Simulated time of the last sample sent for each graph column. The array has eight
        /// entries, so colnum must be 0 to 7 or the index throws.
        /// </summary>
        private static double[] lastsendtographtime = new double[8];

        /// <summary>
        /// Sends one sample for a graph column, stamped with the current simulated time ges.
        /// Returns -1 when graphs are off in zsimsetup, -2 when there is no graph pipe, -3 when
        /// this column was sent less than 0.001 s of simulated time ago, and 0 after writing.
        /// </summary>
        public static int sendtograph(UInt32 colnum, double V, string name=null)
        {
            if (!zsimsetup.usegraph)
                return -1;
            if (ygraphpipe == 0)
                return -2;
            // Rate limit per column. With the previous sample at ges 2.0000, a call at 2.0004
            // returns -3 and a call at 2.0010 is sent. Because the array starts at zero, calls
            // before ges reaches 0.001 also return -3.
            if (ges - lastsendtographtime[colnum] < 0.001) return -3;

            if (name == null)
            {
                // 28-byte packet: message id, total length, column, the time as a double and the
                // value as a double, copied in that order at offsets 0, 4, 8, 12 and 20.
                byte[] p = new byte[8 * 3 + 4];
                Array.Copy(BitConverter.GetBytes(0x11111111U), 0, p, 0, 4);
                Array.Copy(BitConverter.GetBytes((UInt32)(p.Length)), 0, p, 4, 4);
                Array.Copy(BitConverter.GetBytes(colnum), 0, p, 8, 4);
                Array.Copy(BitConverter.GetBytes(ges), 0, p, 12, 8);
                Array.Copy(BitConverter.GetBytes(V), 0, p, 20, 8);
                writepipeclient((UInt32)(p.Length), p);
            }
            else
            {
                // Same layout followed by 256 bytes for the name, so the length field carries 284.
                // Name bytes that the name does not fill stay zero.
                byte[] p = new byte[8 * 3 + 4 + 256];
                Array.Copy(BitConverter.GetBytes(0x11111112U), 0, p, 0, 4);
                Array.Copy(BitConverter.GetBytes((UInt32)(p.Length)), 0, p, 4, 4);
                Array.Copy(BitConverter.GetBytes(colnum), 0, p, 8, 4);
                Array.Copy(BitConverter.GetBytes(ges), 0, p, 12, 8);
                Array.Copy(BitConverter.GetBytes(V), 0, p, 20, 8);
                // Each character is stored as one byte at offset 28 onward. The name must
                // therefore be at most 256 characters, and every character code must fit in a
                // byte; otherwise the array index or Convert.ToByte throws.
                for (int k = 0; k < name.Length; k++)
                    p[8 * 3 + 4 + k] = Convert.ToByte(name[k]);

                writepipeclient((UInt32)(p.Length), p);
            }
            // Recorded only after a write, so calls that were skipped do not push back the time at
            // which this column may next be sent.
            lastsendtographtime[colnum] = ges;
            return 0;
        }

        /// <summary>
        /// Count of command messages whose body was read in full, whatever their kind.
        /// </summary>
        static int dlgcount = 0;
        /// <summary>
        /// Count of iteration replies sent.
        /// </summary>
        static int dlgcountsendinfo = 0;


        /// <summary>
        /// Error code sent in the next iteration reply. It is cleared to 0 as soon as it has been
        /// copied into that reply.
        /// </summary>
        static int globalerror = 0;

        /// <summary>
        /// Subtracts half a unit of the last kept place before calling Math.Round, which moves
        /// values lying between two steps to the lower step. For example, Round(2.349, 2) rounds
        /// 2.344 to 2.34, and Round(2.351, 2) rounds 2.346 to 2.35.
        /// </summary>
        public static double Round(double val, int places)
        {
            // A negative number of places is rejected before Math.Pow would produce a larger
            // half-unit.
            if (places < 0) throw new ArgumentException("places");

            return Math.Round(val - 0.5 / Math.Pow(10, places), places);
        }

        /// <summary>
        /// Scales by 0.001 and divides by 60, so an input of 120 gives 0.002.
        /// </summary>
        static double lmtom3s(double lm)
        {
            return (lm * 0.001 / 60.0);
        }

        /// <summary>
        /// Window handle taken from the first argument, or UInt32.MaxValue when there is none. It
        /// chooses the pipe name, and when it is set, Main exits once that window is gone.
        /// </summary>
        static uint hwndcaller = UInt32.MaxValue;
        /// <summary>
        /// Sends a 16-byte reply made of four 32-bit fields: the reply command id, the total length
        /// 16, the value 1, and the result code. The code is 0 for success, and the handlers pass
        /// distinct negative codes for each rejected case.
        /// </summary>
        private static void answer(UInt32 acmd, int ret)
        {
            // The buffer holds exactly the four fields, so psz ends at 16 and the whole buffer is
            // sent.
            byte[] p = new byte[16];
            int psz = 0;
            pushuint(acmd, ref psz, ref p);
            pushuint(16, ref psz, ref p);
            pushuint(1, ref psz, ref p);
            pushint(ret, ref psz, ref p);
            writepipeserver((UInt32)(psz), p);
        }

        /// <summary>
        /// True when two connection points have both coordinates equal.
        /// </summary>
        private static bool samexy(Y_CON a, Y_CON b)
        {
            return (a.x == b.x && a.y == b.y);
        }

        /// <summary>
        /// Registers one terminal of entry index at point ycon. The first terminal to reach a point
        /// becomes the node. Each later terminal is connected to that node's lead in Circuit res,
        /// unless onlyconnections is set, and its index is then appended to the node's list. LEAD
        /// may be null in the connections-only pass, since no element exists then.
        /// </summary>
        private static void connectelm(ref Circuit[] sim, int res,ref Dictionary<Y_CON, Y_CON2> ycons, Y_CON ycon, int index, Circuit.Lead LEAD, bool onlyconnections)
        {
            Y_CON2 ycon2;
            // A miss means this is the first terminal at the point, and it creates the node in the
            // else branch.
            if (ycons.TryGetValue(ycon, out ycon2))
            {
                // Connecting each terminal to the node's first lead, rather than to one another,
                // joins every terminal at the point into one electrical node.
                if (!onlyconnections) sim[res].Connect(LEAD, ycon2.lead);
                // Y_CON2 is a value type, so the entry is read from the dictionary, its list
                // extended, and the copy written back.
                ycon2 = ycons[ycon]; ycon2.objs.Add(index); ycons[ycon] = ycon2;
            }
            else
            {
                // The new node remembers this entry's circuit; postcreation later adds the
                // grounding resistor for single-terminal nodes in that circuit.
                Y_CON2 ycon3 = new Y_CON2 { lead = LEAD, objs = new List<int> { index }, res = res};
                ycons.Add(ycon, ycon3);
            }
        }

        /// <summary>
        /// Builds one entry into Circuit sim[yelm.res] and registers its terminals in ycons. With
        /// onlyconnections set, it creates no objects and only records which entries touch which
        /// points; postcreation uses that record for grouping. The entry is passed by ref and gets
        /// its elm set, so the caller must write it back into the list afterwards.
        /// </summary>
        private static void addelm(ref Y_ELM yelm, int index,
            ref List<Y_ELM> yelms,ref Circuit[] sim,
            ref Dictionary<Y_CON, Y_CON2> ycons,
            ref List<Y_RES> yress, bool onlyconnections)
        {
            // Entries that are already built, absorbed by another resistor, or deleted are left
            // out. They get no object and are added to no node's list.
            if (yelm.elm != null) return;
            if (yelm.replacedby != -1) return;
            if (yelm.deleted) return;

            // Grows the circuit array to cover this entry's res and creates a fresh Circuit in
            // each new slot. For example, with one circuit and res 3, slots 1 to 3 are created.
            // Array.Resize keeps the circuits already there.
            if (sim.Length <= yelm.res)
            {
                int to = sim.Length;
                Array.Resize(ref sim, yelm.res + 1);
                for (int res = to; res <= yelm.res; res++) sim[res] = new Circuit();
            }

            // The branches share one pattern. Unless onlyconnections is set, each creates the
            // element and stores it in yelm.elm. Each then maps every connection position to a
            // lead and registers it, either through connectelm or through the same steps written
            // out inline.
            switch (yelm.type)
            {
                // Kinds not listed, including the Ground entry at index 0, are neither built nor
                // registered.
                default:
                    return;

                // ycon is declared in this section but also used by later case sections, because
                // the body of a switch is a single scope. Removing this declaration would break
                // those sections.
                case (UInt32)yelmt.y_dcsource:
                    DCVoltageSource elm0 = null;
                    if (!onlyconnections)
                    {
                        elm0 = sim[yelm.res].Create<DCVoltageSource>();
                        elm0.setname("DCV asi " + yelm.userparam.ToString() +
                                     " " + yelm._params[0].ToString() + " v");
                        // The first parameter is stored negated. changeval with ctldata 1 negates
                        // the value the same way, and the iteration reply negates the voltage
                        // delta back.
                        elm0.maxVoltage = -yelm._params[0];
                        yelm.elm = elm0;
                        // The negative lead goes to its own new ground, so the single connection
                        // point sits at the source voltage relative to ground.
                        sim[yelm.res].Connect(elm0.leadNeg, sim[yelm.res].Create<Ground>().leadIn);
                    }
                    // The positive lead is the source's one terminal, at position 0.
                    Y_CON2 ycon; if (ycons.TryGetValue(yelm.cons[0], out ycon))
                    {
                        if (!onlyconnections) sim[yelm.res].Connect(elm0.leadPos, ycon.lead);
                        // Same read-modify-write as in connectelm, because Y_CON2 is a value type.
                        ycon = ycons[yelm.cons[0]]; ycon.objs.Add(index); ycons[yelm.cons[0]] = ycon;
                    }
                    else
                    {
                        // elm0 is null in the connections-only pass, so the node then stores a
                        // null lead. The build pass starts from a new dictionary and records real
                        // leads.
                        Y_CON2 ycon3 = new Y_CON2 { lead = (elm0 == null ? null : elm0.leadPos), objs = new List<int> { index },res=yelm.res };
                        ycons.Add(yelm.cons[0], ycon3);
                    }
                    break;

                case (UInt32)yelmt.y_emp://econ
                    // Only model 5 builds anything. Other models break here with elm left null and
                    // no point registered, so they also belong to no group.
                    if (yelm.model == 5)
                    {
                        // The second parameter goes to the econ constructor.
                        int contactnumber = (int)yelm._params[1];

                        electric.econ elm16 = null;
                        if (!onlyconnections)
                        {
                            // The circuit slot is passed by ref to the constructor.
                            elm16 = new electric.econ(ref sim[yelm.res], yelm.userparam, yelm.model, contactnumber);
                            yelm.elm = elm16;
                        }
                        if (ycons.TryGetValue(yelm.cons[0], out ycon))
                        {
                            if (!onlyconnections) sim[yelm.res].Connect(elm16.leadIn(), ycon.lead);
                            ycon = ycons[yelm.cons[0]]; ycon.objs.Add(index); ycons[yelm.cons[0]] = ycon;
                        }
                        else
                        {
                            Y_CON2 ycon3 = new Y_CON2 { lead = (elm16 == null ? null : elm16.leadIn()), objs = new List<int> { index } , res = yelm.res};
                            ycons.Add(yelm.cons[0], ycon3);
                        }
                    }
                    break;

                // Built like the DC source, with one terminal and its other side grounded.
                case (UInt32)yelmt.y_ac:
                    ACVoltageSource elm1 = null;
                    if (!onlyconnections)
                    {
                        elm1 = sim[yelm.res].Create<ACVoltageSource>();
                        // Same negated voltage as the DC source. The frequency and phase shift
                        // come from the second and third parameters, the three values the handler
                        // requires for this kind.
                        elm1.maxVoltage = -yelm._params[0];
                        elm1.frequency = yelm._params[1];
                        elm1.phaseShift = yelm._params[2];
                        yelm.elm = elm1;
                        // Grounded on the negative side, like the DC source.
                        sim[yelm.res].Connect(elm1.leadNeg, sim[yelm.res].Create<Ground>().leadIn);
                    }
                    if (ycons.TryGetValue(yelm.cons[0], out ycon))
                    {
                        if (!onlyconnections) sim[yelm.res].Connect(elm1.leadPos, ycon.lead);
                        ycon = ycons[yelm.cons[0]]; ycon.objs.Add(index); ycons[yelm.cons[0]] = ycon;
                    }
                    else
                    {
                        Y_CON2 ycon3 = new Y_CON2 { lead = (elm1 == null ? null : elm1.leadPos), objs = new List<int> { index } , res=yelm.res};
                        ycons.Add(yelm.cons[0], ycon3);
                    }
                    break;

                // Two-terminal resistor. Its value is the first parameter, and changeval later
                // switches it between two fixed values.
                case (UInt32)yelmt.y_resistance:
                    {
                        Resistor elm2 = null;
                        if (!onlyconnections)
                        {
                            elm2 = sim[yelm.res].Create<Resistor>();
                            elm2.setname("R asi " + yelm.userparam.ToString());
                            elm2.resistance = yelm._params[0];
                            // An optional second parameter goes to extraref; the handler accepts
                            // either one or two parameters for this kind.
                            if (yelm._params.Length > 1)
                            { elm2.extraref = yelm._params[1]; }
                            yelm.elm = elm2;
                        }
                        // Position 0 maps to leadIn and position 1 to leadOut. This fixes the sign
                        // of the current reported for this entry and for wires folded into it.
                        for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect(conidx == 0 ? elm2.leadIn : elm2.leadOut, ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm2 == null ? null : (conidx == 0 ? elm2.leadIn : elm2.leadOut)), objs = new List<int> { index } , res=yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // Input point tied to ground through a large resistance inside an ein.
                case (UInt32)yelmt.y_in://R inf (inemp)
                    {
                        electric.ein elm10 = null;
                        if (!onlyconnections)
                        {
                            elm10 = new electric.ein(ref sim[yelm.res]);
                            elm10.R.setname("IN asi " + yelm.userparam.ToString());
                            // hcste.RINF_E divided by 1000, a fixed large resistance from the
                            // input to ground.
                            elm10.R.resistance = hcste.RINF_E / 1e3;
                            yelm.elm = elm10;
                        }
                        // Registered before the grounding step, so the node uses the ein's input
                        // lead. The other end of its resistor is grounded only when building.
                        connectelm(ref sim, yelm.res,ref ycons, yelm.cons[0], index, elm10 == null ? null : elm10.leadIn(), onlyconnections);
                        if (!onlyconnections)
                        {
                            sim[yelm.res].Connect(elm10.R.leadOut, sim[yelm.res].Create<Ground>().leadIn);
                        }
                    }
                    break;

                // Two-terminal link built as a very small resistance.
                case (UInt32)yelmt.y_wire:
                    {
                        Resistor elm3 = null;
                        if (!onlyconnections)
                        {
                            elm3 = sim[yelm.res].Create<Resistor>();
                            elm3.setname("WIRE asi objnum=" + yelm.userparam.ToString());
                            // Wires are built as resistors of hcste.REPSILON whatever the wire
                            // settings are. That is the same value replacewires looks for in
                            // y_resistance entries.
                            elm3.resistance = hcste.REPSILON;
                            yelm.elm = elm3;
                        }
                        for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect(conidx == 0 ? elm3.leadIn : elm3.leadOut, ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm3 == null ? null : (conidx == 0 ? elm3.leadIn : elm3.leadOut)), objs = new List<int> { index }, res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // Coil with one or two terminal pairs, depending on its model.
                case (UInt32)yelmt.y_coil:
                    {
                        electric.ecoil elm4 = null;
                        if (!onlyconnections)
                        {
                            // The constructor takes the third parameter, then the first (which is
                            // also the model), then the second, plus userparam.
                            elm4 = new electric.ecoil(sim[yelm.res], (int)yelm._params[2], (int)yelm._params[0], yelm._params[1], yelm.userparam);
                            yelm.elm = elm4;
                        }
                        for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                // Even positions are inputs and odd positions outputs of pair
                                // position/2: position 0 is leadIn(0), 1 is LeadOut(0), 2 is
                                // leadIn(1) and 3 is LeadOut(1). This matches the 2 or 4 points
                                // the handler accepts.
                                if (!onlyconnections) sim[yelm.res].Connect(((conidx & 1) == 0 ? elm4.leadIn(conidx / 2) : elm4.LeadOut(conidx / 2)), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm4 == null ? null : ((conidx & 1) == 0 ? elm4.leadIn(conidx / 2) : elm4.LeadOut(conidx / 2))), objs = new List<int> { index } , res=yelm.res};
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // Built as an ecoil with fixed constructor arguments, so its one parameter serves
                // only as the model.
                case (UInt32)yelmt.y_valdrv: //valdrv coil
                    {
                        electric.ecoil elm9 = null;
                        if (!onlyconnections)
                        {
                            elm9 = new electric.ecoil(sim[yelm.res], -1, 0, 0, yelm.userparam);
                            yelm.elm = elm9;
                        }
                        for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                // Position 0 is the input, and any other position goes to
                                // LeadOut(0); the handler accepts exactly two points.
                                if (!onlyconnections) sim[yelm.res].Connect((conidx == 0 ? elm9.leadIn(0) : elm9.LeadOut(0)), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm9 == null ? null : (conidx == 0 ? elm9.leadIn(0) : elm9.LeadOut(0))), objs = new List<int> { index }, res=yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // Built as an ein. Position 0 goes to its input here, and position 1 to its output
                // through connectelm below.
                case (UInt32)yelmt.y_lampe: //valdrv ein
                    {
                        electric.ein elm12 = null;
                        if (!onlyconnections)
                        {
                            elm12 = new electric.ein(ref sim[yelm.res]);
                            yelm.elm = elm12;
                        }
                        if (ycons.TryGetValue(yelm.cons[0], out ycon))
                        {
                            if (!onlyconnections) sim[yelm.res].Connect(elm12.leadIn(), ycon.lead);
                            ycon = ycons[yelm.cons[0]]; ycon.objs.Add(index); ycons[yelm.cons[0]] = ycon;
                        }
                        else
                        {
                            Y_CON2 ycon3 = new Y_CON2 { lead = (elm12 == null ? null : elm12.leadIn()), objs = new List<int> { index }, res=yelm.res};
                            ycons.Add(yelm.cons[0], ycon3);
                        }
                        // The output is registered after the input, so if both positions name the
                        // same point, the input lead becomes the node.
                        connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, elm12 == null ? null : elm12.leadOut(), onlyconnections);
                    }
                    break;

                // Contact that can be linked to a coil entry whose unic equals the first
                // parameter; a value of -1 means no coil.
                case (UInt32)yelmt.y_contacteur:
                    {
                        electric.ecoil stc = null;
                        // The parameter is a double truncated to int, then compared with the
                        // unsigned unic of each entry.
                        int coilnumber = (int)yelm._params[0];
                        if (coilnumber != -1)
                        {
                            // The search skips deleted entries and stops at the first match.
                            // Entries are built in index order, so the coil's elm is already set
                            // only when the coil has a lower index; otherwise null is passed to
                            // the contact.
                            for (int yel = 1; yel < yelms.Count; yel++)
                            {
                                if (yelms[yel].deleted) continue;
                                if (yelms[yel].unic == coilnumber)
                                {
                                    stc = (electric.ecoil)yelms[yel].elm;
                                    break;
                                }
                            }
                        }
                        // The remaining parameters by position: contact count, mode, closevolt and
                        // open1close2.
                        int cons = (int)yelm._params[1];
                        int mode = (int)yelm._params[2];
                        double closevolt = yelm._params[3];
                        int open1close2 = (int)yelm._params[4];
                        electric.econtact elm5 = null;
                        if (!onlyconnections)
                        {
                            elm5 = new electric.econtact(sim[yelm.res], stc, (uint)cons, mode, closevolt, open1close2, yelm.userparam);
                            yelm.elm = elm5;
                        }
                        // The mode picks the terminal layout and must agree with the point count
                        // the connectiondata handler checked for it.
                        switch (mode)
                        {
                            // Three points with the first one unused: position 1 is leadIn(0) and
                            // position 2 is LeadOut(0).
                            case 28:
                            case 29:
                            case 30:
                            case 31:
                            case 32:
                                connectelm(ref sim, yelm.res,ref ycons, yelm.cons[1], index, (elm5 == null ? null : elm5.leadIn(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm5 == null ? null : elm5.LeadOut(0)),onlyconnections);
                                break;
                            // Three points: position 0 is the shared input, and positions 1 and 2
                            // are the two outputs of a single contact.
                            case 12:
                            case 13:
                            case 24:
                            case 25:
                            case 43:
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[0], index, (elm5 == null ? null : elm5.leadIn(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm5 == null ? null : elm5.LeadOut(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm5 == null ? null : elm5.LeadOut(1)), onlyconnections);
                                break;
                            // Any other mode has one pair per contact. Contact c uses position 2c
                            // as input and 2c+1 as output, so with two contacts, position 2 is
                            // leadIn(1) and position 3 is LeadOut(1).
                            default:
                                for (int conidx = 0; conidx < cons; conidx++)
                                {
                                    for (int cc = 0; cc < 2; cc++)
                                    {
                                        if (ycons.TryGetValue(yelm.cons[cc + conidx * 2], out ycon))
                                        {
                                            if (!onlyconnections) sim[yelm.res].Connect(cc == 0 ? elm5.leadIn(conidx) : elm5.LeadOut(conidx), ycon.lead);
                                            ycon = ycons[yelm.cons[cc + conidx * 2]]; ycon.objs.Add(index); ycons[yelm.cons[cc + conidx * 2]] = ycon;
                                        }
                                        else
                                        {
                                            Y_CON2 ycon3 = new Y_CON2 { lead = (elm5 == null ? null : (cc == 0 ? elm5.leadIn(conidx) : elm5.LeadOut(conidx))), objs = new List<int> { index }, res = yelm.res };
                                            ycons.Add(yelm.cons[cc + conidx * 2], ycon3);
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    break;

                // Sensor whose first parameter selects the mode.
                case (UInt32)yelmt.y_sensor:
                    {
                        int mode = (int)yelm._params[0];
                        electric.esensor elm21 = null;
                        if (!onlyconnections)
                        {
                            elm21 = new electric.esensor(sim[yelm.res], mode);
                            yelm.elm = elm21;
                        }
                        // Only mode 2 is wired, with three points: one input and two outputs.
                        // Other modes get an element but no registered points, so they belong to
                        // no group.
                        if (mode == 2)
                        {
                            connectelm(ref sim, yelm.res,ref ycons, yelm.cons[0], index, (elm21 == null ? null : elm21.leadIn(0)), onlyconnections);
                            connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm21 == null ? null : elm21.LeadOut(0)), onlyconnections);
                            connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm21 == null ? null : elm21.LeadOut(1)), onlyconnections);
                        }
                    }
                    break;

                // Element with several layouts chosen by the second parameter.
                case (UInt32)yelmt.y_microsc:
                    {
                        // The first parameter is the contact count and the second selects the
                        // layout.
                        int ncontacts = (int)yelm._params[0];
                        int cnt = (int)yelm._params[1];
                        electric.emiscelec elm7 = null;
                        if (!onlyconnections)
                        {
                            // Layouts 4 and 5 pass four more parameters to the constructor,
                            // matching the six parameters the handler requires for them. The other
                            // layouts pass zeros.
                            if (cnt == 4 || cnt == 5)
                                elm7 = new electric.emiscelec(sim[yelm.res], cnt, (uint)ncontacts, yelm._params[2], yelm._params[3], yelm._params[4], yelm._params[5]);
                            else
                                elm7 = new electric.emiscelec(sim[yelm.res], cnt, (uint)ncontacts, 0, 0, 0, 0);
                            yelm.elm = elm7;
                        }
                        // Layouts without a case are built but register no points.
                        switch (cnt)
                        {
                            default: break;

                            // Five points, mapped to output leads 0 to 4.
                            case 10: //tri
                                connectelm(ref sim, yelm.res,ref ycons, yelm.cons[0], index, (elm7 == null ? null : elm7.LeadOut(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm7 == null ? null : elm7.LeadOut(1)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm7 == null ? null : elm7.LeadOut(2)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[3], index, (elm7 == null ? null : elm7.LeadOut(3)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[4], index, (elm7 == null ? null : elm7.LeadOut(4)), onlyconnections);
                                break;

                            // Two-in, two-out layout with a ratio taken from its parameters.
                            case 2:
                                if (elm7 != null)
                                {
                                    // The ratio is the fourth parameter over the third, or 1 when
                                    // the third is zero to avoid dividing by zero. For example,
                                    // 230 and 12 give about 0.052.
                                    if (yelm._params[2] == 0)
                                        elm7.transfratio = 1;
                                    else
                                        elm7.transfratio = yelm._params[3] / yelm._params[2];
                                }
                                // Two inputs, then two outputs.
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[0], index, (elm7 == null ? null : elm7.leadIn(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm7 == null ? null : elm7.leadIn(1)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm7 == null ? null : elm7.LeadOut(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[3], index, (elm7 == null ? null : elm7.LeadOut(1)), onlyconnections);
                                break;

                            // Same ratio rule and terminal order as layout 2.
                            case 3:
                                if (elm7 != null)
                                {
                                    if (yelm._params[2] == 0)
                                        elm7.transfratio = 1;
                                    else
                                        elm7.transfratio = yelm._params[3] / yelm._params[2];
                                }
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[0], index, (elm7 == null ? null : elm7.leadIn(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm7 == null ? null : elm7.leadIn(1)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm7 == null ? null : elm7.LeadOut(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[3], index, (elm7 == null ? null : elm7.LeadOut(1)), onlyconnections);
                                break;

                            // Each position maps to getlead of the same index. The handler
                            // requires 8 points for this layout and 6 for layout 5.
                            case 4:
                                for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                                {
                                    if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                                    {
                                        if (!onlyconnections) sim[yelm.res].Connect(elm7.getlead(conidx), ycon.lead);
                                        ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                                    }
                                    else
                                    {
                                        Y_CON2 ycon3 = new Y_CON2 { lead = (elm7 == null ? null : elm7.getlead(conidx)), objs = new List<int> { index } , res=yelm.res};
                                        ycons.Add(yelm.cons[conidx], ycon3);
                                    }
                                }
                                break;

                            case 5:
                                for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                                {
                                    if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                                    {
                                        if (!onlyconnections) sim[yelm.res].Connect(elm7.getlead(conidx), ycon.lead);
                                        ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                                    }
                                    else
                                    {
                                        Y_CON2 ycon3 = new Y_CON2 { lead = (elm7 == null ? null : elm7.getlead(conidx)), objs = new List<int> { index } , res=yelm.res };
                                        ycons.Add(yelm.cons[conidx], ycon3);
                                    }
                                }
                                break;

                            // Pair layout like the contact default: position 2c is the input and
                            // 2c+1 the output of contact c, for ncontacts pairs.
                            case 0:
                            case 1:
                            case 6:
                            case 7:
                            case 8:
                            case 9:
                                for (int conidx = 0; conidx < ncontacts; conidx++)
                                {
                                    for (int cc = 0; cc < 2; cc++)
                                    {
                                        if (ycons.TryGetValue(yelm.cons[cc + conidx * 2], out ycon))
                                        {
                                            if (!onlyconnections) sim[yelm.res].Connect((cc == 0 ? elm7.leadIn(conidx) : elm7.LeadOut(conidx)), ycon.lead);
                                            ycon = ycons[yelm.cons[cc + conidx * 2]]; ycon.objs.Add(index); ycons[yelm.cons[cc + conidx * 2]] = ycon;
                                        }
                                        else
                                        {
                                            Y_CON2 ycon3 = new Y_CON2 { lead = (elm7 == null ? null : (cc == 0 ? elm7.leadIn(conidx) : elm7.LeadOut(conidx))), objs = new List<int> { index } , res=yelm.res};
                                            ycons.Add(yelm.cons[cc + conidx * 2], ycon3);
                                        }
                                    }
                                }

                                break;
                        }
                    }
                    break;

                // Element whose first parameter selects the terminal layout.
                case (UInt32)yelmt.y_mot:
                    {
                        int cnt = (int)yelm._params[0];
                        electric.emot elm8 = null;
                        if (!onlyconnections)
                        {
                            // The layout value is passed to the constructor.
                            elm8 = new electric.emot(sim[yelm.res], cnt);// servoertype
                            yelm.elm = elm8;
                        }
                        switch (cnt)
                        {
                            default: break;
                            // Three input leads. The second and third parameters set seuilmini and
                            // seuil, which the handler requires for every layout.
                            case 0:
                            case 6:
                                if (elm8 != null)
                                {
                                    elm8.seuilmini = yelm._params[1];
                                    elm8.seuil = yelm._params[2];
                                }
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[0], index, (elm8 == null ? null : elm8.leadIn(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm8 == null ? null : elm8.leadIn(1)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm8 == null ? null : elm8.leadIn(2)), onlyconnections);
                                break;

                            // Six input leads with the same two threshold parameters.
                            case 2:
                                if (elm8 != null)
                                {
                                    elm8.seuilmini = yelm._params[1];
                                    elm8.seuil = yelm._params[2];
                                }
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[0], index, (elm8 == null ? null : elm8.leadIn(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm8 == null ? null : elm8.leadIn(1)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm8 == null ? null : elm8.leadIn(2)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[3], index, (elm8 == null ? null : elm8.leadIn(3)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[4], index, (elm8 == null ? null : elm8.leadIn(4)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[5], index, (elm8 == null ? null : elm8.leadIn(5)), onlyconnections);
                                break;

                            // One input and one output.
                            case 1:
                            case 3:
                            case 4:
                            case 5:
                                if (elm8 != null)
                                {
                                    elm8.seuilmini = yelm._params[1];
                                    elm8.seuil = yelm._params[2];
                                }
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[0], index, (elm8 == null ? null : elm8.leadIn(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm8 == null ? null : elm8.LeadOut(0)), onlyconnections);
                                break;
                        }
                    }
                    break;

                // Element whose first parameter selects the layout and whose second parameter goes
                // to the constructor as pred.
                case (UInt32)yelmt.y_cpt://cpt
                    {
                        int cnt = (int)yelm._params[0];
                        uint pred = (uint)yelm._params[1];
                        electric.ecpt elm11 = null;
                        if (!onlyconnections)
                        {
                            elm11 = new electric.ecpt(ref sim[yelm.res], cnt, pred, yelm.userparam);
                            yelm.elm = elm11;
                        }
                        switch (cnt)
                        {
                            default: break;

                            // Six points: two inputs, then four outputs.
                            case 0: //plen
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[0], index, (elm11 == null ? null : elm11.leadIn(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm11 == null ? null : elm11.leadIn(1)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm11 == null ? null : elm11.leadOut(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[3], index, (elm11 == null ? null : elm11.leadOut(1)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[4], index, (elm11 == null ? null : elm11.leadOut(2)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[5], index, (elm11 == null ? null : elm11.leadOut(3)), onlyconnections);
                                break;

                            // Three points with the inputs in reverse order: position 0 is
                            // leadIn(1) and position 1 is leadIn(0).
                            case 1://tp
                            case 2://td
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[0], index, (elm11 == null ? null : elm11.leadIn(1)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm11 == null ? null : elm11.leadIn(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm11 == null ? null : elm11.leadOut(0)), onlyconnections);
                                break;

                            // Four points, with the inputs reversed as in layouts 1 and 2,
                            // followed by two outputs.
                            case 3://rf
                            case 4://rtf
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[0], index, (elm11 == null ? null : elm11.leadIn(1)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[1], index, (elm11 == null ? null : elm11.leadIn(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[2], index, (elm11 == null ? null : elm11.leadOut(0)), onlyconnections);
                                connectelm(ref sim, yelm.res, ref ycons, yelm.cons[3], index, (elm11 == null ? null : elm11.leadOut(1)), onlyconnections);
                                break;
                        }
                    }
                    break;

                // Every position maps to getlead of the same index. The handler has already
                // checked the count against the model.
                case (UInt32)yelmt.y_flipflop:
                    {
                        int cnt = (int)yelm._params[0];
                        electric.eflipflop elm18 = null;
                        if (!onlyconnections)
                        {
                            elm18 = new electric.eflipflop(ref sim[yelm.res], cnt);
                            yelm.elm = elm18;
                        }
                        for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect(elm18.getlead(conidx), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm18 == null ? null : elm18.getlead(conidx)), objs = new List<int> { index }, res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // The layout comes from the first parameter and the size from the second; the
                // handler checks that the point count matches both.
                case (UInt32)yelmt.y_logic:
                    {
                        int cnt = (int)yelm._params[0];
                        electric.elogic elm20 = null;
                        if (!onlyconnections)
                        {
                            elm20 = new electric.elogic(ref sim[yelm.res], cnt,(int)yelm._params[1]);
                            yelm.elm = elm20;
                        }
                        for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect(elm20.getlead(conidx), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm20 == null ? null : elm20.getlead(conidx)), objs = new List<int> { index }, res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // Element whose every position maps to getlead of the same index.
                case (UInt32)yelmt.y_horloge:
                    {
                        int cnt = (int)yelm._params[0];
                        electric.ehorloge elm19 = null;
                        if (!onlyconnections)
                        {
                            // The second parameter is passed twice, once as a double and once
                            // truncated to uint.
                            elm19 = new electric.ehorloge(ref sim[yelm.res], cnt, yelm._params[1], (uint)yelm._params[1]);
                            yelm.elm = elm19;
                        }
                        for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect(elm19.getlead(conidx), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm19 == null ? null : elm19.getlead(conidx)), objs = new List<int> { index }, res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // Position 0 goes to leadin and position 1 to leadout; the first parameter is
                // passed as an int and the second as a double.
                case (UInt32)yelmt.y_out: //ON/OFF Output
                    {
                        electric.eout elm6 = null;
                        if (!onlyconnections)
                        {
                            elm6 = new electric.eout(sim[yelm.res], (int)yelm._params[0], yelm._params[1]);
                            yelm.elm = elm6;
                        }
                        for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect((conidx == 0 ? elm6.leadin() : elm6.leadout()), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm6 == null ? null : (conidx == 0 ? elm6.leadin() : elm6.leadout())), objs = new List<int> { index } , res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // Diode with one or two terminal pairs, depending on its model.
                case (UInt32)yelmt.y_diode: //Diode
                    {
                        electric.ediode elm13 = null;
                        if (!onlyconnections)
                        {
                            elm13 = new electric.ediode(sim[yelm.res], (int)yelm._params[0]);
                            yelm.elm = elm13;
                        }
                        for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                // Same even/odd mapping as the coil. Model 1 has two pairs on four
                                // points, and other models have one pair.
                                if (!onlyconnections) sim[yelm.res].Connect(((conidx & 1) == 0 ? elm13.leadin(conidx / 2) : elm13.leadout(conidx / 2)), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm13 == null ? null : ((conidx & 1) == 0 ? elm13.leadin(conidx / 2) : elm13.leadout(conidx / 2))), objs = new List<int> { index } , res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // Every point maps to the output lead of the same index.
                case (UInt32)yelmt.y_ercodcs: //ercodcs
                    {
                        electric.ercodcs elm14 = null;
                        if (!onlyconnections)
                        {
                            elm14 = new electric.ercodcs(ref sim[yelm.res], (int)yelm._params[0], (UInt32)yelm._params[1]);
                            yelm.elm = elm14;
                        }
                        for (int conidx = 0; conidx < yelm.cons.Count; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect(elm14.leadOut(conidx), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm14 == null ? null : elm14.leadOut(conidx)), objs = new List<int> { index }, res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // Element whose first parameter is both its model and its constructor argument.
                case (UInt32)yelmt.y_detect:
                    {
                        electric.edetect elm17 = null;
                        if (!onlyconnections)
                        {
                            elm17 = new electric.edetect(ref sim[yelm.res], (int)yelm._params[0]);
                            yelm.elm = elm17;
                        }
                        // Models 0, 1, 8 and 9 register only the first three of the four points
                        // the handler requires; other models register all of them.
                        int nbrcons = yelm.cons.Count;
                        switch (yelm.model)
                        {
                            case 0:
                            case 1:
                                nbrcons = 3;
                                break;
                            case 8:
                            case 9:
                                nbrcons = 3;
                                break;
                        }

                        for (int conidx = 0; conidx < nbrcons; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect(elm17.leadOut(conidx), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm17 == null ? null : elm17.leadOut(conidx)), objs = new List<int> { index }, res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;

                // Twelve-point element whose points map to inputs and outputs in three ranges.
                case (UInt32)yelmt.y_ecomp4bits://ecomp4bits
                    {
                        electric.ecomp4bits elm15 = null;
                        if (!onlyconnections)
                        {
                            elm15 = new electric.ecomp4bits(ref sim[yelm.res], (int)yelm._params[0]);
                            yelm.elm = elm15;
                        }
                        // Points 0 to 7 go to inputs 0 to 7, points 8 to 10 go to outputs 0 to 2,
                        // and point 11 goes to leadIn(11).
                        int conidx = 0;
                        for (; conidx < 8; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect(elm15.leadIn(conidx), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm15 == null ? null : elm15.leadIn(conidx)), objs = new List<int> { index }, res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                        conidx = 8;
                        for (; conidx < 11; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect(elm15.leadOut(conidx - 8), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm15 == null ? null : elm15.leadOut(conidx - 8)), objs = new List<int> { index }, res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                        conidx = 11;
                        for (; conidx < 12; conidx++)
                        {
                            if (ycons.TryGetValue(yelm.cons[conidx], out ycon))
                            {
                                if (!onlyconnections) sim[yelm.res].Connect(elm15.leadIn(conidx), ycon.lead);
                                ycon = ycons[yelm.cons[conidx]]; ycon.objs.Add(index); ycons[yelm.cons[conidx]] = ycon;
                            }
                            else
                            {
                                Y_CON2 ycon3 = new Y_CON2 { lead = (elm15 == null ? null : elm15.leadIn(conidx)), objs = new List<int> { index }, res = yelm.res };
                                ycons.Add(yelm.cons[conidx], ycon3);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Starts an empty simulation: one Circuit, empty entry and group lists, an empty node
        /// dictionary, and a Ground entry at index 0 so that entries from the client begin at index
        /// 1.
        /// </summary>
        private static void resetengine(ref Circuit[] sim,
            ref List<Y_ELM> yelms, ref Dictionary<Y_CON, Y_CON2> ycons,
            ref List<Y_RES> yress)
        {
            // Replaces the caller's array. The previous circuits are no longer referenced from
            // this code once the caller's lists are replaced as well.
            sim = new Circuit[] { new Circuit() };
            yelms = new List<Y_ELM>();
            yress = new List<Y_RES>();
            // Placeholder entry. Loops over entries start at 1 to skip it, its unic of
            // UInt32.MaxValue has the top bit set, and its needprocess is false, so Main never
            // processes it.
            Y_ELM yelm;
            yelm.elm = sim[0].Create<Ground>();
            yelm._params = new double[0];
            yelm.type = 1;
            yelm.cons = new List<Y_CON>();
            yelm.userparam = UInt32.MaxValue;
            yelm.needprocess = false;
            yelm.issource = 0;
            yelm.deleted = false;
            yelm.replacedby = -1;
            yelm.replaceinverted = false;
            yelm.unic = UInt32.MaxValue;
            yelm.model = -1;
            yelm.res = 0;
            yelms.Add(yelm);
            ycons = new Dictionary<Y_CON, Y_CON2>();
        }

        /// <summary>
        /// Folds zero-resistance links into a neighbouring resistor. A candidate is a y_resistance
        /// of exactly hcste.REPSILON, or a y_wire when zsimsetup.wireisresistore is set. When one
        /// end of a candidate is touched by exactly one other entry and that entry is a resistor,
        /// the neighbour absorbs the candidate, and its end moves to the candidate's far end. The
        /// whole scan restarts after each fold and ends after a pass with no fold.
        /// </summary>
        static void replacewires(ref Circuit[] sim,
            ref List<Y_ELM> yelms, ref Dictionary<Y_CON, Y_CON2> ycons,
            ref List<Y_RES> yress, bool onlygetconnections)
        {
            bool restartrearrange;
            // Every fold changes connection points, so after one fold the scan starts again from
            // the first entry.
            do
            {
                restartrearrange = false;

                // Index 0 is the Ground placeholder and is never examined.
                for (int yel = 1; yel < yelms.Count; yel++)
                {
                    Y_ELM yelm0 = yelms[yel];
                    if (yelm0.replacedby != -1) continue;
                    if (yelm0.deleted) continue;
                    // Candidates are y_resistance entries whose value equals hcste.REPSILON
                    // exactly, or y_wire entries when wire-as-resistor is on.
                    if (!(yelm0.type == (uint)yelmt.y_resistance && yelm0._params[0] == hcste.REPSILON)
                        && !(yelm0.type == (uint)yelmt.y_wire && zsimsetup.wireisresistore))
                        continue;

                    // yel00 and yel01 hold the one entry touching the first end and the second end
                    // respectively. -1 means no entry touches that end, and int.MaxValue means
                    // more than one does; such a point is a junction and is left alone.
                    int yel00 = -1;
                    int yel01 = -1;
                    for (int yel1 = 1; yel1 < yelms.Count; yel1++)
                    {
                        if (yel == yel1) continue;
                        Y_ELM yelm1 = yelms[yel1];
                        // Entries already absorbed are ignored, but deleted entries still count as
                        // neighbours.
                        if (yelm1.replacedby != -1) continue;
                        {
                            int cs; bool trouve = false;
                            for (cs = 0; cs < yelm1.cons.Count; cs++)
                            {
                                if (samexy(yelm0.cons[0], yelm1.cons[cs]))
                                { trouve = true; break; }
                            }
                            if (trouve)
                            {
                                // A second entry at the same point marks it as a junction, and
                                // that end cannot be folded.
                                if (yel00 >= 0)
                                { yel00 = int.MaxValue; }
                                else
                                {
                                    yel00 = yel1;
                                }
                            }
                        }
                        {
                            int cs; bool trouve = false;
                            for (cs = 0; cs < yelm1.cons.Count; cs++)
                            {
                                if (samexy(yelm0.cons[1], yelm1.cons[cs]))
                                { trouve = true; break; }
                            }
                            if (trouve)
                            {
                                if (yel01 >= 0)
                                { yel01 = int.MaxValue; }
                                else
                                {
                                    yel01 = yel1;
                                }

                            }
                        }
                    }

                    // Only a single neighbour that is itself a resistor, or a wire while
                    // wire-as-resistor is on, can absorb the link. The neighbour's own value is
                    // not checked.
                    if (yel00 >= 0 && yel00 != int.MaxValue)
                    {
                        Y_ELM yelm2 = yelms[yel00];
                        if (yelm2.type == (uint)yelmt.y_resistance
                            || (yelm2.type == (uint)yelmt.y_wire && zsimsetup.wireisresistore))
                        {
                            // The neighbour's first end meets the link's first end, so the two run
                            // opposite ways. The neighbour's first end moves to the link's far
                            // end, and the link is marked inverted. For example, link (1,0)-(0,0)
                            // and resistor (1,0)-(2,0) leave a resistor (0,0)-(2,0), and the link
                            // reports it with its current negated.
                            if (samexy(yelm0.cons[0], yelm2.cons[0]))
                            {
                                yelm2.cons[0] = yelm0.cons[1];
                                gnreplaced++;
                                yelm0.replacedby = yel00;
                                yelm0.replaceinverted = true;

                                // Entries this link had absorbed are redirected to the neighbour,
                                // with their direction flipped because this link runs opposite to
                                // it.
                                for (int yel2 = 1; yel2 < yelms.Count; yel2++)
                                {
                                    Y_ELM yelm3 = yelms[yel2];
                                    if (yelm3.replacedby == yel)
                                    {
                                        yelm3.replacedby = yel00;
                                        yelm3.replaceinverted = !yelm3.replaceinverted;
                                        yelms[yel2] = yelm3;
                                    }
                                }
                                // Both structs are written back because they are copies. The cons
                                // lists are shared references, so the moved end is already visible
                                // through either copy.
                                yelms[yel00] = yelm2;
                                yelms[yel] = yelm0;

                                restartrearrange = true;
                                // Leaves the entry loop, and the do-while then rescans from the
                                // start.
                                break;
                            }
                            // The neighbour's second end meets the link's first end, so the two
                            // run the same way. Its second end moves to the link's far end, the
                            // link is not inverted, and absorbed entries keep their direction.
                            if (samexy(yelm0.cons[0], yelm2.cons[1]))
                            {
                                yelm2.cons[1] = yelm0.cons[1];
                                gnreplaced++;
                                yelm0.replacedby = yel00;
            
                                for (int yel2 = 1; yel2 < yelms.Count; yel2++)
                                {
                                    Y_ELM yelm3 = yelms[yel2];
                                    if (yelm3.replacedby == yel)
                                    {
                                        yelm3.replacedby = yel00;
                                        yelms[yel2] = yelm3;
                                    }
                                }
                                yelms[yel00] = yelm2;
                                yelms[yel] = yelm0;

                                restartrearrange = true;
                                break;
                            }
                        }
                    }
                    // Same handling for the link's second end. Meeting the neighbour's first end
                    // keeps the direction; meeting its second end inverts it. For example, wire
                    // (0,0)-(1,0) and resistor (1,0)-(2,0) become a resistor (0,0)-(2,0) that the
                    // wire reports as it is.
                    if (yel01 >= 0 && yel01 != int.MaxValue)
                    {
                        Y_ELM yelm2 = yelms[yel01];
                        if (yelm2.type == (uint)yelmt.y_resistance
                            || (yelm2.type == (uint)yelmt.y_wire && zsimsetup.wireisresistore))
                        {
                            if (samexy(yelm0.cons[1], yelm2.cons[0]))
                            {
                                yelm2.cons[0] = yelm0.cons[0];
                                yelm0.replacedby = yel01;
                                gnreplaced++;
                                for (int yel2 = 1; yel2 < yelms.Count; yel2++)
                                {
                                    Y_ELM yelm3 = yelms[yel2];
                                    if (yelm3.replacedby == yel)
                                    {
                                        yelm3.replacedby = yel01;
                                        yelms[yel2] = yelm3;
                                    }
                                }
                                yelms[yel01] = yelm2;
                                yelms[yel] = yelm0;

                                restartrearrange = true;
                                break;
                            }
                            // Facing ends, so the link and every entry it had absorbed change
                            // direction relative to the neighbour.
                            if (samexy(yelm0.cons[1], yelm2.cons[1]))
                            {
                                yelm2.cons[1] = yelm0.cons[0];
                                yelm0.replacedby = yel01;
                                gnreplaced++;
                                yelm0.replaceinverted = true;
                                for (int yel2 = 1; yel2 < yelms.Count; yel2++)
                                {
                                    Y_ELM yelm3 = yelms[yel2];
                                    if (yelm3.replacedby == yel)
                                    {
                                        yelm3.replacedby = yel01;
                                        yelm3.replaceinverted = !yelm3.replaceinverted;
                                        yelms[yel2] = yelm3;
                                    }
                                }
                                yelms[yel01] = yelm2;
                                yelms[yel] = yelm0;

                                restartrearrange = true;
                                break;
                            }
                        }
                    }
                }
            } while (restartrearrange);
        }

        /// <summary>
        /// Prepares the entry list and builds the circuits. A connections-only pass of addelm fills
        /// ycons, and nodes are then merged into connected groups. Groups without a source can be
        /// deleted, and each group can get its own Circuit. Finally ycons is rebuilt by the real
        /// build pass, and single-terminal nodes are tied to ground through a large resistor. The
        /// order matters: res and deleted must be final before the build pass reads them.
        /// </summary>
        private static void postcreation(ref Circuit[] sim,
            ref List<Y_ELM> yelms, ref Dictionary<Y_CON, Y_CON2> ycons,
            ref List<Y_RES> yress)
        {
            // Counters cover this run only.
            gndeleted = 0;
            gnreplaced = 0;
            // With this option, links are folded first, so the grouping below already sees the
            // merged resistors.
            if (zsimsetup.preoptimizereplacewires)
                replacewires(ref sim, ref yelms, ref ycons, ref yress, true);
            // No element objects are made here; the pass only records which entries touch which
            // points.
            for (int yel = 1; yel < yelms.Count; yel++)
            {
                Y_ELM yelm = yelms[yel];
                addelm(ref yelm, yel, ref yelms, ref sim, ref ycons, ref yress, true);
                // Written back because addelm received a copy by ref.
                yelms[yel] = yelm;
            }

            // Nodes are merged into groups one at a time. For each node, the groups already
            // holding any of its entries are found; then a new group is made, one group is
            // extended, or several groups are merged.
            List<Y_CON2> ycon2 = ycons.Values.ToList();
            int starttick = Environment.TickCount;
            for (int ycn = 0; ycn < ycon2.Count; ycn++)
            {
                // Indices of the groups that already contain an entry of this node, without
                // duplicates.
                List<int> ydms = new List<int>();
                int ycno = ycon2[ycn].objs.Count;
                for (int ycnoi = 0; ycnoi < ycno; ycnoi++)
                {
                    int yres = 0;
                    // Linear search through every group for the entry; it stops at the first group
                    // that holds it.
                    for (; yres < yress.Count; yres++)
                    {
                        if (yress[yres].objs.Contains(ycon2[ycn].objs[ycnoi])) break;
                    }
                    if (yres < yress.Count)
                        if (!ydms.Contains(yres)) ydms.Add(yres);
                }
                // No entry of this node is grouped yet, so its entries form a new group.
                if (ydms.Count == 0)
                {
                    Y_RES yree;
                    yree.objs = new List<int>();
                    for (int ycnoi = 0; ycnoi < ycno; ycnoi++)
                    {
                        yree.objs.Add(ycon2[ycn].objs[ycnoi]);
                    }
                    yress.Add(yree);
                }
                else if (ydms.Count == 1)
                {
                    // One group holds some of them, and the others are added if absent.
                    for (int ycnoi = 0; ycnoi < ycno; ycnoi++)
                    {
                        if (!yress[ydms[0]].objs.Contains(ycon2[ycn].objs[ycnoi]))
                            yress[ydms[0]].objs.Add(ycon2[ycn].objs[ycnoi]);
                    }
                }
                else if (ydms.Count > 1)
                {
                    // Several groups are involved. The members of each later group are appended to
                    // the first group found, then this node's entries are added, and the later
                    // groups are removed. For example, node entries 3 and 5, with 3 in group 0 and
                    // 5 in group 2, leave a single group 0 holding both groups' members.
                    for (int kj = ydms.Count - 1; kj > 0; kj--)
                    {
                        int jj;
                        int jjcount = yress[ydms[kj]].objs.Count;
                        for (jj = 0; jj < jjcount; jj++)
                        {
                            yress[ydms[0]].objs.Add(yress[ydms[kj]].objs[jj]);
                        }
                    }

                    // Appended only if absent, as in the single-group case.
                    for (int ycnoi = 0; ycnoi < ycno; ycnoi++)
                    {
                        if (!yress[ydms[0]].objs.Contains(ycon2[ycn].objs[ycnoi]))
                            yress[ydms[0]].objs.Add(ycon2[ycn].objs[ycnoi]);
                    }
                    // Groups are removed one at a time, and every stored index at or above the
                    // removed one is lowered. The entries still to be processed in ydms therefore
                    // keep pointing to the same groups. For example, with ydms [0, 2, 1], removing
                    // group 1 turns the 2 into 1, which is then removed next.
                    for (int kj = ydms.Count - 1; kj > 0; kj--)
                    {
                        yress.RemoveAt(ydms[kj]);
                        for (int jj = 0; jj < ydms.Count; jj++)
                        {
                            if (ydms[jj] >= ydms[kj])
                                ydms[jj]--;
                        }
                    }
                }

                // With this option, each entry's res becomes the index of its group, so addelm
                // puts each connected group in its own Circuit and Main can step them in parallel.
                // It is recomputed after every node, so the values left after the last node match
                // the final grouping.
                if (zsimsetup.matrixfractione)
                {
                    for (int ry = 0; ry < yress.Count; ry++)
                    {
                        for (int ro = 0; ro < yress[ry].objs.Count; ro++)
                        {
                            Y_ELM ye_ = yelms[yress[ry].objs[ro]];
                            ye_.res = ry;
                            yelms[yress[ry].objs[ro]] = ye_;
                        }
                    }
                }
            }

            int yu;
            // Checks every group from the last to the first for a source; nothing is removed from
            // the list here.
            for (yu = yress.Count - 1; yu >= 0; yu--)
            {
                int ro = 0;
                for (; ro < yress[yu].objs.Count; ro++)
                {
                    // The search stops at the first member with a non-zero issource.
                    if (yelms[yress[yu].objs[ro]].issource != 0) break;
                }
                // Reaching the end of the group means it has no source entry.
                if (ro == yress[yu].objs.Count)
                {
                    for (int ro_ = 0; ro_ < yress[yu].objs.Count; ro_++)
                    {
                        Y_ELM ye_ = yelms[yress[yu].objs[ro_]];
                        // Members of such groups are marked deleted only with this option. addelm
                        // then skips them, and replies report zeros for them.
                        if (zsimsetup.preoptimizedeleteunconnected)
                        {
                            gndeleted++;

                            ye_.deleted = true;
                            // Absorbed entries belong to no group, because addelm skipped them in
                            // the connections pass. Entries absorbed by a deleted member are
                            // therefore marked here.
                            for (int ro_j = 1; ro_j < yelms.Count; ro_j++)
                            {
                                if (yelms[ro_j].replacedby == yress[yu].objs[ro_])
                                {
                                    Y_ELM ye_j = yelms[ro_j];
                                    ye_j.deleted = true;
                                    yelms[ro_j] = ye_j;
                                }
                            }
                            yelms[yress[yu].objs[ro_]] = ye_;
                        }
                    }
                }
            }

            // Debug log of the time spent on grouping and deletion.
            if (zsimsetup.thisisdc) Debug.Log("opti réseau mort:" + (Environment.TickCount - starttick).ToString() + "ms");

            // A fresh dictionary, so the build pass registers real leads instead of the nulls from
            // the first pass.
            ycons = new Dictionary<Y_CON, Y_CON2>();
            // Runs again on the updated list before building.
            if (zsimsetup.preoptimizereplacewires)
                replacewires(ref sim, ref yelms, ref ycons, ref yress,false);

            // Build pass: elements are created in the Circuit named by each entry's res and
            // connected through ycons.
            for (int yel = 1; yel < yelms.Count; yel++)
            {
                Y_ELM yelm = yelms[yel];
                addelm(ref yelm, yel, ref yelms, ref sim, ref ycons, ref yress, false);
                yelms[yel] = yelm;
            }

            ycon2 = ycons.Values.ToList();
            for (int ycn = 0; ycn < ycon2.Count; ycn++)
            {
                // A point touched by only one terminal gets a hcste.RINF resistor to a new ground
                // in that node's Circuit, which gives the node a path to ground.
                if (ycon2[ycn].objs.Count == 1)
                {
                    Resistor res = sim[ycon2[ycn].res].Create<Resistor>();
                    res.setname("noway toground R");
                    res.resistance = hcste.RINF; //helas !
                    Ground gnd = sim[ycon2[ycn].res].Create<Ground>();
                    gnd.setname("toground");
                    sim[ycon2[ycn].res].Connect(res.leadIn, gnd.leadIn);
                    // The resistor's other end joins the node through the lead stored for it.
                    sim[ycon2[ycn].res].Connect(ycon2[ycn].lead, res.leadOut);
                }
            }
        }

        /// <summary>
        /// Handles at most one command per call. It reads an 8-byte header (command id, then total
        /// length including the header), reads the body, and acts on it. connectiondata builds new
        /// entry lists and either installs them at once or hands them to Main through futureyelms.
        /// iteration replies with the state of every reportable entry, and changeval and
        /// changerecordstat adjust one element. The remaining commands pause or step the
        /// simulation, close it, or end the process.
        /// </summary>
        private static void processincomingcmds(ref Circuit[] sim,
            ref List<Y_ELM> curyelms, ref List<Y_ELM> futureyelms,
            ref Dictionary<Y_CON, Y_CON2> ycons,
            ref List<Y_RES> curyress)
        {
            // Lists filled by connectiondata before being handed on through curyelms or
            // futureyelms.
            List<Y_ELM> newyelms = null;
            List<Y_RES> newyress = null;

            // Waits until more than a header is queued, so the header is not read before at least
            // one body byte has arrived.
            if (leninpipeserver() > 8)
            {
                byte[] pg = new byte[8];
                if (readpipeserver(8, 8, pg) == 8)
                {
                    UInt32 cmdid, length;
                    // The command id and the total length including the header, both unsigned
                    // 32-bit values.
                    cmdid = BitConverter.ToUInt32(pg, 0);
                    length = BitConverter.ToUInt32(pg, 4);
                    // A message whose length is 8 or less has no body; its header is consumed and
                    // nothing else happens.
                    if (length > 8)
                    {
                        length -= 8;
                        // The body may come after its header: the read waits until all of it is in.
                        {
                            pg = new byte[length];
                            if (readpipeserver(length, length, pg) == length)
                            {
                                // Counts every message whose body was read in full.
                                dlgcount++;
                                switch ((yelmcmd)cmdid)
                                {
                                    // Replies with success, then ends the process at once with
                                    // exit code 0.
                                    case yelmcmd.AMsg:
                                        UInt32 unic = length >= 4 ? BitConverter.ToUInt32(pg, 0) : 0;
                                        answer((UInt32)yelmcmd.AMsgAnswer, 0);
                                        Environment.Exit(0);
                                        return;

                                    // Ignored unless simmode is -1, so steps do not pile up while
                                    // the simulation runs freely.
                                    case yelmcmd.simdoastep:
                                        if (simmode == -1)
                                            simdoastep++;
                                        return;

                                    // Body: unic, target id, a ctldata selector and a double value
                                    // at offsets 0, 4, 8 and 12, 20 bytes in all. changeval finds
                                    // its target by unic and changerecordstat by userparam. Only
                                    // the first matching entry is changed, and no reply is sent.
                                    case yelmcmd.changeval:
                                    case yelmcmd.changerecordstat:
                                        // Ignored when there is no simulation yet, or after
                                        // closesim.
                                        if (sim == null) return;
                                        if (length < 20) return;
                                        UInt32 unic2 = BitConverter.ToUInt32(pg, 0);
                                        UInt32 what = BitConverter.ToUInt32(pg, 4);
                                        UInt32 ctldata = BitConverter.ToUInt32(pg, 8);
                                        double value1 = BitConverter.ToDouble(pg, 12);
                                        // Entry 0, the Ground placeholder, is never a target.
                                        for (int yel = 1; yel < curyelms.Count; yel++)
                                        {
                                            if ((cmdid == (UInt32)yelmcmd.changeval && curyelms[yel].unic == what)
                                                || (cmdid == (UInt32)yelmcmd.changerecordstat && curyelms[yel].userparam == what))
                                            {
                                                // Unbuilt or deleted targets are left unchanged, and
                                                // the search ends there.
                                                if (curyelms[yel].elm == null) return;
                                                if (curyelms[yel].deleted) return;
                                                // Kinds with an empty case accept no changes. Every
                                                // other kind reads ctldata to choose which field to
                                                // set.
                                                switch (curyelms[yel].type)
                                                {
                                                    default: break;

                                                    case (UInt32)yelmt.y_wire: break;
                                                    case (UInt32)yelmt.y_coil: break;
                                                    case (UInt32)yelmt.y_out: break;
                                                    case (UInt32)yelmt.y_ecomp4bits: break;
                                                    case (UInt32)yelmt.y_flipflop: break;
                                                    case (UInt32)yelmt.y_logic: break;
                                                    // ctldata 0 sets freq, and ctldata 1 sets motif from
                                                    // the value truncated to uint.
                                                    case (UInt32)yelmt.y_horloge:
                                                        switch (ctldata)
                                                        {
                                                            default: break;
                                                            case 0:
                                                                {
                                                                    ((electric.ehorloge)curyelms[yel].elm).freq = value1;
                                                                    break;
                                                                }
                                                            case 1:
                                                                {
                                                                    ((electric.ehorloge)curyelms[yel].elm).motif = (UInt32)value1;
                                                                    break;
                                                                }
                                                        }
                                                        break;

                                                    // ctldata 0 sets stat from the value truncated to
                                                    // int, and ctldata 1 sets prc.
                                                    case (UInt32)yelmt.y_detect:
                                                        switch (ctldata)
                                                        {
                                                            default: break;
                                                            case 0:
                                                                {
                                                                    ((electric.edetect)curyelms[yel].elm).stat = (int)value1;
                                                                    break;
                                                                }
                                                            case 1:
                                                                {
                                                                    ((electric.edetect)curyelms[yel].elm).prc = value1;
                                                                    break;
                                                                }
                                                        }
                                                        break;

                                                    // Only ctldata 0 is used; the value truncated to
                                                    // uint becomes val.
                                                    case (UInt32)yelmt.y_ercodcs:
                                                        if (ctldata != 0) break;
                                                        ((electric.ercodcs)curyelms[yel].elm).val = (UInt32)value1;
                                                        break;

                                                    // Only ctldata 0 is used; the value truncated to int
                                                    // becomes stat.
                                                    case (UInt32)yelmt.y_contacteur:
                                                        if (ctldata != 0) break;
                                                        ((electric.econtact)curyelms[yel].elm).stat = (int)value1;
                                                        break;

                                                    case (UInt32)yelmt.y_sensor:
                                                        if (ctldata != 0) break;
                                                        ((electric.esensor)curyelms[yel].elm).stat = (int)value1;
                                                        break;

                                                    case (UInt32)yelmt.y_microsc:
                                                        if (ctldata != 0) break;
                                                        ((electric.emiscelec)curyelms[yel].elm).stat = (int)value1;
                                                        break;

                                                    // ctldata 1 sets the voltage, negated as at
                                                    // creation. ctldata 2 sets shortcircuit to 1, and
                                                    // only when it is still 0.
                                                    case (UInt32)yelmt.y_dcsource:
                                                        switch (ctldata)
                                                        {
                                                            default: break;
                                                            case 1:
                                                                {
                                                                    ((DCVoltageSource)curyelms[yel].elm).maxVoltage = -value1;
                                                                    break;
                                                                }
                                                            case 2:
                                                                {
                                                                    if (((DCVoltageSource)curyelms[yel].elm).shortcircuit != 0) break;
                                                                    ((DCVoltageSource)curyelms[yel].elm).shortcircuit = 1;
                                                                    break;
                                                                }
                                                        }
                                                        break;

                                                    // Works as a switch whatever ctldata is: a value of
                                                    // 0 opens it with hcste.RINF_E, and any other value
                                                    // closes it with hcste.REPSILON_E.
                                                    case (UInt32)yelmt.y_resistance:
                                                        ((Resistor)curyelms[yel].elm).resistance = value1 == 0 ? hcste.RINF_E : hcste.REPSILON_E;
                                                        break;

                                                    // Only ctldata 1 is used. When attachedconnum is not
                                                    // -1, the entry right after this one must be a
                                                    // y_resistance, and it is switched the same way as
                                                    // above. Otherwise the value becomes the econ's
                                                    // stat.
                                                    case (UInt32)yelmt.y_emp:
                                                        if (ctldata != 1) break;
                                                        //in+RINF resistor follow
                                                        if(((electric.econ)curyelms[yel].elm).attachedconnum != -1)
                                                        {
                                                            // Bounds and kind checks on the following entry;
                                                            // when either fails, nothing is changed.
                                                            if (yel + 1 >= curyelms.Count) break;
                                                            if (curyelms[yel+1].type != (UInt32)yelmt.y_resistance) break;
                                                            ((Resistor)curyelms[yel + 1].elm).resistance = value1 == 0 ? hcste.RINF_E : hcste.REPSILON_E;
                                                        }
                                                        else
                                                        ((electric.econ)curyelms[yel].elm).stat = (int)value1;
                                                        break;

                                                    // Same ctldata meanings as for the DC source.
                                                    case (UInt32)yelmt.y_ac:
                                                        switch (ctldata)
                                                        {
                                                            default: break;
                                                            case 1:
                                                                {
                                                                    ((ACVoltageSource)curyelms[yel].elm).maxVoltage = -value1;
                                                                    break;
                                                                }
                                                            case 2:
                                                                {
                                                                    if (((ACVoltageSource)curyelms[yel].elm).shortcircuit != 0) break;
                                                                    ((ACVoltageSource)curyelms[yel].elm).shortcircuit = 1;
                                                                    break;
                                                                }
                                                        }
                                                        break;
                                                }
                                                // Stops after the first match, whether or not
                                                // anything was changed.
                                                return;
                                            }
                                        }
                                        //ne trouve pas l'objet
                                   
                                        return;

                                    // Body: unic, then simmode as an int. A shorter body, or no
                                    // simulation, gets a -1 reply.
                                    case yelmcmd.iteration:
                                        if (length < 8)
                                        {
                                            answer((UInt32)yelmcmd.iterationanswer, -1);
                                            return;
                                        }
                                        UInt32 unic21 = BitConverter.ToUInt32(pg, 0);

                                        // The run mode is set by every iteration request, before
                                        // any check on the simulation is made.
                                        simmode = BitConverter.ToInt32(pg, 4);

                                        List<Y_ELM> yelms = curyelms;
                                        if (sim == null)
                                        {
                                            answer((UInt32)yelmcmd.iterationanswer, -1);
                                            return;
                                        }

                                        // The reply size is computed first so that one array can
                                        // be filled. The starting 20 plus the 12 added after this
                                        // loop equal the 32 bytes of fixed fields, and each record
                                        // adds a 12-byte header plus 8 bytes per double. For
                                        // example, one DC source and one wire give 32 + 36 + 36 =
                                        // 104 bytes.
                                        UInt32 ready2send = 20;
                                        UInt32 nbrobjs = 0;
                                        //calcul longest packet
                                        for (int yel = 1; yel < yelms.Count; yel++)
                                        {
                                            // The sizes here must match the records written below,
                                            // case by case. A size that is too small makes a later
                                            // push throw, and any kind left out here must also be
                                            // left out below.
                                            switch (yelms[yel].type)
                                            {
                                                case (UInt32)yelmt.y_dcsource:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 3 * 8; break;
                                                case (UInt32)yelmt.y_emp:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 3 * 8; break;
                                                case (UInt32)yelmt.y_ac:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 3 * 8; break;
                                                case (UInt32)yelmt.y_resistance:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 3 * 8; break;
                                                case (UInt32)yelmt.y_in:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 3 * 8; break;
                                                case (UInt32)yelmt.y_coil:
                                                    nbrobjs++; 
                                                    // Models 2, 9 and 10 send ten doubles; other models
                                                    // send six.
                                                    if (yelms[yel].model == 2 ||
                                                        yelms[yel].model == 9 ||
                                                        yelms[yel].model == 10)
                                                    {
                                                        ready2send += 4 + 4 + 4 + 10 * 8;
                                                    }
                                                    else
                                                    {
                                                        ready2send += 4 + 4 + 4 + 6 * 8;
                                                    }
                                                    break;
                                                case (UInt32)yelmt.y_valdrv:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 5 * 8; break;
                                                case (UInt32)yelmt.y_lampe:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 5 * 8; break;
                                                case (UInt32)yelmt.y_wire:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 3 * 8; break;
                                                case (UInt32)yelmt.y_contacteur:
                                                    nbrobjs++;
                                                    // Modes 12, 13, 24, 25 and 43 send seven doubles,
                                                    // modes 28 to 32 send five, and other modes send two
                                                    // plus three per contact.
                                                    switch (yelms[yel].model)
                                                    {
                                                        case 12:
                                                        case 13:
                                                        case 24:
                                                        case 25:
                                                        case 43:
                                                            ready2send += 4 + 4 + 4 + 7 * 8; break;
                                                        case 28:
                                                        case 29:
                                                        case 30:
                                                        case 31:
                                                        case 32:
                                                            ready2send += 4 + 4 + 4 + 5 * 8; break;
                                                        default:
                                                            // The contact count is the second parameter, the
                                                            // same value the record below loops over.
                                                            ready2send += 4 + 4 + 4 + 2 * 8 + (UInt32)yelms[yel]._params[1] * 8 * 3; break;
                                                    }
                                                    break;
                                                case (UInt32)yelmt.y_microsc:
                                                    // Only models 7 and 8 (one count plus three per
                                                    // pulse) and models 0, 1, 6 and 9 (two plus three
                                                    // per contact) are sent. Other layouts have no
                                                    // record and are not counted.
                                                    switch (yelms[yel].model)
                                                    {
                                                        default: break;
                                                        case 7:
                                                        case 8:
                                                            nbrobjs++; ready2send += 4 + 4 + 4 + 8 + (UInt32)yelms[yel]._params[0] * 8 * 3; break;
                                                        case 0:
                                                        case 1:
                                                        case 6:
                                                        case 9:
                                                            nbrobjs++; ready2send += 4 + 4 + 4 + 2 * 8 + (UInt32)yelms[yel]._params[0] * 8 * 3; break;
                                                    }
                                                    break;
                                                case (UInt32)yelmt.y_out:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 4 * 8; break;
                                                case (UInt32)yelmt.y_diode:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 4 * 8; break;
                                                case (UInt32)yelmt.y_mot:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 2 * 8; break;
                                                case (UInt32)yelmt.y_cpt:
                                                    nbrobjs++; ready2send += 4 + 4 + 4 + 8; break;
                                            }
                                        }

                                        // Adds the remaining fixed bytes; see the size note above.
                                        ready2send += 12;//stop cmd
                                        // Exactly the computed size, with no spare room.
                                        byte[] sendpg = new byte[ready2send];
                                        int sendpsz = 0;
                                        // Fixed fields: reply id, total length, the value 2,
                                        // globalerror, the step length globales, the matrix size
                                        // of the first Circuit, and the record count.
                                        pushuint((UInt32)yelmcmd.iterationanswer, ref sendpsz, ref sendpg);
                                        pushuint(ready2send, ref sendpsz, ref sendpg);
                                        pushuint(2, ref sendpsz, ref sendpg);
                                        pushint(globalerror, ref sendpsz, ref sendpg);
                                        pushdouble((sim == null ? 10000 : globales), ref sendpsz, ref sendpg);
                                        // Only sim[0] is reported, even when groups are split
                                        // across several circuits.
                                        pushint((sim == null ? 0 : sim[0].circuitMatrixSize), ref sendpsz, ref sendpg);
                                       
                                        // Cleared once it has been copied into the reply.
                                        globalerror = 0;
                                        pushuint(nbrobjs, ref sendpsz, ref sendpg);
                                        // One record per counted entry, in list order: the value
                                        // 1, userparam, the number of doubles, then the doubles.
                                        // Deleted entries still send a record, filled with zeros,
                                        // except that contacts report a stat of -1.
                                        for (int yel = 1; yel < yelms.Count; yel++)
                                        {
                                            switch (yelms[yel].type)
                                            {
                                                case (UInt32)yelmt.y_dcsource:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(3, ref sendpsz, ref sendpg);
                                                    // DC source record: unic, current, and the voltage
                                                    // delta with its sign turned back.
                                                    pushdouble((yelms[yel].deleted ? 0 : yelms[yel].unic), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((DCVoltageSource)yelms[yel].elm).current), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : -((DCVoltageSource)yelms[yel].elm).getVoltageDelta()), ref sendpsz, ref sendpg);
                                                    break;

                                                case (UInt32)yelmt.y_emp:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(3, ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : yelms[yel].unic), ref sendpsz, ref sendpg);
                                                    // The y_emp record reads the econ's inner resistor,
                                                    // after unic.
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.econ)yelms[yel].elm).R.current), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.econ)yelms[yel].elm).R.getVoltageDelta()), ref sendpsz, ref sendpg);
                                                    break;

                                                case (UInt32)yelmt.y_ac:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(3, ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : yelms[yel].unic), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((ACVoltageSource)yelms[yel].elm).current), ref sendpsz, ref sendpg);
                                                    // The AC record ends with the voltage at lead 1
                                                    // instead of a delta.
                                                    pushdouble((yelms[yel].deleted ? 0 : ((ACVoltageSource)yelms[yel].elm).lead_volt[1]), ref sendpsz, ref sendpg);
                                                    break;

                                                case (UInt32)yelmt.y_resistance:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(3, ref sendpsz, ref sendpg);
                                                    // Resistor record: current and both lead voltages.
                                                    pushdouble((yelms[yel].deleted ? 0 : ((Resistor)yelms[yel].elm).current), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((Resistor)yelms[yel].elm).lead_volt[0]), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((Resistor)yelms[yel].elm).lead_volt[1]), ref sendpsz, ref sendpg);
                                                    break;

                                                case (UInt32)yelmt.y_in:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(3, ref sendpsz, ref sendpg);
                                                    // Input record: current and voltage delta of the
                                                    // inner resistor, then stat.
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ein)yelms[yel].elm).R.current), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ein)yelms[yel].elm).R.getVoltageDelta()), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ein)yelms[yel].elm).stat), ref sendpsz, ref sendpg);
                                                    break;

                                                case (UInt32)yelmt.y_coil:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    // Models with two resistances add the second one's
                                                    // current and voltages, then dyncounter.
                                                    if (yelms[yel].model == 2 ||
                                                        yelms[yel].model == 9 ||
                                                        yelms[yel].model == 10)
                                                    {
                                                        pushuint(10, ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R.current), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R.lead_volt[0]), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R.lead_volt[1]), ref sendpsz, ref sendpg);
                                                       
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).stat), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).offduring), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).onduring), ref sendpsz, ref sendpg);

                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R2.current), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R2.lead_volt[0]), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R2.lead_volt[1]), ref sendpsz, ref sendpg);

                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).dyncounter), ref sendpsz, ref sendpg);
                                                    }
                                                    else
                                                    {
                                                        pushuint(6, ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R.current), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R.lead_volt[0]), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R.lead_volt[1]), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).stat), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).offduring), ref sendpsz, ref sendpg);
                                                        pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).onduring), ref sendpsz, ref sendpg);
                                                    }
                                                    break;

                                                case (UInt32)yelmt.y_valdrv:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(5, ref sendpsz, ref sendpg);
                                                    // The model is sent first, as a double, followed by
                                                    // current, both voltages and stat.
                                                    pushdouble((yelms[yel].deleted ? 0 : yelms[yel].model), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R.current), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R.lead_volt[0]), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).R.lead_volt[1]), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ecoil)yelms[yel].elm).stat), ref sendpsz, ref sendpg);
                                                    break;

                                                case (UInt32)yelmt.y_lampe:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(5, ref sendpsz, ref sendpg);
                                                    // Same five-value shape as the previous kind, but
                                                    // ending with the voltage delta instead of stat.
                                                    pushdouble((yelms[yel].deleted ? 0 : yelms[yel].model), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ein)yelms[yel].elm).R.current), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ein)yelms[yel].elm).R.lead_volt[0]), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ein)yelms[yel].elm).R.lead_volt[1]), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ein)yelms[yel].elm).R.getVoltageDelta()), ref sendpsz, ref sendpg);
                                                    break;

                                                case (UInt32)yelmt.y_contacteur:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    
                                                    switch (yelms[yel].model)
                                                    {
                                                        case 12:
                                                        case 13:
                                                        case 24:
                                                        case 25:
                                                        case 43:
                                                            pushuint(7, ref sendpsz, ref sendpg);
                                                            // A deleted contact reports stat -1, unlike the 0
                                                            // used for its other values.
                                                            pushdouble((yelms[yel].deleted ? -1 : ((electric.econtact)yelms[yel].elm).stat), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[0].current), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[0].lead_volt[0]), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[0].lead_volt[1]), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[1].current), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[1].lead_volt[0]), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[1].lead_volt[1]), ref sendpsz, ref sendpg);
                                                            break;

                                                        case 28:
                                                        case 29:
                                                        case 30:
                                                        case 31:
                                                        case 32:
                                                            pushuint(5, ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? -1 : ((electric.econtact)yelms[yel].elm).stat), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[0].current), ref sendpsz, ref sendpg);
                                                            // A fixed 0 in the third place keeps this record at
                                                            // five doubles.
                                                            pushdouble(0, ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[0].lead_volt[0]), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[0].lead_volt[1]), ref sendpsz, ref sendpg);
                                                            break;

                                                        // The contact count, stat, then current and both
                                                        // voltages per contact. The count is taken from the
                                                        // second parameter, so the record matches the size
                                                        // computed above.
                                                        default: //one coil have n pair of leads
                                                            int ncont = (int)yelms[yel]._params[1];
                                                            pushuint((UInt32)(2 + ncont * 3), ref sendpsz, ref sendpg);
                                                            pushdouble(ncont, ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? -1 : ((electric.econtact)yelms[yel].elm).stat), ref sendpsz, ref sendpg);
                                                            for (int cont = 0; cont < ncont; cont++)
                                                            {
                                                                pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[cont].current), ref sendpsz, ref sendpg);
                                                                pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[cont].lead_volt[0]), ref sendpsz, ref sendpg);
                                                                pushdouble((yelms[yel].deleted ? 0 : ((electric.econtact)yelms[yel].elm).S[cont].lead_volt[1]), ref sendpsz, ref sendpg);
                                                            }
                                                            break;
                                                    }

                                                    break;

                                                case (UInt32)yelmt.y_microsc:
                                                    switch (yelms[yel].model)
                                                    {
                                                        default:
                                                            break;

                                                        case 7:
                                                        case 8:
                                                            pushuint(1, ref sendpsz, ref sendpg);
                                                            pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                            int npulse = (int)yelms[yel]._params[0];
                                                            // The pulse count, then current and voltages per
                                                            // pulse; the count comes from the first parameter.
                                                            pushuint((UInt32)(1 + npulse * 3), ref sendpsz, ref sendpg);
                                                            pushdouble(npulse, ref sendpsz, ref sendpg);
                                                            for (int pulse = 0; pulse < npulse; pulse++)
                                                            {
                                                                pushdouble((yelms[yel].deleted ? 0 : ((electric.emiscelec)yelms[yel].elm).S[pulse].current), ref sendpsz, ref sendpg);
                                                                pushdouble((yelms[yel].deleted ? 0 : ((electric.emiscelec)yelms[yel].elm).S[pulse].lead_volt[0]), ref sendpsz, ref sendpg);
                                                                pushdouble((yelms[yel].deleted ? 0 : ((electric.emiscelec)yelms[yel].elm).S[pulse].lead_volt[1]), ref sendpsz, ref sendpg);
                                                            }
                                                            break;

                                                        case 0:
                                                        case 1:
                                                        case 6:
                                                        case 9:
                                                            pushuint(1, ref sendpsz, ref sendpg);
                                                            pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                            int nled = (int)yelms[yel]._params[0];
                                                            // The contact count, stat, then current and voltages
                                                            // per contact.
                                                            pushuint((UInt32)(2 + nled * 3), ref sendpsz, ref sendpg);
                                                            pushdouble(nled, ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[yel].deleted ? 0 : ((electric.emiscelec)yelms[yel].elm).stat), ref sendpsz, ref sendpg);
                                                            
                                                            for (int led = 0; led < nled; led++)
                                                            {
                                                                pushdouble((yelms[yel].deleted ? 0 : ((electric.emiscelec)yelms[yel].elm).S[led].current), ref sendpsz, ref sendpg);
                                                                pushdouble((yelms[yel].deleted ? 0 : ((electric.emiscelec)yelms[yel].elm).S[led].lead_volt[0]), ref sendpsz, ref sendpg);
                                                                pushdouble((yelms[yel].deleted ? 0 : ((electric.emiscelec)yelms[yel].elm).S[led].lead_volt[1]), ref sendpsz, ref sendpg);
                                                            }

                                                            break;
                                                    }

                                                    break;

                                                case (UInt32)yelmt.y_out:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(4, ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.eout)yelms[yel].elm).R.current), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.eout)yelms[yel].elm).R.lead_volt[0]), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.eout)yelms[yel].elm).R.lead_volt[1]), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.eout)yelms[yel].elm).stat), ref sendpsz, ref sendpg);
                                                    break;

                                                case (UInt32)yelmt.y_diode:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(4, ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ediode)yelms[yel].elm).R.current), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ediode)yelms[yel].elm).R.lead_volt[0]), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ediode)yelms[yel].elm).R.lead_volt[1]), ref sendpsz, ref sendpg);
                                                    // The last value is 1 when lead 0 is at least as
                                                    // high as lead 1, and 0 otherwise.
                                                    pushdouble((yelms[yel].deleted ? 0 :
                                                        (((electric.ediode)yelms[yel].elm).R.lead_volt[0] >= ((electric.ediode)yelms[yel].elm).R.lead_volt[1] ? 1 : 0)), ref sendpsz, ref sendpg);
                                                    break;

                                                case (UInt32)yelmt.y_mot:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(2, ref sendpsz, ref sendpg);
                                                    // Motor record: signedspeed and angle.
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.emot)yelms[yel].elm).signedspeed), ref sendpsz, ref sendpg);
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.emot)yelms[yel].elm).angle), ref sendpsz, ref sendpg);
                                                    break;
                                                // A wire absorbed by replacewires reports the
                                                // absorbing entry r instead. When the wire is
                                                // inverted, the current is negated and the voltages
                                                // swapped, so the values read in the wire's own
                                                // direction.
                                                case (UInt32)yelmt.y_wire:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(3, ref sendpsz, ref sendpg);
                                                   
                                                    int r = yel;
                                                    bool replaceinverted = false;
                                                    if (yelms[yel].replacedby != -1)
                                                    {
                                                        r = yelms[yel].replacedby;
                                                        replaceinverted = yelms[yel].replaceinverted;
                                                    }
                                                    if (replaceinverted)
                                                    {
                                                        // The element is read as a Resistor or as a Wire,
                                                        // depending on wireisresistor_e.
                                                        if (zsimsetup.wireisresistor_e)
                                                        {
                                                            pushdouble((yelms[r].deleted ? 0 : -((Resistor)yelms[r].elm).current), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[r].deleted ? 0 : ((Resistor)yelms[r].elm).lead_volt[1]), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[r].deleted ? 0 : ((Resistor)yelms[r].elm).lead_volt[0]), ref sendpsz, ref sendpg);
                                                        }
                                                        else
                                                        {

                                                            pushdouble((yelms[r].deleted ? 0 : -((Wire)yelms[r].elm).current), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[r].deleted ? 0 : ((Wire)yelms[r].elm).lead_volt[1]), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[r].deleted ? 0 : ((Wire)yelms[r].elm).lead_volt[0]), ref sendpsz, ref sendpg);
                                                        }
                                                    }
                                                    else
                                                    {

                                                        if (zsimsetup.wireisresistor_e)
                                                        {
                                                            pushdouble((yelms[r].deleted ? 0 : ((Resistor)yelms[r].elm).current), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[r].deleted ? 0 : ((Resistor)yelms[r].elm).lead_volt[0]), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[r].deleted ? 0 : ((Resistor)yelms[r].elm).lead_volt[1]), ref sendpsz, ref sendpg);
                                                        }
                                                        else
                                                        {
                                                            pushdouble((yelms[r].deleted ? 0 : ((Wire)yelms[r].elm).current), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[r].deleted ? 0 : ((Wire)yelms[r].elm).lead_volt[0]), ref sendpsz, ref sendpg);
                                                            pushdouble((yelms[r].deleted ? 0 : ((Wire)yelms[r].elm).lead_volt[1]), ref sendpsz, ref sendpg);
                                                        }
                                                    }
                                                    break;
                                                   
                                                case (UInt32)yelmt.y_cpt:
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    pushuint(yelms[yel].userparam, ref sendpsz, ref sendpg);
                                                    pushuint(1, ref sendpsz, ref sendpg);
                                                    // Counter record with a single value, count.
                                                    pushdouble((yelms[yel].deleted ? 0 : ((electric.ecpt)yelms[yel].elm).count), ref sendpsz, ref sendpg);
                                                    break;
                                            }
                                        }

                                        // Sends exactly the bytes written.
                                        writepipeserver((UInt32)(sendpsz), sendpg);
                                        dlgcountsendinfo++;

                                        return;

                                    // Drops the simulation and reopens the command pipe. Main
                                    // stops stepping while sim is null, and curyelms stays as it
                                    // was.
                                    case yelmcmd.closesim:
                                        sim = null;
                                        newyress = null;
                                        newyelms = null;
                                        // ycons is Main's dictionary, passed by reference.
                                        ycons = null;
                                        closeincomingpipe();
                                        Debug.Log("end of simulattion");
                                        createincomingpipe();
                                        return;

                                    // Bodies under 12 bytes are ignored without a reply.
                                    case yelmcmd.connectiondata:
                                        if (length < 12)
                                            break;
                                        // Records start at offset 12, after an unread field at 0,
                                        // the reason at 4 and the object count at 8.
                                        int index = 12;
                                        UInt32 reason = BitConverter.ToUInt32(pg, 4);//0 first creation 2 create a full new sim but knowing all previous objetcs
                                        UInt32 objsnum = BitConverter.ToUInt32(pg, 8);

                                        Debug.Log("simulatrion creation, reason:" + reason.ToString());
                                        // Reasons 0 and 2 start from an empty engine and a new
                                        // Circuit array.
                                        if (reason == 0 || reason == 2)
                                            resetengine(ref sim, ref newyelms, ref ycons, ref newyress);

                                        // Each record holds unic, type, userparam, a parameter
                                        // count and a point count, then x and y as int32 for each
                                        // point, a params length, and that many doubles. For
                                        // example, two points and one parameter take 20 + 16 + 4 +
                                        // 8 = 48 bytes.
                                        for (uint objnr = 0; objnr < objsnum; objnr++)
                                        {
                                            // A check before each read keeps offsets inside the
                                            // body. A short record answers -1 and abandons the
                                            // whole batch; the entries already parsed are not
                                            // built.
                                            if (length - index < 20)
                                            {
                                                answer((uint)yelmcmd.connectiondataanswer, -1);
                                                return;
                                            }
                                            UInt32 unic5 = BitConverter.ToUInt32(pg, index); index += 4;
                                            UInt32 type5 = BitConverter.ToUInt32(pg, index); index += 4;
                                            UInt32 userparam5 = BitConverter.ToUInt32(pg, index); index += 4;
                                            // Read but not used; the params length read after the
                                            // points decides how many doubles follow.
                                            UInt32 nbrparams5 = BitConverter.ToUInt32(pg, index); index += 4;
                                            UInt32 nbrcons5 = BitConverter.ToUInt32(pg, index); index += 4;
                                            // Bounds the point count by the bytes left, at 8 bytes
                                            // per point, before reading any point.
                                            if (nbrcons5 > (length - index) / 8)
                                            {
                                                answer((uint)yelmcmd.connectiondataanswer, -1);
                                                return;
                                            }

                                            List<Y_CON> cons5 = new List<Y_CON>();
                                            for (UInt32 conj = 0; conj < nbrcons5; conj++)
                                            {
                                                Y_CON con5;
                                                con5.x = BitConverter.ToInt32(pg, index); index += 4;
                                                con5.y = BitConverter.ToInt32(pg, index); index += 4;
                                                cons5.Add(con5);
                                            }
                                            // Room for the params length field after the points.
                                            if (length - index < 4)
                                            {
                                                answer((uint)yelmcmd.connectiondataanswer, -1);
                                                return;
                                            }
                                            UInt32 params5len = BitConverter.ToUInt32(pg, index); index += 4;
                                            // Same bound for the parameters, at 8 bytes each.
                                            if (params5len > (length - index) / 8)
                                            {
                                                answer((uint)yelmcmd.connectiondataanswer, -1);
                                                return;
                                            }
                                            double[] params5 = new double[(int)params5len];
                                            for (UInt32 paramj = 0; paramj < params5len; paramj++)
                                            {
                                                params5[paramj] = BitConverter.ToDouble(pg, index); index += 8;
                                            }
                                            Y_ELM newelm;
                                            // Each kind checks its point and parameter counts and,
                                            // on a mismatch, answers with its own negative code
                                            // and drops the batch. Kinds not listed are skipped
                                            // without a reply.
                                            switch(type5)
                                            {
                                            case (UInt32)yelmt.y_dcsource:
                                                if(nbrcons5 != 1)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -3);
                                                    return;
                                                }
                                                    if (params5len != 1)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -2);
                                                    return;
                                                }
                                                if (zsimsetup.thisisdc) Debug.Log("create dc v source " + params5[0].ToString() + " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString());

                                                // Entries are filled field by field because every
                                                // field of a struct local must be assigned before
                                                // the struct can be added. elm stays null until
                                                // addelm.
                                                newelm.elm = null;//not here, createsim will instanciate
                                                newelm.type = type5;
                                                newelm.cons = cons5;
                                                newelm.userparam = userparam5;
                                                newelm.unic = unic5;
                                                newelm.needprocess = true;
                                                // Marks the entry as a source for the group check in
                                                // postcreation.
                                                newelm.issource = 1;
                                                newelm.deleted = false;
                                                newelm._params = params5;
                                                newelm.replacedby = -1;
                                                newelm.replaceinverted = false;
                                                newelm.model = -1;
                                                newelm.res = 0;
                                                newyelms.Add(newelm);
                                                break;

                                                // One point and three parameters: voltage, frequency
                                                // and phase.
                                                case (UInt32)yelmt.y_ac:
                                                    if (nbrcons5 != 1)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -5);
                                                        return;
                                                    }
                                                    if (params5len != 3)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -4);
                                                        return;
                                                    }
                                                    if (zsimsetup.thisisdc) Debug.Log("create ac v source " + params5[0].ToString() + 
                                                        " " + params5[1].ToString() + " " + params5[2].ToString() +
                                                        "  x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString());

                                                    Y_ELM newelm10;
                                                    newelm10.elm = null;//not here, createsim will instanciate
                                                    newelm10.type = type5;
                                                    newelm10.cons = cons5;
                                                    newelm10.userparam = userparam5;
                                                    newelm10.unic = unic5;
                                                    newelm10.needprocess = true;
                                                    newelm10.issource = 1;
                                                    newelm10.deleted = false;
                                                    newelm10._params = params5;
                                                    newelm10.replacedby = -1;
                                                    newelm10.replaceinverted = false;
                                                    newelm10.model = -1;
                                                    newelm10.res = 0;
                                                    newyelms.Add(newelm10);
                                                    break;

                                            // Two points and one or two parameters.
                                            case (UInt32)yelmt.y_resistance:
                                                    if (nbrcons5 != 2)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -7);
                                                        return;
                                                    }
                                                    if (params5len != 1 && params5len != 2)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -6);
                                                        return;
                                                    }
                                                    if (zsimsetup.thisisdc) Debug.Log("create R " + params5[0].ToString() + " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                        " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                    Y_ELM newelm1;
                                                    newelm1.elm = null;//not here, createsim will instanciate
                                                    newelm1.type = type5;
                                                    newelm1.cons = cons5;
                                                    newelm1.userparam = userparam5;
                                                    newelm1.unic = unic5;
                                                    // Resistors and wires are not processed per step.
                                                    newelm1.needprocess = false;
                                                    newelm1.issource = 0;
                                                    newelm1.deleted = false;
                                                    newelm1._params = params5;
                                                    newelm1.replacedby = -1;
                                                    newelm1.replaceinverted = false;
                                                    newelm1.model = -1;
                                                    newelm1.res = 0;
                                                    newyelms.Add(newelm1);
                                                    break;

                                            // Two points and no parameters.
                                            case (UInt32)yelmt.y_wire:
                                                if (nbrcons5 != 2)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -9);
                                                    return;
                                                }
                                                if (params5len != 0)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -8);
                                                    return;
                                                }
                                                if (zsimsetup.thisisdc) Debug.Log("create EWIRE x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                    " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                Y_ELM newelm2;
                                                newelm2.elm = null;//not here, createsim will instanciate
                                                newelm2.type = type5;
                                                newelm2.cons = cons5;
                                                newelm2.userparam = userparam5;
                                                newelm2.unic = unic5;
                                                newelm2.issource = 0;
                                                newelm2.deleted = false;
                                                newelm2.needprocess = false;
                                                newelm2._params = params5;
                                                newelm2.replacedby = -1;
                                                newelm2.replaceinverted = false;
                                                newelm2.model = -1;
                                                newelm2.res = 0;
                                                newyelms.Add(newelm2);
                                                break;

                                            case (UInt32)yelmt.y_coil:
                                                // Models other than 2 and 9 need two points, while
                                                // models 2, 9 and 10 need four; model 10 passes with
                                                // either count.
                                                if (!(((int)params5[0] != 2 && (int)params5[0] != 9 && nbrcons5 == 2) ||
                                                    (((int)params5[0] == 2 || (int)params5[0] == 9 || (int)params5[0] == 10) && nbrcons5 == 4)))
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -11);
                                                    return;
                                                }
                                                    
                                                if (params5len != 3)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -10);
                                                    return;
                                                }
                                                if (zsimsetup.thisisdc) Debug.Log("create COIL " + params5[0].ToString() + " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                    " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                Y_ELM newelm3;
                                                newelm3.elm = null;//not here, createsim will instanciate
                                                newelm3.type = type5;
                                                newelm3.cons = cons5;
                                                newelm3.userparam = userparam5;
                                                newelm3.unic = unic5;
                                                newelm3.issource = 0;
                                                newelm3.deleted = false;
                                                newelm3.needprocess = true;
                                                newelm3._params = params5;
                                                newelm3.replacedby = -1;
                                                newelm3.replaceinverted = false;
                                                // The first parameter is the model, which addelm
                                                // passes to the coil.
                                                newelm3.model = (int)params5[0];
                                                newelm3.res = 0;
                                                newyelms.Add(newelm3);
                                                    break;

                                            // Two points and two parameters; the first parameter
                                            // is the model.
                                            case (UInt32)yelmt.y_out:
                                                if (nbrcons5 != 2)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -13);
                                                    return;
                                                }
                                                if (params5len != 2)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -12);
                                                    return;
                                                }
                                                if (zsimsetup.thisisdc) Debug.Log("create OUT  " + params5[0].ToString() + " " + params5[1].ToString() + 
                                                    " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                    " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                Y_ELM newelm4;
                                                newelm4.elm = null;//not here, createsim will instanciate
                                                newelm4.type = type5;
                                                newelm4.cons = cons5;
                                                newelm4.userparam = userparam5;
                                                newelm4.unic = unic5;
                                                newelm4.issource = 0;
                                                newelm4.deleted = false;
                                                newelm4.needprocess = true;
                                                newelm4._params = params5;
                                                newelm4.replacedby = -1;
                                                newelm4.replaceinverted = false;
                                                newelm4.model = (int)params5[0];
                                                newelm4.res = 0;
                                                newyelms.Add(newelm4);
                                                break;

                                            case (UInt32)yelmt.y_contacteur:
                                                bool validcount = true;
                                                // Modes 12, 13, 24, 25, 28 to 32 and 43 take three
                                                // points. Any other mode takes two points per
                                                // contact, with the contact count in the second
                                                // parameter.
                                                switch((uint)params5[2])
                                                {
                                                    case 12:
                                                    case 13:
                                                    case 24:
                                                    case 25:
                                                    case 28:
                                                    case 29:
                                                    case 30:
                                                    case 31:
                                                    case 32:
                                                    case 43:
                                                        if (nbrcons5 != 3)validcount = false;
                                                        break;

                                                    default:
                                                        if (nbrcons5 != 2 * (uint)params5[1]) validcount = false;break;
                                                }
                                                if (!validcount)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -15);
                                                    return;
                                                }
                                                // Five parameters: coil unic, contact count, mode,
                                                // closevolt and open1close2.
                                                if (params5len != 5)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -14);
                                                    return;
                                                }
                                                if (zsimsetup.thisisdc) Debug.Log("create CONTACT " + params5[0].ToString() +
                                                    " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                    " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                Y_ELM newelm5;
                                                newelm5.elm = null;//not here, createsim will instanciate
                                                newelm5.type = type5;
                                                newelm5.cons = cons5;
                                                newelm5.userparam = userparam5;
                                                newelm5.unic = unic5;
                                                newelm5.issource = 0;
                                                newelm5.deleted = false;
                                                newelm5.needprocess = true;
                                                newelm5._params = params5;
                                                newelm5.replacedby = -1;
                                                newelm5.replaceinverted = false;
                                                // The mode, the third parameter, becomes the model,
                                                // which selects the reply layout.
                                                newelm5.model = (int)params5[2];
                                                newelm5.res = 0;
                                                newyelms.Add(newelm5);
                                                break;

                                            case (UInt32)yelmt.y_sensor:
                                               
                                                validcount = true;

                                                // Only mode 2 has a point-count rule.
                                                if ((uint)params5[0] == 2 && nbrcons5 != 3) validcount = false;
                                                if (!validcount)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -49);
                                                    return;
                                                }
                                                if (params5len != 1)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -48);
                                                    return;
                                                }
                                                if (zsimsetup.thisisdc) Debug.Log("create ESENSOR " + params5[0].ToString() +
                                                    " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                    " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                Y_ELM newelm21;
                                                newelm21.elm = null;//not here, createsim will instanciate
                                                newelm21.type = type5;
                                                newelm21.cons = cons5;
                                                newelm21.userparam = userparam5;
                                                newelm21.unic = unic5;
                                                newelm21.issource = 0;
                                                newelm21.deleted = false;
                                                newelm21.needprocess = true;
                                                newelm21._params = params5;
                                                newelm21.replacedby = -1;
                                                newelm21.replaceinverted = false;
                                                newelm21.model = (int)params5[0];
                                                newelm21.res = 0;
                                                newyelms.Add(newelm21);
                                                break;

                                            case (UInt32)yelmt.y_microsc:

                                                validcount = true;
                                                // The second parameter selects the layout: 10 takes
                                                // 5 points, 4 takes 8, 5 takes 6, 2 and 3 take 4,
                                                // and 0, 1 and 6 to 9 take two per contact. Other
                                                // layouts pass with any count.
                                                switch ((uint)params5[1])
                                                {
                                                    case 10:
                                                        if (nbrcons5 != 5) validcount = false; break;
                                                    case 4:
                                                        if (nbrcons5 != 8) validcount = false; break;
                                                    case 5:
                                                        if (nbrcons5 != 6) validcount = false; break;
                                                    case 2:
                                                        if (nbrcons5 != 4) validcount = false; break;
                                                    case 3:
                                                        if (nbrcons5 != 4) validcount = false; break;
                                                    case 0:
                                                    case 1:
                                                    case 6:
                                                    case 7:
                                                    case 8:
                                                    case 9:
                                                        if (nbrcons5 != 2 * (uint)params5[0]) validcount = false; break;
                                                }
                                                if (!validcount)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -17);
                                                    return;
                                                }
                                                // Layouts 4 and 5 take six parameters; the rest take
                                                // four.
                                                bool sixparams = (uint)params5[1] == 4 || (uint)params5[1] == 5;
                                                if ((sixparams && params5len != 6) || (!sixparams && params5len != 4))
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -16);
                                                    return;
                                                }
                                                if (zsimsetup.thisisdc) Debug.Log("create MISCELEC " + params5[0].ToString() +
                                                    " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                    " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                Y_ELM newelm7;
                                                newelm7.elm = null;//not here, createsim will instanciate
                                                newelm7.type = type5;
                                                newelm7.cons = cons5;
                                                newelm7.userparam = userparam5;
                                                newelm7.unic = unic5;
                                                newelm7.issource = 0;
                                                newelm7.deleted = false;
                                                newelm7.needprocess = true;
                                                newelm7._params = params5;
                                                newelm7.replacedby = -1;
                                                newelm7.replaceinverted = false;
                                                // The layout, not the contact count, becomes the
                                                // model.
                                                newelm7.model = (int)params5[1];
                                                newelm7.res = 0;
                                                newyelms.Add(newelm7);
                                                break;


                                            case (UInt32)yelmt.y_mot:
                                                bool knownmot = true;
                                                // Models 0 and 6 take three points, model 2 takes
                                                // six, and models 1, 3, 4 and 5 take two; every
                                                // model takes three parameters.
                                                switch ((int)params5[0])
                                                {
                                                    default:
                                                        knownmot = false;
                                                        break;
                                                    case 0:
                                                    case 6:
                                                        if (nbrcons5 != 3)
                                                        {
                                                            answer((uint)yelmcmd.connectiondataanswer, -21);
                                                            return;
                                                        }
                                                        if (params5len != 3)
                                                        {
                                                            answer((uint)yelmcmd.connectiondataanswer, -20);
                                                            return;
                                                        }
                                                        break;

                                                    case 2:
                                                        if (nbrcons5 != 6)
                                                        {
                                                            answer((uint)yelmcmd.connectiondataanswer, -33);
                                                            return;
                                                        }
                                                        if (params5len != 3)
                                                        {
                                                            answer((uint)yelmcmd.connectiondataanswer, -32);
                                                            return;
                                                        }
                                                        break;

                                                    case 1:
                                                    case 3:
                                                    case 4:
                                                    case 5:
                                                        if (nbrcons5 != 2)
                                                        {
                                                            answer((uint)yelmcmd.connectiondataanswer, -19);
                                                            return;
                                                        }
                                                        if (params5len != 3)
                                                        {
                                                            answer((uint)yelmcmd.connectiondataanswer, -18);
                                                            return;
                                                        }
                                                        break;
                                                }
                                                // Unknown models are skipped without a reply.
                                                if (!knownmot) break;
                                                if (zsimsetup.thisisdc) Debug.Log("create MOT  " + params5[0].ToString() + " "+params5[1].ToString() +
                                                    " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                    " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                Y_ELM newelm8;
                                                newelm8.elm = null;//not here, createsim will instanciate
                                                newelm8.type = type5;
                                                newelm8.cons = cons5;
                                                newelm8.userparam = userparam5;
                                                newelm8.unic = unic5;
                                                newelm8.issource = 0;
                                                newelm8.deleted = false;
                                                newelm8.needprocess = true;
                                                newelm8._params = params5;
                                                newelm8.replacedby = -1;
                                                newelm8.replaceinverted = false;
                                                newelm8.model = (int)params5[0];
                                                newelm8.res = 0;
                                                newyelms.Add(newelm8);
                                                break;

                                            // Two points and one parameter, which becomes the
                                            // model.
                                            case (UInt32)yelmt.y_valdrv:
                                                if (nbrcons5 != 2)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -23);
                                                    return;
                                                }
                                                if (params5len != 1)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -22);
                                                    return;
                                                }
                                                if (zsimsetup.thisisdc) Debug.Log("create VALDRV(COIL) " + params5[0].ToString() +
                                                " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                Y_ELM newelm9;
                                                newelm9.elm = null;//not here, createsim will instanciate
                                                newelm9.type = type5;
                                                newelm9.cons = cons5;
                                                newelm9.userparam = userparam5;
                                                newelm9.unic = unic5;
                                                newelm9.issource = 0;
                                                newelm9.deleted = false;
                                                newelm9.needprocess = true;
                                                newelm9._params = params5;
                                                newelm9.replacedby = -1;
                                                newelm9.replaceinverted = false;
                                                newelm9.model = (int)params5[0];
                                                newelm9.res = 0;
                                                newyelms.Add(newelm9);
                                                break;

                                            // Two points and two parameters.
                                            case (UInt32)yelmt.y_lampe:
                                                if (nbrcons5 != 2)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -31);
                                                    return;
                                                }
                                                if (params5len != 2)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -30);
                                                    return;
                                                }
                                                if (zsimsetup.thisisdc) Debug.Log("create VALDRVANA(EIN) " + params5[0].ToString() +
                                                " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                Y_ELM newelm22;
                                                newelm22.elm = null;//not here, createsim will instanciate
                                                newelm22.type = type5;
                                                newelm22.cons = cons5;
                                                newelm22.userparam = userparam5;
                                                newelm22.unic = unic5;
                                                newelm22.issource = 0;
                                                newelm22.deleted = false;
                                                newelm22.needprocess = true;
                                                newelm22._params = params5;
                                                newelm22.replacedby = -1;
                                                newelm22.replaceinverted = false;
                                                // Both parameters are packed into the model: the
                                                // first in the low 16 bits and the second shifted up
                                                // 16 bits. For example, 3 and 2 give 131075.
                                                newelm22.model = (int)params5[0]| ((int)params5[1] << 16);
                                                newelm22.res = 0;
                                                newyelms.Add(newelm22);
                                                break;

                                            // One point and no parameters.
                                            case (UInt32)yelmt.y_in:
                                                if (nbrcons5 != 1)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -25);
                                                    return;
                                                }
                                                if (params5len != 0)
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -24);
                                                    return;
                                                }
                                                if (zsimsetup.thisisdc) Debug.Log("create IN" +
                                                    " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString());
                                                Y_ELM newelm24;
                                                newelm24.elm = null;//not here, createsim will instanciate
                                                newelm24.type = type5;
                                                newelm24.cons = cons5;
                                                newelm24.userparam = userparam5;
                                                newelm24.unic = unic5;
                                                newelm24.needprocess = true;
                                                // Marked as a source for the group check.
                                                newelm24.issource = 1;
                                                newelm24.deleted = false;
                                                newelm24._params = params5;
                                                newelm24.replacedby = -1;
                                                newelm24.replaceinverted = false;
                                                newelm24.model = -1;
                                                newelm24.res = 0;
                                                newyelms.Add(newelm24);
                                                break;

                                            // Layout 0 takes six points, layouts 1 and 2 take
                                            // three, and layouts 3 and 4 take four; all take two
                                            // parameters. Other layouts are skipped without a
                                            // reply.
                                            case (UInt32)yelmt.y_cpt:
                                                switch ((int)params5[0])
                                                {
                                                    default: break;
                                                    case 0:
                                                    case 1:
                                                    case 2:
                                                        if (nbrcons5 != ((int)params5[0] == 0 ? 6 : 3))
                                                        {
                                                            answer((uint)yelmcmd.connectiondataanswer, -27);
                                                            return;
                                                        }
                                                        if (params5len != 2)
                                                        {
                                                            answer((uint)yelmcmd.connectiondataanswer, -26);
                                                            return;
                                                        }
                                                        if (zsimsetup.thisisdc) Debug.Log("create CPT  " + params5[0].ToString() + " " + params5[1].ToString() +
                                                         " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                         " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                        Y_ELM newelm11;
                                                        newelm11.elm = null;//not here, createsim will instanciate
                                                        newelm11.type = type5;
                                                        newelm11.cons = cons5;
                                                        newelm11.userparam = userparam5;
                                                        newelm11.unic = unic5;
                                                        newelm11.issource = 0;
                                                        newelm11.deleted = false;
                                                        newelm11.needprocess = true;
                                                        newelm11._params = params5;
                                                        newelm11.replacedby = -1;
                                                        newelm11.replaceinverted = false;
                                                        newelm11.model = (int)params5[0];
                                                        newelm11.res = 0;
                                                        newyelms.Add(newelm11);
                                                        break;
                                                    case 3:
                                                    case 4:
                                                        if (nbrcons5 != 4)
                                                        {
                                                            answer((uint)yelmcmd.connectiondataanswer, -29);
                                                            return;
                                                        }
                                                        if (params5len != 2)
                                                        {
                                                            answer((uint)yelmcmd.connectiondataanswer, -28);
                                                            return;
                                                        }
                                                        if (zsimsetup.thisisdc) Debug.Log("create CPT  " + params5[0].ToString() + " " + params5[1].ToString() +
                                                         " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                         " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                        Y_ELM newelm25;
                                                        newelm25.elm = null;//not here, createsim will instanciate
                                                        newelm25.type = type5;
                                                        newelm25.cons = cons5;
                                                        newelm25.userparam = userparam5;
                                                        newelm25.unic = unic5;
                                                        newelm25.issource = 0;
                                                        newelm25.deleted = false;
                                                        newelm25.needprocess = true;
                                                        newelm25._params = params5;
                                                        newelm25.replacedby = -1;
                                                        newelm25.replaceinverted = false;
                                                        newelm25.model = (int)params5[0];
                                                        newelm25.res = 0;
                                                        newyelms.Add(newelm25);
                                                        break;
                                                }
                                                break;

                                            case (UInt32)yelmt.y_flipflop:
                                                int flipflopcons = 0;
                                                // Models 0, 2 and 3 take four points, models 1 and 4
                                                // take five, and model 5 takes three. An
                                                // unrecognised model keeps 0, so it passes only when
                                                // no points were sent.
                                                switch ((int)params5[0])
                                                {
                                                    default: break;

                                                    case 0:
                                                    case 2:
                                                    case 3:
                                                        flipflopcons = 4;
                                                        break;

                                                    case 1:
                                                    case 4:
                                                        flipflopcons = 5;
                                                        break;

                                                    case 5:
                                                        flipflopcons = 3;
                                                        break;
                                                }

                                                // One parameter, the model.
                                                if (nbrcons5 == flipflopcons)
                                                {
                                                    if (params5len != 1)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -44);
                                                        return;
                                                    }
                                                    if (zsimsetup.thisisdc) Debug.Log("create FLIPFLOP  " + params5[0].ToString() +
                                                     " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                     " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                    Y_ELM newelm18;
                                                    newelm18.elm = null;//not here, createsim will instanciate
                                                    newelm18.type = type5;
                                                    newelm18.cons = cons5;
                                                    newelm18.userparam = userparam5;
                                                    newelm18.unic = unic5;
                                                    newelm18.issource = 0;
                                                    newelm18.deleted = false;
                                                    newelm18.needprocess = true;
                                                    newelm18._params = params5;
                                                    newelm18.replacedby = -1;
                                                    newelm18.replaceinverted = false;
                                                    newelm18.model = (int)params5[0];
                                                    newelm18.res = 0;
                                                    newyelms.Add(newelm18);
                                                }
                                                else
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -45);
                                                    return;
                                                }
                                                break;

                                            case (UInt32)yelmt.y_logic:

                                                int ncons = 0;

                                                // The point count depends on the model. Models 0, 1,
                                                // 4 to 7 and 10 to 13 take one more than the second
                                                // parameter; others take twice it. With a second
                                                // parameter of 3, model 0 needs 4 points and model 2
                                                // needs 6.
                                                switch ((int)params5[0])
                                                {
                                                    case 0:
                                                    case 1:
                                                    case 4:
                                                    case 5:
                                                    case 6:
                                                    case 7:
                                                    case 10:
                                                    case 11:
                                                    case 12:
                                                    case 13:
                                                        ncons =  1 + (int)params5[1];
                                                        break;

                                                    default:
                                                        ncons = 2*(int)params5[1];
                                                        break;

                                                }

                                                if (nbrcons5 == ncons)
                                                {
                                                    if (params5len != 2)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -46);
                                                        return;
                                                    }
                                                    if (zsimsetup.thisisdc) Debug.Log("create LOGIC  " + params5[0].ToString() + " " + params5[1].ToString() +
                                                     " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                     " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                    Y_ELM newelm20;
                                                    newelm20.elm = null;//not here, createsim will instanciate
                                                    newelm20.type = type5;
                                                    newelm20.cons = cons5;
                                                    newelm20.userparam = userparam5;
                                                    newelm20.unic = unic5;
                                                    newelm20.issource = 0;
                                                    newelm20.deleted = false;
                                                    newelm20.needprocess = true;
                                                    newelm20._params = params5;
                                                    newelm20.replacedby = -1;
                                                    newelm20.replaceinverted = false;
                                                    newelm20.model = (int)params5[0];
                                                    newelm20.res = 0;
                                                    newyelms.Add(newelm20);
                                                }
                                                else
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -47);
                                                    return;
                                                }
                                                break;

                                            // One point and two parameters. The codes -44 and -45
                                            // are the same ones the flipflop checks use.
                                            case (UInt32)yelmt.y_horloge:
                                                int ncons2 = 1;

                                                if (nbrcons5 == ncons2)
                                                {
                                                    if (params5len != 2)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -44);
                                                        return;
                                                    }
                                                    if (zsimsetup.thisisdc) Debug.Log("create HORLOGE  " + params5[0].ToString() + " " + params5[1].ToString() +
                                                     " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString());
                                                    Y_ELM newelm23;
                                                    newelm23.elm = null;//not here, createsim will instanciate
                                                    newelm23.type = type5;
                                                    newelm23.cons = cons5;
                                                    newelm23.userparam = userparam5;
                                                    newelm23.unic = unic5;
                                                    newelm23.issource = 0;
                                                    newelm23.deleted = false;
                                                    newelm23.needprocess = true;
                                                    newelm23._params = params5;
                                                    newelm23.replacedby = -1;
                                                    newelm23.replaceinverted = false;
                                                    newelm23.model = (int)params5[0];
                                                    newelm23.res = 0;
                                                    newyelms.Add(newelm23);
                                                }
                                                else
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -45);
                                                    return;
                                                }
                                                break;

                                            // Four points and two parameters; marked as a source.
                                            case (UInt32)yelmt.y_ercodcs:
                                                if (nbrcons5 == 4)
                                                {
                                                    if (params5len != 2) 
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -36);
                                                        return;
                                                    }
                                                    if (zsimsetup.thisisdc) Debug.Log("create RCODEUSE  " + params5[0].ToString() + " " + params5[1].ToString() +
                                                     " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                     " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                    Y_ELM newelm14;
                                                    newelm14.elm = null;//not here, createsim will instanciate
                                                    newelm14.type = type5;
                                                    newelm14.cons = cons5;
                                                    newelm14.userparam = userparam5;
                                                    newelm14.unic = unic5;
                                                    newelm14.issource = 1;
                                                    newelm14.deleted = false;
                                                    newelm14.needprocess = true;
                                                    newelm14._params = params5;
                                                    newelm14.replacedby = -1;
                                                    newelm14.replaceinverted = false;
                                                    newelm14.model = (int)params5[0];
                                                    newelm14.res = 0;
                                                    newyelms.Add(newelm14);
                                                }
                                                else
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -37);
                                                    return;
                                                }
                                                break;

                                            // Twelve points and one parameter.
                                            case (UInt32)yelmt.y_ecomp4bits:
                                                if (nbrcons5 == 12)
                                                {
                                                    if (params5len != 1)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -38);
                                                        return;
                                                    }
                                                        if (zsimsetup.thisisdc) Debug.Log("create ECOMPAR4BITS  " + params5[0].ToString() +
                                                     " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                     " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                    Y_ELM newelm15;
                                                    newelm15.elm = null;//not here, createsim will instanciate
                                                    newelm15.type = type5;
                                                    newelm15.cons = cons5;
                                                    newelm15.userparam = userparam5;
                                                    newelm15.unic = unic5;
                                                    newelm15.issource = 0;
                                                    newelm15.deleted = false;
                                                    newelm15.needprocess = true;
                                                    newelm15._params = params5;
                                                    newelm15.replacedby = -1;
                                                    newelm15.replaceinverted = false;
                                                    newelm15.model = (int)params5[0];
                                                    newelm15.res = 0;
                                                    newyelms.Add(newelm15);
                                                }
                                                else
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -39);
                                                    return;
                                                }
                                                break;

                                            // Four points and one parameter.
                                            case (UInt32)yelmt.y_detect:
                                                if (nbrcons5 == 4)
                                                {
                                                    if (params5len != 1)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -42);
                                                        return;
                                                    }
                                                    if (zsimsetup.thisisdc) Debug.Log("create EDETECT  " + params5[0].ToString() +
                                                     " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                     " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                    Y_ELM newelm17;
                                                    newelm17.elm = null;//not here, createsim will instanciate
                                                    newelm17.type = type5;
                                                    newelm17.cons = cons5;
                                                    newelm17.userparam = userparam5;
                                                    newelm17.unic = unic5;
                                                    newelm17.issource = 0;
                                                    newelm17.deleted = false;
                                                    newelm17.needprocess = true;
                                                    newelm17._params = params5;
                                                    newelm17.replacedby = -1;
                                                    newelm17.replaceinverted = false;
                                                    newelm17.model = (int)params5[0];
                                                    newelm17.res = 0;
                                                    newyelms.Add(newelm17);
                                                }
                                                else
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -43);
                                                    return;
                                                }
                                                break;

                                            case (UInt32)yelmt.y_diode:
                                                 // Model 1 takes four points; other models take two.
                                                 if((nbrcons5 == 2 && (int)params5[0] != 1) ||
                                                    (nbrcons5 == 4 && (int)params5[0] == 1))
                                                {
                                                    if (params5len != 1)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -34);
                                                        return;
                                                    }
                                                    if (zsimsetup.thisisdc) Debug.Log("create DIODE  " + params5[0].ToString() +
                                                     " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString() +
                                                     " x2=" + cons5[1].x.ToString() + " y2=" + cons5[1].y.ToString());
                                                    Y_ELM newelm13;
                                                    newelm13.elm = null;//not here, createsim will instanciate
                                                    newelm13.type = type5;
                                                    newelm13.cons = cons5;
                                                    newelm13.userparam = userparam5;
                                                    newelm13.unic = unic5;
                                                    newelm13.issource = 0;
                                                    newelm13.deleted = false;
                                                    newelm13.needprocess = true;
                                                    newelm13._params = params5;
                                                    newelm13.replacedby = -1;
                                                    newelm13.replaceinverted = false;
                                                    newelm13.model = (int)params5[0];
                                                    newelm13.res = 0;
                                                    newyelms.Add(newelm13);
                                                }
                                                else
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -35);
                                                    return;
                                                }
                                                break;

                                            // One point and two parameters; marked as a source.
                                            case (UInt32)yelmt.y_emp:
                                                if (nbrcons5 == 1)
                                                {
                                                    if (params5len != 2)
                                                    {
                                                        answer((uint)yelmcmd.connectiondataanswer, -40);
                                                        return;
                                                    }
                                                    if (zsimsetup.thisisdc) Debug.Log("create con " + params5[0].ToString() +
                                                     " x1=" + cons5[0].x.ToString() + " y1=" + cons5[0].y.ToString());
                                                    Y_ELM newelm16;
                                                    newelm16.elm = null;//not here, createsim will instanciate
                                                    newelm16.type = type5;
                                                    newelm16.cons = cons5;
                                                    newelm16.userparam = userparam5;
                                                    newelm16.unic = unic5;
                                                    newelm16.needprocess = true;
                                                    newelm16.issource = 1;
                                                    newelm16.deleted = false;
                                                    newelm16._params = params5;
                                                    newelm16.replacedby = -1;
                                                    newelm16.replaceinverted = false;
                                                    newelm16.model = (int)params5[0];
                                                    newelm16.res = 0;
                                                    newyelms.Add(newelm16);
                                                }
                                                else
                                                {
                                                    answer((uint)yelmcmd.connectiondataanswer, -41);
                                                    return;
                                                }
                                                break;
                                            }
                                        }
                                        // Runs once every record has been read; records of unknown
                                        // kinds or models were skipped and are not in the list.
                                        postcreation(ref sim, ref newyelms, ref ycons, ref newyress);

                                        // A first creation installs the lists at once. A rebuild
                                        // goes to futureyelms, which Main swaps in right after
                                        // this call returns, copying persistent state, before its
                                        // next step; the new Circuit array is already in sim by
                                        // then.
                                        if(reason==0)
                                        {
                                            curyelms = newyelms;
                                            curyress = newyress;
                                        }
                                        else
                                        {
                                            futureyelms = newyelms;
                                        }
                                        // Clears the local; the lists stay reachable through
                                        // curyelms or futureyelms.
                                        newyelms = null;
                                        // Success is sent only after the circuits are built.
                                        answer((uint)yelmcmd.connectiondataanswer, 0);
                                        // Restarts timing so that the first step does not include
                                        // the build time.
                                        if (reason == 0)
                                            QueryPerformanceCounter(out AT);
                                        return;

                                    // Unknown commands get a -1 reply under the connectiondata
                                    // reply id.
                                    default:
                                        answer((uint)yelmcmd.connectiondataanswer,-1);
                                        return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the command pipe. When a caller handle was given, the pipe name includes it in
        /// decimal, so instances started for different callers listen on separate pipes. Returns
        /// the open result.
        /// </summary>
        private static int createincomingpipe()
        {
            string pipename;
            if (hwndcaller == UInt32.MaxValue)
                pipename = "yengine_e";
            else
                pipename = "yengine_e_"+ hwndcaller.ToString();
            Debug.Log("Liscening on "+pipename);
            return openpipeserver(pipename);
        }

        /// <summary>
        /// Closes the command pipe and returns the library's result.
        /// </summary>
        private static int closeincomingpipe()
        {
            return closepipeserver();
        }

        //debug funcs
        private static int test_createoutcomingpipe()
        {
            // Opens the client end of the base pipe name, for local testing.
            return openpipeclient("yengine_e");
        }

        /// <summary>
        /// Writes val in the machine's byte order at pos and advances pos by 4. B must already be
        /// large enough, since nothing grows it.
        /// </summary>
        private static void pushuint(uint val, ref int pos, ref byte[] B)
        {
            byte[] p = BitConverter.GetBytes(val);
            Array.Copy(p, 0, B, pos, 4); pos += p.Length;
        }

        /// <summary>
        /// Same as pushuint, for a signed int.
        /// </summary>
        private static void pushint(int val, ref int pos, ref byte[] B)
        {
            byte[] p = BitConverter.GetBytes(val);
            Array.Copy(p, 0, B, pos, 4); pos += p.Length;
        }

        /// <summary>
        /// Writes the 8 bytes of val at pos and advances pos by 8.
        /// </summary>
        private static void pushdouble(double val, ref int pos, ref byte[] B)
        {
            byte[] p = BitConverter.GetBytes(val);
            Array.Copy(p, 0, B, pos, 8); pos += p.Length;
        }

        /// <summary>
        /// Sends a 12-byte iteration request: the command id, the length, and the value 1 as the
        /// body.
        /// </summary>
        private static void test_request()
        {
            byte[] pg = new byte[4 * 8];
            uint cmdits = (UInt32)yelmcmd.iteration;

            int cmdsits = 0;
            pushuint(cmdits, ref cmdsits, ref pg);
            // Skips the length field, which is filled in once the size is known.
            cmdsits += 4;
            pushuint(1, ref cmdsits, ref pg);

            // Writes the final size, 12, into the length slot.
            Array.Copy(BitConverter.GetBytes(cmdsits), 0, pg, 4, 4);
            writepipeclient((UInt32)cmdsits, pg);
        }

        /// <summary>
        /// Reads one reply from the client pipe with the same framing as the server side, and logs
        /// what it decodes.
        /// </summary>
        private static int test_getanswer()
        {
            if (leninpipeclient() > 8)
            {
                byte[] pg = new byte[8];
                if (readpipeclient(8, 8, pg) == 8)
                {
                    UInt32 cmdid, length;
                    cmdid = BitConverter.ToUInt32(pg, 0);
                    length = BitConverter.ToUInt32(pg, 4);
                    if (length > 8)
                    {
                        length -= 8;
                        // The body may come after its header: the read waits until all of it is in.
                        {
                            pg = new byte[length];
                            if (readpipeclient(length, length, pg) == length)
                            {

                                switch ((yelmcmd)cmdid)
                                {
                                    // Expects an 8-byte body: unic, then a result that is logged
                                    // when non-zero.
                                    case yelmcmd.connectiondataanswer:
                                        if (length != 8) break;
                                        UInt32 unic = BitConverter.ToUInt32(pg, 0);
                                        int ret = BitConverter.ToInt32(pg, 4);
                                        if (ret!= 0 && zsimsetup.thisisdc)
                                            Debug.Log("error " + ret.ToString() + " returned for cmd " + cmdid.ToString("X"));
                                        break;

                                    // Reads unic, a result, and an object count, then for each
                                    // object its type, unic, value count and that many doubles.
                                    case yelmcmd.iterationanswer:
                                        if (length < 8) break;
                                        unic = BitConverter.ToUInt32(pg, 0);
                                        ret = BitConverter.ToInt32(pg, 4);
                                        if(ret != 0)
                                        {
                                            if (zsimsetup.thisisdc)
                                                Debug.Log("error " + ret.ToString() + " returned for cmd " + cmdid.ToString("X"));
                                            break;
                                        }
                                        int objnum = BitConverter.ToInt32(pg, 8);
                                        int cindex = 12;
                                        for (int yel = 0; yel < objnum; yel++)
                                        {
                                            UInt32 elmtype = BitConverter.ToUInt32(pg, cindex); cindex += 4;
                                            UInt32 elmunic = BitConverter.ToUInt32(pg, cindex); cindex += 4;
                                            int nbrelmresponse = BitConverter.ToInt32(pg, cindex); cindex+=4;
                                            for(int eresp=0; eresp<nbrelmresponse; eresp++)
                                            {
                                                double f = BitConverter.ToDouble(pg, cindex); cindex += 8;
                                                if(zsimsetup.thisisdc)
                                                    Debug.Log("obj " + elmunic.ToString("x") + " ["+eresp.ToString()+"] = "+f.ToString("f"));
                                            }
                                        }
                                        break;

                                    default:
                                        if (zsimsetup.thisisdc) Debug.Log("unknown cmd in test answer");
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            return 0;
        }

        private static int test_sendcmd()
        {
            return 0;
        }

        /// <summary>
        /// Entry point. It takes an optional caller window handle in args[0] and opens the command
        /// pipe. It then loops forever: check the caller, handle one command, swap in a rebuilt
        /// entry list, step the circuits, and process the elements. The loop has no exit of its
        /// own; the process ends through Environment.Exit.
        /// </summary>
        static void Main(string[] args)
        {
            // When true, the test client pipe is opened and console keys drive test requests.
            bool shouldtest = false;
            Debug.Log("YENGINE_E 1.007");

            if (args.Length != 0)
            {
                // On a parse failure, TryParse leaves 0, which is not UInt32.MaxValue, so the
                // handle then counts as given.
                UInt32.TryParse(args[0], out hwndcaller);

            }
            zsimsetup.thisish = false;

            long tickspersecond = 0;
            // Needed to convert counter differences into seconds.
            QueryPerformanceFrequency(out tickspersecond);
            // Exits with -1 when the command pipe cannot be opened.
            if (createincomingpipe() < 0)
            {
                Environment.Exit(-1);
            }

            if(shouldtest)
            {
                if (test_createoutcomingpipe() < 0)
                {
                    Environment.Exit(-100002);
                }
            }
          

            // Live state shared with processincomingcmds by reference; it stays null until the
            // first connectiondata.
            List<Y_ELM> curyelms = null;
            List<Y_RES> curyress = null;
            Dictionary<Y_CON, Y_CON2> ycons = null;
            Circuit[] sim = null;
                
            // Starting reading for elapsed-time measurement.
            QueryPerformanceCounter(out AT);

            // Rebuilt entry list waiting to replace curyelms.
            List<Y_ELM> futureyelms = null;

            // Time of the last caller-window check. Differences of int tick counts stay correct
            // across wraparound, because C# integer arithmetic is unchecked by default.
            int lastcallercheck = Environment.TickCount;
            // While this is above zero, a stepped pass skips element processing and counts it
            // down.
            int tickPermode = 0;
            while (true)
            {
                // Checks the caller about every 100 ms and exits with code 1 once its window is
                // gone.
                if (Environment.TickCount - lastcallercheck > 100)
                {
                    lastcallercheck = Environment.TickCount;
                    if (hwndcaller != UInt32.MaxValue)
                    {
                        if (!IsWindow(hwndcaller))
                            Environment.Exit(1);
                    }
                }

                // At most one command is handled per pass, so a queue of commands is worked off
                // over several passes.
                processincomingcmds(ref sim, ref curyelms, ref futureyelms, ref ycons, ref curyress);

                // With nothing to swap, the loop sleeps 10 ms. This also happens while the
                // simulation runs, so each step covers at least about that much real time.
                if (futureyelms == null)
                {
                    Thread.Sleep(10);
                }
                else
                {
                    // Fast path: while both lists hold the same unic at the same index, persistent
                    // data is copied from index to index.
                    int yel = 1;
                    for (; yel < curyelms.Count; yel++)
                    {
                        // The fast path stops at the first entry whose unic has the top bit set;
                        // the search loop below also skips such entries.
                        if ((curyelms[yel].unic & 0x80000000) != 0) break; //empty unic
                        // Stops at the first index where the lists differ, and the search loop
                        // below carries on from there.
                        if (yel >= futureyelms.Count) break;
                        if (curyelms[yel].unic != futureyelms[yel].unic) break;

                        // Deleted or absorbed entries have no element to copy to or from.
                        if (curyelms[yel].deleted) continue;
                        if (futureyelms[yel].deleted) continue;

                        if (curyelms[yel].replacedby != -1) continue;
                        if (futureyelms[yel].replacedby != -1) continue;

                        // Kinds without a case below keep no state across a rebuild.
                        switch (curyelms[yel].type)
                        {
                            default: continue;

                            case (uint)yelmt.y_logic:
                                // A failed cast or copy is ignored, and that entry starts with its
                                // default state.
                                try
                                {
                                    ((electric.elogic)futureyelms[yel].elm).
                                    setpersistentdata(((electric.elogic)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_flipflop:
                                try
                                {
                                    ((electric.eflipflop)futureyelms[yel].elm).
                                    setpersistentdata(((electric.eflipflop)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_horloge:
                                try
                                {
                                    ((electric.ehorloge)futureyelms[yel].elm).
                                    setpersistentdata(((electric.ehorloge)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_detect:
                                try
                                {
                                    ((electric.edetect)futureyelms[yel].elm).
                                    setpersistentdata(((electric.edetect)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_ercodcs:
                                try
                                {
                                    ((electric.ercodcs)futureyelms[yel].elm).
                                    setpersistentdata(((electric.ercodcs)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_contacteur:
                                try
                                {
                                    ((electric.econtact)futureyelms[yel].elm).
                                    setpersistentdata(((electric.econtact)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_cpt:
                                try
                                {
                                    ((electric.ecpt)futureyelms[yel].elm).
                                    setpersistentdata(((electric.ecpt)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_dcsource:
                                try
                                {
                                    ((DCVoltageSource)futureyelms[yel].elm).
                                    setpersistentdata(((DCVoltageSource)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_emp:
                                try
                                {
                                    ((electric.econ)futureyelms[yel].elm).
                                    setpersistentdata(((electric.econ)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_in:
                                try
                                {
                                    ((Resistor)futureyelms[yel].elm).
                                    setpersistentdata(((Resistor)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_resistance:
                                try
                                {
                                    ((Resistor)futureyelms[yel].elm).
                                    setpersistentdata(((Resistor)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_coil:
                                try
                                {
                                    ((electric.ecoil)futureyelms[yel].elm).
                                    setpersistentdata(((electric.ecoil)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_valdrv:
                                try
                                {
                                    ((electric.ecoil)futureyelms[yel].elm).
                                    setpersistentdata(((electric.ecoil)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_lampe:
                                try
                                {
                                    ((electric.ein)futureyelms[yel].elm).
                                    setpersistentdata(((electric.ein)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_sensor:
                                try
                                {
                                    ((electric.esensor)futureyelms[yel].elm).
                                    setpersistentdata(((electric.esensor)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_out:
                                try
                                {
                                    ((electric.eout)futureyelms[yel].elm).
                                    setpersistentdata(((electric.eout)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_microsc:
                                try
                                {
                                    ((electric.emiscelec)futureyelms[yel].elm).
                                    setpersistentdata(((electric.emiscelec)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;

                            case (uint)yelmt.y_mot:
                                
                                try
                                {
                                    ((electric.emot)futureyelms[yel].elm).
                                    setpersistentdata(((electric.emot)curyelms[yel].elm).
                                    getpersistentdata());
                                }
                                catch (Exception)
                                { }
                                break;
                        }
                    }

                    // Remaining entries are matched by unic anywhere in the new list. The inner
                    // loop has no break, so every new entry with the same unic receives the data.
                    for (; yel < curyelms.Count; yel++)
                    {
                       
                        // Entries whose unic has the top bit set are not searched for.
                        if ((curyelms[yel].unic & 0x80000000) == 0)
                        for(int x = 1; x<futureyelms.Count; x++)
                        {
                            if (curyelms[yel].unic != futureyelms[x].unic) continue;
                            if (curyelms[yel].deleted) continue;
                            if (futureyelms[x].deleted) continue;

                            if (curyelms[yel].replacedby != -1) continue;
                            if (futureyelms[x].replacedby != -1) continue;

                            switch (curyelms[yel].type)
                            {
                                // Kinds without a case go on to the next candidate.
                                default:continue;

                                case (uint)yelmt.y_flipflop:
                                    try
                                    {
                                        ((electric.eflipflop)futureyelms[x].elm).
                                        setpersistentdata(((electric.eflipflop)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_logic:
                                    try
                                    {
                                        ((electric.elogic)futureyelms[x].elm).
                                        setpersistentdata(((electric.elogic)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_horloge:
                                    try
                                    {
                                        ((electric.ehorloge)futureyelms[x].elm).
                                        setpersistentdata(((electric.ehorloge)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_detect:
                                    try
                                    {
                                        ((electric.edetect)futureyelms[x].elm).
                                        setpersistentdata(((electric.edetect)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_cpt:
                                    try
                                    {
                                        ((electric.ecpt)futureyelms[x].elm).
                                        setpersistentdata(((electric.ecpt)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_ercodcs:
                                    try
                                    {
                                        ((electric.ercodcs)futureyelms[x].elm).
                                        setpersistentdata(((electric.ercodcs)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_dcsource:
                                    try
                                    {
                                        ((DCVoltageSource)futureyelms[x].elm).
                                        setpersistentdata(((DCVoltageSource)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_emp:
                                    try
                                    {
                                        ((electric.econ)futureyelms[x].elm).
                                        setpersistentdata(((electric.econ)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_in:
                                    try
                                    {
                                        ((Resistor)futureyelms[x].elm).
                                        setpersistentdata(((Resistor)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_resistance:
                                    try
                                    {
                                        ((Resistor)futureyelms[x].elm).
                                        setpersistentdata(((Resistor)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_coil:
                                    try
                                    {
                                        ((electric.ecoil)futureyelms[x].elm).
                                        setpersistentdata(((electric.ecoil)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_valdrv:
                                    try
                                    {
                                        ((electric.ecoil)futureyelms[x].elm).
                                        setpersistentdata(((electric.ecoil)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_lampe:
                                    try
                                    {
                                        ((electric.ein)futureyelms[x].elm).
                                        setpersistentdata(((electric.ein)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_contacteur:
                                    try
                                    {
                                        ((electric.econtact)futureyelms[x].elm).
                                        setpersistentdata(((electric.econtact)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_sensor:
                                    try
                                    {
                                        ((electric.esensor)futureyelms[x].elm).
                                        setpersistentdata(((electric.esensor)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_microsc:
                                    try
                                    {
                                        ((electric.emiscelec)futureyelms[x].elm).
                                        setpersistentdata(((electric.emiscelec)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_out:
                                    try
                                    {
                                        ((electric.eout)futureyelms[x].elm).
                                        setpersistentdata(((electric.eout)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;

                                case (uint)yelmt.y_mot:

                                    try
                                    {
                                        ((electric.emot)futureyelms[x].elm).
                                        setpersistentdata(((electric.emot)curyelms[yel].elm).
                                        getpersistentdata());
                                    }
                                    catch (Exception)
                                    { }
                                    break;
                            }
                        }
                    }

                    // The new list replaces the current one, and curyress is left as it was.
                    curyelms = futureyelms;
                    futureyelms = null;
                }

                       
                // Test mode only: the plus key calls test_sendcmd, the minus key sends an
                // iteration request, and then one reply is read if one is queued.
                if(shouldtest)
                {
                    if (Console.KeyAvailable)
                    {
                        ConsoleKeyInfo key = Console.ReadKey(true);
                        if (ConsoleKey.Add == key.Key)
                        {
                            test_sendcmd();
                        }
                        if (ConsoleKey.Subtract == key.Key)
                        {
                            test_request();
                        }
                    }
                    test_getanswer();
                }

                // Steps only once a simulation and its entries exist.
                if (sim != null)
                {
                    if (curyelms != null)
                    {
                        long AT2;
                        QueryPerformanceCounter(out AT2);
                        // Elapsed counter ticks since the last pass, converted to seconds. For
                        // example, 160000 ticks at 10000000 per second give 0.016 s.
                        long diff = AT2 - AT; AT = AT2;
                        double DT = (double)diff / tickspersecond;

                        if (DT > 0)
                        {
                            

                            // Mode -10 runs ten times faster and mode 10 ten times slower, so
                            // 0.016 s becomes 0.16 s or 0.0016 s.
                            if (simmode == -10) DT *= 10;
                            if (simmode == 10) DT /= 10;

                            // The circuits advance while running, or in step mode (-1) when a step
                            // is pending.
                            if ((simmode != -1) || simdoastep > 0)
                            {
                                // Simulated time grows by the step handed to the circuits.
                                ges += DT;

                                // Each Circuit is analysed and ticked on its own through
                                // Parallel.For, which returns only after every circuit has
                                // finished.
                                Parallel.For(0, sim.Length, cs =>
                                {
                                    sim[cs].timeStep = DT;

                                    // Each pass calls analyze, then runs one tick of length DT.
                                    sim[cs].analyze();
                                    sim[cs].doTicks(1);
                                });
                                // In step mode, the circuits used the measured time, but element
                                // processing and globales get 1.0.
                                if(simmode == -1 && simdoastep > 0) DT = 1.0;
                            }
                            
                            if (simdoastep > 0 || simmode != -1)
                            {
                                if (simmode == -1 && simdoastep > 0)
                                {
                                    DT = 1.0;
                                    // Uses up the pending step that triggered this pass.
                                    simdoastep--;
                                }

                                // Element processing runs after the circuits, on this thread, in
                                // index order, so it sees the results of this tick.
                                if (tickPermode > 0) tickPermode--;
                                else
                                {
                                    // Starts at 0, but the Ground placeholder has needprocess
                                    // false and is skipped.
                                    for (int yel = 0; yel < curyelms.Count; yel++)
                                    {
                                        if (!curyelms[yel].needprocess) continue;
                                        // Absorbed, deleted and unbuilt entries have no element to
                                        // process.
                                        if (curyelms[yel].elm == null) continue;

                                        switch (curyelms[yel].type)
                                        {
                                            case (int)yelmt.y_horloge:
                                                ((electric.ehorloge)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_flipflop:
                                                ((electric.eflipflop)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_logic:
                                                ((electric.elogic)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_ecomp4bits:
                                                ((electric.ecomp4bits)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_detect:
                                                ((electric.edetect)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_ercodcs:
                                                ((electric.ercodcs)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_diode:
                                                ((electric.ediode)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_cpt:
                                                ((electric.ecpt)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_in:
                                                ((electric.ein)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_dcsource:
                                                ((DCVoltageSource)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            // Receives its own Circuit and the entry list, both by
                                            // reference.
                                            case (int)yelmt.y_emp:
                                                ((electric.econ)curyelms[yel].elm).
                                                    Process(DT, ref sim[curyelms[yel].res], ref curyelms);
                                                break;

                                            case (int)yelmt.y_ac:
                                                ((ACVoltageSource)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_mot:
                                                ((electric.emot)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            // Wires have nothing to process.
                                            case (int)yelmt.y_wire:
                                                break;
                                            // Coils also receive the entry list by reference.
                                            case (int)yelmt.y_coil:
                                                ((electric.ecoil)curyelms[yel].elm).
                                                    Process(DT, ref curyelms);
                                                break;
                                            case (int)yelmt.y_valdrv:
                                                ((electric.ecoil)curyelms[yel].elm).
                                                    Process(DT, ref curyelms);
                                                break;
                                            case (int)yelmt.y_lampe:
                                                ((electric.ein)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_contacteur:
                                                ((electric.econtact)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_sensor:
                                                ((electric.esensor)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_microsc:
                                                ((electric.emiscelec)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                            case (int)yelmt.y_out:
                                                ((electric.eout)curyelms[yel].elm).
                                                    Process(DT);
                                                break;
                                        }
                                    }
                                }
                            }

                            // Reported as globales in the next iteration reply.
                            globales = DT;
                        }
                    }
                }
            }
        }
    }
}
