/*
 * Holds loaded bytes with their callback until HandleMessage runs, which passes the bytes on
 * through SafeInvoke and skips a null callback.
 */
using System;

namespace AnimalModule
{
    public class BytesLoadMessage : IMessage
    {
        private byte[] _loadData;
        private Action<byte[]> _completeCb;

        public BytesLoadMessage(byte[] loadData, Action<byte[]> completeCb)
        {
            _loadData = loadData;
            _completeCb = completeCb;
        }

        public void HandleMessage()
        {
            _completeCb.SafeInvoke(_loadData);
        }
    }
}
