namespace SelroVia.Desktop.ViewModels;

/// <summary>Flat record holding one row of values.</summary>
public sealed record InspectionRecord(string[] Values);
