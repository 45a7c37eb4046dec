using System.Collections.ObjectModel;
using SelroVia.Core;
namespace SelroVia.Desktop.ViewModels;

/// <summary>Archive tree node; folders and files intentionally share this type.</summary>
public sealed class ArchiveNode
{
    public ArchiveNode(string name)
    {
        Name = name;
        // Starts empty for files as well as folders; only File tells the two apart.
        Children = [];
    }

    public string Name { get; }
    public InspectionFile? File { get; set; }
    public ObservableCollection<ArchiveNode> Children { get; }
}
