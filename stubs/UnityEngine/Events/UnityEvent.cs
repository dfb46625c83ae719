// Stand-in for the game engine's listener list (UnityEngine.Events.UnityEvent), written from this project's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Listeners run in the order they were added when Invoke is called; an exception in one is
    /// logged and the rest still run.
    /// </summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
            {
                try
                {
                    listener();
                }
                catch (Exception exception)
                {
                    Debug.LogError(exception.ToString());
                }
            }
        }
    }
}
