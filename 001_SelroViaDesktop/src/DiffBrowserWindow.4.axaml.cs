using Avalonia.Controls;
using SelroVia.Desktop.ViewModels;

namespace SelroVia.Desktop;

public partial class DiffBrowserWindow : Window
{
}
