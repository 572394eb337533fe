using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace CalneDex;

public partial class MainWindow : Window
{
    // The last session is a JSON file in the folder of AppUserConfig.xml.
    private const string LastSessionFileName = "LastSession.json";

    // CamVector2 and Vector3 keep their values in fields; an unset value may be NaN.
    private static readonly JsonSerializerOptions SessionJsonOptions = new JsonSerializerOptions
    {
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    private sealed class SessionFile
    {
        public int ActiveIndex { get; set; }
        public List<SessionDocument> Documents { get; set; } = new List<SessionDocument>();
    }

    private sealed class SessionDocument
    {
        public string Name { get; set; } = "";
        public string DxfPath { get; set; } = "";
        public CamVector2 Origin { get; set; }
        public CamVector2? StartToolPoint { get; set; }
        public CamVector2 WcsToMcsOffset { get; set; }
        public List<SessionPolyline> Entities { get; set; } = new List<SessionPolyline>();
        public List<SessionPart> Parts { get; set; } = new List<SessionPart>();
        /// <summary>Entity index → part index.</summary>
        public Dictionary<int, int> EntityParts { get; set; } = new Dictionary<int, int>();
        /// <summary>Entity index → the contour's own settings.</summary>
        public Dictionary<int, SessionOperation> Operations { get; set; } = new Dictionary<int, SessionOperation>();
    }

    private sealed class SessionPolyline
    {
        public bool IsClosed { get; set; }
        public bool IsAuxiliaryGraphic { get; set; }
        /// <summary>x, y, bulge per vertex.</summary>
        public List<double[]> Vertices { get; set; } = new List<double[]>();
        public uint? CadColorArgb { get; set; }
        public string? CadLinetype { get; set; }
        public double[]? CadLinetypePattern { get; set; }
        public int ContourStartIndex { get; set; } = -1;
        public int ContourEndIndex { get; set; } = -1;
        public bool? ContourDirIsCCW { get; set; }
        public bool? OpenCompIsLeft { get; set; }
        public bool OpenPauseAtEnd { get; set; }
        public int OpenPauseIndex { get; set; } = -1;
        public PathAnchor OpenPauseAnchor { get; set; }
        public int OpenLogicalIndex { get; set; } = -1;
        public bool OpenUseLeadCondition { get; set; }
        public bool SuppressPause { get; set; }
        public bool HasLocalNoCoreBody { get; set; }
        public bool HasPreDrawnLead { get; set; }
        public CamVector2? ExplicitThreadingHole { get; set; }
        public CamVector2? ExplicitCutInPoint { get; set; }
        public CamVector2? ControllerEntryOuterPoint { get; set; }
        public CamVector2? ControllerExitOuterPoint { get; set; }
        public bool PreserveThreadGuideLeadInForNc { get; set; }
        public List<int> LocalSkimSegmentIndices { get; set; } = new List<int>();
        public List<MachineEvent> Events { get; set; } = new List<MachineEvent>();
    }

    /// <summary>
    /// A generated part: its toolpaths, its source entities by index (-1: none or not in the
    /// drawing) and its remaining plain values by property name.
    /// </summary>
    private sealed class SessionPart
    {
        public List<SessionPolyline> Paths { get; set; } = new List<SessionPolyline>();
        public List<SessionPolyline>? TopPaths { get; set; }
        public JobConfig Config { get; set; } = new JobConfig();
        public int SourceBottom { get; set; } = -1;
        public int SourceTop { get; set; } = -1;
        public int TaperSourceEntity { get; set; } = -1;
        public SessionPolyline? SerialConnectorFromPrevious { get; set; }
        public Dictionary<string, JsonElement> Values { get; set; } = new Dictionary<string, JsonElement>();
    }

    private sealed class SessionOperation
    {
        public JobConfig Parameters { get; set; } = new JobConfig();
        public RotaryPoseMode RotaryPoseMode { get; set; }
        public RotaryPose? RotaryPose { get; set; }
        public RotaryIndexingPattern? RotaryIndexingPattern { get; set; }
        public List<CustomStopPoint> CustomStops { get; set; } = new List<CustomStopPoint>();
    }

    // Part properties written through Values: everything except the geometry, which SessionPart
    // carries itself, and the group and partial no-core data, which point at live geometry.
    private static readonly PropertyInfo[] SessionPartValueProperties = typeof(CamPart)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.Name != nameof(CamPart.Config)
            && p.PropertyType != typeof(CamPolyline) && p.PropertyType != typeof(List<CamPolyline>)
            && p.PropertyType != typeof(PartGroup) && p.PropertyType != typeof(PartialNoCoreConfig))
        .ToArray();

