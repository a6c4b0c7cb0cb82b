using PelvaVan.Models;

namespace PelvaVan.Services;

/// <summary>One student paired with their evaluation row — the Marks print's ROW unit.</summary>
public record StudentMarks(Student Student, Evaluation? Eval);
