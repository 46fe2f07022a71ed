namespace SharpCircuit.src
{
    /// <summary>
    /// Message ids of the pipe protocol with the calling program.
    /// </summary>
    enum yelmcmd : uint
    {
        AMsg = 1,
        AMsgAnswer = 2,
        connectiondata = 3,
        connectiondataanswer = 4,
        iteration = 5,
        iterationanswer = 6,
        changeval = 7,
        changerecordstat = 8,
        simdoastep = 9,
        closesim = 10
    }
}
