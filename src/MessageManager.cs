/*
 * A persistent Unity component that queues IMessage objects from any thread and runs them on the
 * main thread. AddMessage appends under a lock, and each Update handles the queued messages and
 * then clears the list under the same lock. Init must run before Instance is used.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AnimalModule
{
    public class MessageManager : MonoBehaviour
    {
        private static MessageManager _instance;

        public static MessageManager Instance { get { return _instance; } }

        public static void Init()
        {
            Debug.Log("MessageManager Init");
            GameObject messageManagerObj = new GameObject("MessageManager");
            DontDestroyOnLoad(messageManagerObj);
            _instance = messageManagerObj.AddComponent<MessageManager>();
        }

        private object _locker = new object();

        private List<IMessage> _messageList = new List<IMessage>();

        /// <summary>
        /// HandleMessage runs while the lock is held, so an AddMessage call from another thread
        /// waits until this frame's batch is handled and cleared.
        /// </summary>
        private void Update()
        {
            lock (_locker)
            {
                if (_messageList != null)
                {
                    foreach (var message in _messageList)
                    {
                        message.HandleMessage();
                    }
                    _messageList.Clear();
                }
            }
        }

        public void AddMessage(IMessage message)
        {
            lock (_locker)
            {
                _messageList.Add(message);
            }
        }
    }
}
