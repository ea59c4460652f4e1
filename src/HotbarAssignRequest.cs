/// <summary>
/// Request body that assigns an inventory slot to a hotbar slot.
/// </summary>
public class HotbarAssignRequest
{
    public int HotbarSlot { get; set; }
    
    public int InventorySlot { get; set; }
}