    private static string GetLastSessionPath(string userConfigPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(userConfigPath)) ?? AppContext.BaseDirectory, LastSessionFileName);

    /// <summary>
    /// Writes every open document's drawing, generated parts and contour settings. A failed
    /// write is logged and otherwise ignored, so an edit never fails because of it.
    /// </summary>
    private void SaveLastSession()
    {
        try
        {
            var session = new SessionFile { ActiveIndex = _workspace.Documents.IndexOf(ActiveDocument) };
            foreach (var document in _workspace.Documents)
                session.Documents.Add(ToSessionDocument(document));
            File.WriteAllText(GetLastSessionPath(ResolveWritableUserConfigPath()), JsonSerializer.Serialize(session, SessionJsonOptions));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is JsonException)
        {
            RuntimeDebugLog.WriteLine("[会话] 保存失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Reopens the documents of the last session, if its file exists, and shows the one that was
    /// active. Helper circles whose lead lines did not survive lose their helper mark.
    /// </summary>
    private void LoadLastSession()
    {
        string? path = new[] { _userConfigPath, _legacyUserConfigPath }
            .Select(GetLastSessionPath)
            .FirstOrDefault(File.Exists);
        if (path == null) return;

        SessionFile? session;
        List<CamDocument> documents;
        try
        {
            session = JsonSerializer.Deserialize<SessionFile>(File.ReadAllText(path), SessionJsonOptions);
            if (session == null || session.Documents.Count == 0) return;
            documents = session.Documents.Select(FromSessionDocument).ToList();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is NotSupportedException)
        {
            WriteLog("\n[会话] 上次会话文件无法读取，已忽略：" + ex.Message);
            return;
        }

        var placeholder = _workspace.Documents.ToList();
        foreach (var document in documents)
            _workspace.Documents.Add(document);
        // The empty start document gives way to the restored ones.
        foreach (var document in placeholder.Where(d => d.Entities.Count == 0))
            _workspace.CloseDocument(document);

        int entityCount = 0;
        foreach (var document in documents)
        {
            RepairSessionLoadedAuxiliaryCircles(document.Entities, document.Name);
            entityCount += document.Entities.Count;
        }

        ActivateDocument(documents[Math.Clamp(session.ActiveIndex, 0, documents.Count - 1)]);
        AutoFitView();
        WriteLog($"\n[会话] 已恢复上次会话：{documents.Count} 个文档，{entityCount} 个图元。");
    }

    private static SessionDocument ToSessionDocument(CamDocument document)
    {
        var indexOf = new Dictionary<CamPolyline, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < document.Entities.Count; i++)
            indexOf[document.Entities[i]] = i;
        int IndexOf(CamPolyline? entity) => entity != null && indexOf.TryGetValue(entity, out int i) ? i : -1;

        var result = new SessionDocument
        {
            Name = document.Name,
            DxfPath = document.Runtime.CurrentDxfPath,
            Origin = document.ActiveCoordinateSystem.Origin,
            StartToolPoint = document.ActiveCoordinateSystem.StartToolPoint,
            WcsToMcsOffset = document.WcsToMcsOffset,
            Entities = document.Entities.Select(ToSessionPolyline).ToList()
        };

        var parts = document.Runtime.GeneratedParts;
        foreach (var part in parts)
        {
            var saved = new SessionPart
            {
                Paths = part.Paths.Select(ToSessionPolyline).ToList(),
                TopPaths = part.TopPaths?.Select(ToSessionPolyline).ToList(),
                Config = part.Config,
                SourceBottom = IndexOf(part.SourceBottom),
                SourceTop = IndexOf(part.SourceTop),
                TaperSourceEntity = IndexOf(part.TaperSourceEntity),
                SerialConnectorFromPrevious = part.SerialConnectorFromPrevious == null ? null : ToSessionPolyline(part.SerialConnectorFromPrevious)
            };
            foreach (var property in SessionPartValueProperties)
                saved.Values[property.Name] = JsonSerializer.SerializeToElement(property.GetValue(part), property.PropertyType, SessionJsonOptions);
            result.Parts.Add(saved);
        }
        foreach (var kv in document.Runtime.EntityPartMap)
        {
            int entityIndex = IndexOf(kv.Key), partIndex = parts.IndexOf(kv.Value);
            if (entityIndex >= 0 && partIndex >= 0)
                result.EntityParts[entityIndex] = partIndex;
        }
        for (int i = 0; i < document.Entities.Count; i++)
        {
            if (document.TryGetEntityId(document.Entities[i], out Guid id) && document.TryGetOperation(id, out CamOperation operation))
            {
                result.Operations[i] = new SessionOperation
                {
                    Parameters = operation.Parameters,
                    RotaryPoseMode = operation.RotaryPoseMode,
                    RotaryPose = operation.RotaryPose,
                    RotaryIndexingPattern = operation.RotaryIndexingPattern,
                    CustomStops = operation.CustomStops.ToList()
                };
            }
        }
        return result;
    }

    private static CamDocument FromSessionDocument(SessionDocument saved)
    {
        var document = new CamDocument(saved.Name);
        document.Runtime.CurrentDxfPath = saved.DxfPath ?? "";
        document.ActiveCoordinateSystem.Origin = saved.Origin;
        document.ActiveCoordinateSystem.StartToolPoint = saved.StartToolPoint;
        document.WcsToMcsOffset = saved.WcsToMcsOffset;
        document.Entities.AddRange(saved.Entities.Select(FromSessionPolyline));
        CamPolyline? At(int index) => index >= 0 && index < document.Entities.Count ? document.Entities[index] : null;

        foreach (var savedPart in saved.Parts)
        {
            var part = new CamPart(savedPart.Paths.Select(FromSessionPolyline).ToList(), savedPart.Config ?? new JobConfig(),
                savedPart.TopPaths?.Select(FromSessionPolyline).ToList()!);
            foreach (var property in SessionPartValueProperties)
            {
                if (savedPart.Values.TryGetValue(property.Name, out JsonElement value))
                    property.SetValue(part, value.Deserialize(property.PropertyType, SessionJsonOptions));
            }
            part.SourceBottom = At(savedPart.SourceBottom)!;
            part.SourceTop = At(savedPart.SourceTop)!;
            part.TaperSourceEntity = At(savedPart.TaperSourceEntity)!;
            part.SerialConnectorFromPrevious = savedPart.SerialConnectorFromPrevious == null ? null! : FromSessionPolyline(savedPart.SerialConnectorFromPrevious);
            document.Runtime.GeneratedParts.Add(part);
        }
        foreach (var kv in saved.EntityParts)
        {
            if (At(kv.Key) is CamPolyline entity && kv.Value >= 0 && kv.Value < document.Runtime.GeneratedParts.Count)
                document.Runtime.EntityPartMap[entity] = document.Runtime.GeneratedParts[kv.Value];
        }
        foreach (var kv in saved.Operations)
        {
            if (At(kv.Key) is not CamPolyline entity) continue;
            Guid id = document.EnsureEntityId(entity);
            var operation = document.GetOrCreateOperation(id, () => new CamOperation { TargetEntityId = id });
            operation.Parameters = kv.Value.Parameters ?? new JobConfig();
            operation.RotaryPoseMode = kv.Value.RotaryPoseMode;
            operation.RotaryPose = kv.Value.RotaryPose!;
            operation.RotaryIndexingPattern = kv.Value.RotaryIndexingPattern!;
            foreach (var stop in kv.Value.CustomStops ?? new List<CustomStopPoint>())
                operation.CustomStops.Add(stop);
        }
        document.SyncEntityIds(document.Entities);
        return document;
    }

    private static SessionPolyline ToSessionPolyline(CamPolyline source)
    {
        var saved = new SessionPolyline
        {
            IsClosed = source.IsClosed,
            IsAuxiliaryGraphic = source.IsAuxiliaryGraphic,
            CadColorArgb = source.CadColor is Color c ? ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B : null,
            CadLinetype = source.CadLinetype,
            CadLinetypePattern = source.CadLinetypePattern,
            ContourStartIndex = source.ContourStartIndex,
            ContourEndIndex = source.ContourEndIndex,
            ContourDirIsCCW = source.ContourDirIsCCW,
            OpenCompIsLeft = source.OpenCompIsLeft,
            OpenPauseAtEnd = source.OpenPauseAtEnd,
            OpenPauseIndex = source.OpenPauseIndex,
            OpenPauseAnchor = source.OpenPauseAnchor,
            OpenLogicalIndex = source.OpenLogicalIndex,
            OpenUseLeadCondition = source.OpenUseLeadCondition,
            SuppressPause = source.SuppressPause,
            HasLocalNoCoreBody = source.HasLocalNoCoreBody,
            HasPreDrawnLead = source.HasPreDrawnLead,
            ExplicitThreadingHole = source.ExplicitThreadingHole,
            ExplicitCutInPoint = source.ExplicitCutInPoint,
            ControllerEntryOuterPoint = source.ControllerEntryOuterPoint,
            ControllerExitOuterPoint = source.ControllerExitOuterPoint,
            PreserveThreadGuideLeadInForNc = source.PreserveThreadGuideLeadInForNc,
            LocalSkimSegmentIndices = source.LocalSkimSegmentIndices.ToList(),
            Events = source.Events.ToList()
        };
        for (int i = 0; i < source.NumberOfVertices; i++)
        {
            var point = source.GetPointAt(i);
            saved.Vertices.Add(new[] { (double)point.X, point.Y, source.GetBulgeAt(i) });
        }
        return saved;
    }

    private static CamPolyline FromSessionPolyline(SessionPolyline saved)
    {
        var polyline = new CamPolyline
        {
            IsClosed = saved.IsClosed,
            IsAuxiliaryGraphic = saved.IsAuxiliaryGraphic,
            CadColor = saved.CadColorArgb is uint argb
                ? Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb)
                : null,
            CadLinetype = saved.CadLinetype,
            CadLinetypePattern = saved.CadLinetypePattern,
            ContourStartIndex = saved.ContourStartIndex,
            ContourEndIndex = saved.ContourEndIndex,
            ContourDirIsCCW = saved.ContourDirIsCCW,
            OpenCompIsLeft = saved.OpenCompIsLeft,
            OpenPauseAtEnd = saved.OpenPauseAtEnd,
            OpenPauseIndex = saved.OpenPauseIndex,
            OpenPauseAnchor = saved.OpenPauseAnchor,
            OpenLogicalIndex = saved.OpenLogicalIndex,
            OpenUseLeadCondition = saved.OpenUseLeadCondition,
            SuppressPause = saved.SuppressPause,
            HasLocalNoCoreBody = saved.HasLocalNoCoreBody,
            HasPreDrawnLead = saved.HasPreDrawnLead,
            ExplicitThreadingHole = saved.ExplicitThreadingHole,
            ExplicitCutInPoint = saved.ExplicitCutInPoint,
            ControllerEntryOuterPoint = saved.ControllerEntryOuterPoint,
            ControllerExitOuterPoint = saved.ControllerExitOuterPoint,
            PreserveThreadGuideLeadInForNc = saved.PreserveThreadGuideLeadInForNc
        };
        foreach (var vertex in saved.Vertices)
            polyline.AddVertex(vertex[0], vertex[1], vertex.Length > 2 ? vertex[2] : 0.0);
        foreach (int index in saved.LocalSkimSegmentIndices ?? new List<int>())
            polyline.LocalSkimSegmentIndices.Add(index);
        polyline.Events.AddRange(saved.Events ?? new List<MachineEvent>());
        return polyline;
    }

    // The session is also written when the window closes, so the last edits are not lost.
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!e.Cancel)
            SaveLastSession();
    }
}
