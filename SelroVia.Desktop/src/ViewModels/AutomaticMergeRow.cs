/*
 * One table row of conflict-free merge counts; each side's total adds the shared records, and the
 * grand total counts them once.
 */
namespace SelroVia.Desktop.ViewModels;

public sealed record AutomaticMergeRow(string Label, int LeftOnly, int Common, int RightOnly)
{
    public int LeftTotal => LeftOnly + Common;

    public int RightTotal => RightOnly + Common;

    public string LeftOnlyHint => $"davon {LeftOnly} nur links";

    public string RightOnlyHint => $"davon {RightOnly} nur rechts";

    public int Total => LeftOnly + Common + RightOnly;
}
