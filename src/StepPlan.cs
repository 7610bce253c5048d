/*
 * Holds one build step's key, redo decision, reasons and uncertainty flag.
 */
namespace RecompCook;

public sealed record StepPlan(BuildStep Step, string Key, bool Redo, IReadOnlyList<string> Reasons, bool Unsure = false);
