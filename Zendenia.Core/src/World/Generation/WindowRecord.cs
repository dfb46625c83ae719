using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zendenia.Core.Math;
using Zendenia.Core.Physics;

namespace Zendenia.Core.World.Generation
{
    /// <summary>
    /// ZendeniaModel.cs imports this type through an alias, so moving or renaming it touches that
    /// file too.
    /// </summary>
    [Serializable]
    public struct WindowRecord
    {
        public float Line;
        public bool AlongX;
        public float From, To;
        public float Bottom, Top;
    }
}
