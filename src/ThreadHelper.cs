/*
 * Runs queued actions on one background thread owned by a singleton that survives scene loads.
 * AddAction appends to a pending delegate, and the worker loop takes the whole batch under a lock,
 * then invokes each entry in turn. Destroying the component sets a static flag that ends the loop
 * at its next check.
 */
using System;
using System.Threading;
using UnityEngine;

namespace AnimalModule
{
    public class ThreadHelper : MonoBehaviour
    {
        static ThreadHelper _instance;

        public static ThreadHelper Instance
        {
            get
            {
                // AddComponent runs Awake right away, so the worker thread starts before _instance
                // is assigned.
                if (_instance == null)
                {
                    GameObject obj = new GameObject("ThreadHelper");
                    DontDestroyOnLoad(obj);
                    _instance = obj.AddComponent<ThreadHelper>();
                }

                return _instance;
            }
        }

        Thread _loadThread;
        Action _loadAction;
        object _locker = new object();
        /// <summary>
        /// Being static, this flag is shared by all instances.
        /// </summary>
        static bool _threadAbort;
        void Awake()
        {
            Debug.Log("<color=red>启动加载线程</color>");
            _threadAbort = false;

            _loadThread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        if (_threadAbort)
                        {
                            break;
                        }

                        Action action;
                        lock (_locker)
                        {
                            // Taking the batch out under the lock lets AddAction keep appending
                            // while it runs, and each queued action runs once.
                            action = _loadAction;
                            _loadAction = null;
                        }

                        if (action != null)
                        {
                            // Invoking each entry separately keeps one throwing action from
                            // skipping the rest of the batch.
                            foreach (Action item in action.GetInvocationList())
                            {
                                try
                                {
                                    item();
                                }
                                catch (Exception ex)
                                {
                                    Debug.LogError(ex.Message);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(ex.Message);
                        // An exception outside the actions ends the loop and with it the thread.
                        break;
                    }                    
                }
            });

            // A background thread does not keep the process alive at exit.
            _loadThread.IsBackground = true;
            _loadThread.Start();
        }

        public void AddAction(Action action)
        {
            lock (_locker)
            {
                _loadAction += action;
            }
        }

        private void OnDestroy()
        {
            Debug.Log("<color=red>结束线程</color>");
            _threadAbort = true;
            _loadAction = null;
        }
    }
}
