/*
 * Gives each of 22 element kinds an explicit uint value from 0 to 21 with no gaps; because every
 * value is written out, a new kind takes the next free number, 22.
 */
namespace SharpCircuit.src
{
    /// <summary>
    /// Part types of the element list that connectiondata sends.
    /// </summary>
    enum yelmt : uint
    {
        y_dcsource = 0,
        y_ac = 1,
        y_resistance = 2,
        y_wire = 3,
        y_coil = 4,
        y_contacteur = 5,
        y_out = 6,
        y_microsc = 7,
        y_mot = 8,
        y_valdrv = 9,
        y_in = 10,
        y_cpt = 11,
        y_lampe = 12,
        y_diode = 13,
        y_ercodcs = 14,
        y_ecomp4bits = 15,
        y_emp = 16,
        y_detect = 17,
        y_flipflop = 18,
        y_horloge = 19,
        y_logic = 20,
        y_sensor = 21
    }
}
