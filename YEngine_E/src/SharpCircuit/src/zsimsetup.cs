/*
 * Holds nine global on/off switches as mutable static fields that any code can read or set; only
 * usepidforh and wireisresistor_e start true.
 */
namespace SharpCircuit.src
{
    /// <summary>
    /// Switches of the simulation setup.
    /// </summary>
    static class zsimsetup
    {
        public static bool thisish = false;
        public static bool thisisdc = false;
        public static bool usepidforh = true;
        public static bool usegraph = false;
        public static bool wireisresistore = false;
        public static bool wireisresistor_e = true;
        public static bool preoptimizereplacewires = false;
        public static bool preoptimizedeleteunconnected = false;
        public static bool matrixfractione = false;
    }
}
