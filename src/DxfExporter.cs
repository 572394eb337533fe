/*
 * Writes CamPolylines to an AutoCAD 2010 DXF as 2D polylines, copying the closed flag and each
 * vertex's X, Y and bulge. No layer, colour or linetype is written.
 */
using System;
using System.Collections.Generic;
using netDxf;
using netDxf.Entities;
using netDxf.Header;

namespace CalneDex;

/// <summary>
/// DXF 2D 多段线导出器，将 CamPolyline 列表保存为标准 DXF 文件
/// </summary>
public static class DxfExporter
{
    /// <summary>
    /// 将一组 CamPolyline 保存为 DXF 文件
    /// </summary>
    /// <param name="filePath">保存路径</param>
    /// <param name="polylines">多段线集合</param>
    public static void SavePolylines(string filePath, IEnumerable<CamPolyline> polylines)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("DXF 路径为空。");

        var doc = new DxfDocument(DxfVersion.AutoCad2010);

        foreach (var pl in polylines)
        {
            // Null and vertex-less polylines are skipped, so empty input still saves a document
            // with no entities.
            if (pl == null || pl.NumberOfVertices == 0)
            {
                continue;
            }
            var dxfPolyline = new Polyline2D();
            dxfPolyline.IsClosed = pl.IsClosed;
            int numVerts = pl.NumberOfVertices;
            for (int i = 0; i < numVerts; i++)
            {
                CamVector2 p = pl.GetPointAt(i);
                double b = pl.GetBulgeAt(i);
                // A vertex's bulge describes the segment from that vertex to the next, so vertex
                // order must be kept.
                dxfPolyline.Vertexes.Add(new Polyline2DVertex(p.X, p.Y, b));
            }
            doc.Entities.Add(dxfPolyline);
        }

        doc.Save(filePath);
    }
}
