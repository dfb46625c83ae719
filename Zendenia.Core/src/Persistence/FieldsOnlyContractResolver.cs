using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Serialization;

namespace Zendenia.Core.Persistence
{
    /// <summary>
    /// Serializes public fields only, so computed properties (Vec3.Length, Aabb.Center, ...)
    /// never reach the JSON-lines files.
    /// </summary>
    public sealed class FieldsOnlyContractResolver : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            List<MemberInfo> members = base.GetSerializableMembers(objectType);
            members.RemoveAll(member => !(member is FieldInfo field) || !field.IsPublic);
            return members;
        }
    }
}
