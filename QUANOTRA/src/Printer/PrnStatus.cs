/*
 * Printer operation states, numbered explicitly from 0 to 5.
 */
namespace QUANOTRA.Printer
{
    public enum PrnStatus
    {
        Stop=0,
        Ready=1,
        Start=2,
        PrintNow=3,
        Done=4,
        Break=5,
    }
}
