using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SelroVia.Desktop;

public sealed partial class WindowLayoutStore
{
    /// <summary>
    /// Reads the layouts saved by Set; a missing or broken file gives none. With validOnly, layouts
    /// that fail IsValid are left out.
    /// </summary>
    private Dictionary<string, WindowLayout> Read(bool validOnly)
    {
        try
        {
            var values = JsonSerializer.Deserialize<Dictionary<string, WindowLayout>>(File.ReadAllText(path), JsonOptions) ?? [];
            return values.Where(x => x.Value != null && (!validOnly || x.Value.IsValid)).ToDictionary(x => x.Key, x => x.Value);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }
}
