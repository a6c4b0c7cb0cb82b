namespace PelvaVan.Services;

/// <summary>Order of the roll numbers given to promoted students.</summary>
public enum RollOrder
{
    OldOrder,
    BoysThenGirls,
    ByName
}
