/*
 * Stages and failures on which MainWindow switches pages or shuts down.
 */
namespace Talnoren.WinDACPUtility.ServiceManagers
{
    public enum PairingUpdateType
    {
        SearchingForLibrary,
        PairingComplete,
        BonjourError,
        BonjourServiceNotFound,
    }
}
