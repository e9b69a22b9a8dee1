/*
 * Carries the pairing stage raised by Common.PairingUpdate to MainWindow's handler.
 */
using System;

namespace Talnoren.WinDACPUtility.ServiceManagers
{
    public class PairingUpdateEventArgs : EventArgs
    {
        public PairingUpdateEventArgs(PairingUpdateType type)
        {
            Type = type;
        }

        public PairingUpdateType Type { get; private set; }
    }
}
