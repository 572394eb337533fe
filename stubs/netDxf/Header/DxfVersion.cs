// Stand-in for the netDxf library, written from its callers and the DXF format.
namespace netDxf.Header;

/// <summary>DXF database versions; each value is the number of its $ACADVER code (AC1024 = 1024).</summary>
public enum DxfVersion
{
    Unknown = 0,
    AutoCad10 = 1006,
    AutoCad12 = 1009,
    AutoCad13 = 1012,
    AutoCad14 = 1014,
    AutoCad2000 = 1015,
    AutoCad2004 = 1018,
    AutoCad2007 = 1021,
    AutoCad2010 = 1024,
    AutoCad2013 = 1027,
    AutoCad2018 = 1032
}
