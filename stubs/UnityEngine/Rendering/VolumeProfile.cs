// Stand-in for the game engine's post-processing profile (UnityEngine.Rendering.VolumeProfile), written from this project's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>A list of effect settings, at most one of each type.</summary>
    public sealed class VolumeProfile : ScriptableObject
    {
        private readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a new effect of type T; a second one of the same type is refused.</summary>
        public T Add<T>(bool overrides) where T : VolumeComponent, new()
        {
            foreach (VolumeComponent existing in components)
            {
                if (existing is T)
                {
                    throw new InvalidOperationException("Component already exists in the volume");
                }
            }
            T component = new T();
            components.Add(component);
            return component;
        }
    }
}
