/*
 * Declares two callback types: one receiving selections as an int array, and one taking no
 * arguments.
 */
namespace unitChanels {
    public delegate void TOnAddSelectionsEvent(int[] Selections);
    public delegate void TOnBeforeAddSelectionsEvent();
}
