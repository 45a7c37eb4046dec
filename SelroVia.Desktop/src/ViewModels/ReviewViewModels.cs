/*
 * Records that shape one review proposal and one field comparison for display, turning entry data
 * into labels, visibility flags and background colours. ProposalRow handles entries of kind
 * "Markierung" differently: it uses their context as the heading and leaves the separate context
 * empty.
 */
using System.Collections.Generic;
using SelroVia.Core;

namespace SelroVia.Desktop.ViewModels;

public sealed record ProposalRow(
    string Source,
    string Status,
    ReadableEntry Entry,
    string Extra = "",
    NoteTextDraft? Editor = null,
    bool EditingEnabled = true)
{
    /// <summary>
    /// Any source other than "left" or "right" is labelled as both sides.
    /// </summary>
    public string SourceLabel => Source switch
    {
        "left" => "Links",
        "right" => "Rechts",
        _ => "Links + Rechts"
    };
    public string Heading => Entry.Kind == "Markierung" ? Entry.Context : Entry.Title;
    /// <summary>
    /// While an editor is attached, its text replaces the entry body.
    /// </summary>
    public string Text => Editor?.Text ?? Entry.Body;
    public string Context => Entry.Kind == "Markierung" ? "" : Entry.Context;
    public string Color => Entry.Color;
    public string ColorLabel => Entry.Fields.GetValueOrDefault("Farbe", "");
    public string Tags => Entry.Tags;
    public bool ShowHeading => Heading.Length > 0;
    public bool HasContext => Context.Length > 0;
    public bool HasTags => Tags.Length > 0;
    public bool HasExtra => Extra.Length > 0;
    public bool CanEdit => Editor is not null && EditingEnabled;
    /// <summary>
    /// Text and editor are mutually exclusive: the text shows exactly when editing is unavailable.
    /// </summary>
    public bool ShowText => !CanEdit;
}

public sealed record ComparisonFieldRow(string Label, string Left, string Middle, string Right, bool Changed)
{
    public bool ShowSides => Changed;
    public bool HasMiddle => Middle.Length > 0;
    /// <summary>
    /// Only changed fields get a tint, with the left side and right side in different colours.
    /// </summary>
    public string LeftBackground => Changed ? "#FFF0E8" : "Transparent";
    public string RightBackground => Changed ? "#E8F4EA" : "Transparent";
}
