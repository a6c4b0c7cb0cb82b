using PelvaVan.Models;

namespace PelvaVan.ViewModels;

/// <summary>One component maximum of a subject's marks scheme on the Marks page.</summary>
public class MaxItem : ObservableObject
{
    private int? value;

    public int Index { get; init; }
    public string Label { get; init; } = "";
    public int? Value { get => value; set => SetField(ref this.value, value); }

    /// <summary>Components from the ninth on are summative, as GradeCalc counts them.</summary>
    public bool IsSummative => Index >= Evaluation.FeCount;
}
