using Mirror;
using UnityEngine;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: full world items snapshot on connect.</summary>
public struct WorldItemsSnapshotMessage : NetworkMessage
{
    public bool Reset;
    /// <summary>
    /// Parallel arrays: index i of each describes one item, so all five must have equal length.
    /// </summary>
    public uint[] Ids;
    public string[] ItemIds;
    public int[] Counts;
    public Vector3[] Positions;
    public float[] Yaws;
}
