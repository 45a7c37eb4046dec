/*
 * Holds attribution constants for the upstream project and loads its license text once, from a
 * manifest resource embedded in this assembly.
 */
using System;
using System.IO;
using System.Reflection;

namespace SelroVia.Desktop;

public static class CreditsInfo
{
    public const string UpstreamUrl = "https://code.example/upstream-author/go-library-merger";
    public const string Copyright = "Copyright (c) 2020 Jane Example (janeexample)";
    public const string UpstreamCommit = "f613c909aee00c244baaa80f710ae0fe55fee3c1";

    /// <summary>
    /// Requires the manifest resource "SelroVia.UpstreamLicense" embedded in this assembly.
    /// </summary>
    private static string ReadLicense()
    {
        using Stream stream = typeof(CreditsInfo).Assembly.GetManifestResourceStream("SelroVia.UpstreamLicense")
            ?? throw new InvalidOperationException("Die eingebettete MIT-Lizenz fehlt.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Set once, when the class is first used. A missing resource makes that
    /// InvalidOperationException surface as a TypeInitializationException, and the type then stays
    /// unusable.
    /// </summary>
    public static string LicenseText { get; } = ReadLicense();
}
