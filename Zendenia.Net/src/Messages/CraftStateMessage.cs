using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: the recipe list for the open craft station.
/// One array per concern keeps the DTO plain (string[] + bool[], no nested enum).</summary>
public struct CraftStateMessage : NetworkMessage
{
    public bool Close;
    public bool NearWorkbench;
    public bool NearStove;
    public bool StoveLit;
    public int HouseId;
    public int WorkbenchStructureId;
    public int StoveStructureId;
    public string[] RecipeIds;
    /// <summary>
    /// Parallel to RecipeIds: Craftable[i] belongs to RecipeIds[i], so both arrays need equal
    /// length.
    /// </summary>
    public bool[] Craftable;
}
