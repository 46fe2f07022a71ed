namespace SharpCircuit.src
{
    /// <summary>
    /// Resistances that stand for an open or a closed path, hydraulic and electric, and the smallest flow.
    /// </summary>
    static class hcste
    {
        public const double RINF = 1e12;
        public const double REPSILON = 1e-6;
        public const double RINF_E = 1e7;
        public const double REPSILON_E = 1e-6;
        public const double AEPSILON = 1e-9;
    }
}
