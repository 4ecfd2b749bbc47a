/*
 * Carries text from a file read to the main-thread queue; handling it passes the text, which is
 * null if the read failed, to the callback.
 */
using System;

namespace AnimalModule
{
    public class TextLoadMessage : IMessage
    {
        private string _loadData;
        private Action<string> _completeCb;

        public TextLoadMessage(string loadData, Action<string> completeCb)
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
