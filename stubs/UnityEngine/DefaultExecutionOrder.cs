// Stand-in for the game engine's script order attribute (UnityEngine.DefaultExecutionOrder), written from this project's calls.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Lower orders get Start, Update, LateUpdate and OnApplicationQuit first; equal orders keep
    /// creation order.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
