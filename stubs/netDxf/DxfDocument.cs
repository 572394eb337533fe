// Stand-in for the netDxf library, written from its callers and the DXF format.
using netDxf.Collections;
using netDxf.Header;

namespace netDxf;

/// <summary>An ASCII DXF drawing: its version and model-space entities with their layers and linetypes.</summary>
public sealed class DxfDocument
{
    public DxfDocument(DxfVersion version)
    {
        Version = version;
    }

    internal DxfVersion Version { get; }

    public DrawingEntities Entities { get; } = new();

    /// <summary>
    /// Reads an ASCII DXF file of AutoCAD 2000 or later; older versions throw a
    /// NotSupportedException saying "DXF file version not supported".
    /// </summary>
    public static DxfDocument Load(string file) => DxfReader.Read(file);

    /// <summary>Writes HEADER, TABLES (LTYPE, LAYER), ENTITIES and EOF in this document's version.</summary>
    public void Save(string file) => DxfWriter.Write(this, file);

    internal static bool IsSupported(DxfVersion version) => version >= DxfVersion.AutoCad2000;

    internal static NotSupportedException VersionNotSupported(string token) =>
        new($"DXF file version not supported: {token}. Only AutoCAD 2000 (AC1015) and later can be read and written.");
}
