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
        /// <summary>The active system; older sessions keep only this one.</summary>
        public CamCoordinateSystem CoordinateSystem { get; set; } = new CamCoordinateSystem();
        public List<CamCoordinateSystem> CoordinateSystems { get; set; } = new List<CamCoordinateSystem>();
        public int ActiveCoordinateSystemIndex { get; set; }
        public CamVector2 WcsToMcsOffset { get; set; }
        public List<SessionPolyline> Entities { get; set; } = new List<SessionPolyline>();
        /// <summary>Id of each entity, by entity index.</summary>
        public List<Guid?> EntityIds { get; set; } = new List<Guid?>();
        public List<SessionPart> Parts { get; set; } = new List<SessionPart>();
        /// <summary>Entity index → part index.</summary>
        public Dictionary<int, int> EntityParts { get; set; } = new Dictionary<int, int>();
        /// <summary>Entity id → the contour's own settings.</summary>
        public Dictionary<Guid, SessionOperation> Operations { get; set; } = new Dictionary<Guid, SessionOperation>();
    }

    /// <summary>
    /// A polyline: its vertices, colour, skim marks and events, and its remaining plain values by
    /// property name.
    /// </summary>
    private sealed class SessionPolyline
    {
        /// <summary>x, y, bulge per vertex, then the join trim (prev x, y, next x, y) if it has one.</summary>
        public List<double[]> Vertices { get; set; } = new List<double[]>();
        public uint? CadColorArgb { get; set; }
        public List<int> LocalSkimSegmentIndices { get; set; } = new List<int>();
        public List<MachineEvent> Events { get; set; } = new List<MachineEvent>();
        public Dictionary<string, JsonElement> Values { get; set; } = new Dictionary<string, JsonElement>();
    }

    /// <summary>
    /// A generated part: its toolpaths, its source entities by index (-1: none or not in the
    /// drawing) and its remaining plain values (the config among them) by property name.
    /// </summary>
    private sealed class SessionPart
    {
        public List<SessionPolyline> Paths { get; set; } = new List<SessionPolyline>();
        public List<SessionPolyline>? TopPaths { get; set; }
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
    private static readonly PropertyInfo[] SessionPartValueProperties = GetSessionValueProperties(typeof(CamPart),
        typeof(CamPolyline), typeof(List<CamPolyline>), typeof(PartGroup), typeof(PartialNoCoreConfig));

    // Polyline properties written through Values: all but the colour, which SessionPolyline keeps
    // as ARGB, and the fit baseline, which only serves undoing a fit within the session.
    private static readonly PropertyInfo[] SessionPolylineValueProperties = GetSessionValueProperties(typeof(CamPolyline),
        typeof(Color?), typeof(FitBaselineState));

    private static PropertyInfo[] GetSessionValueProperties(Type type, params Type[] skippedTypes) => type
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && !skippedTypes.Contains(p.PropertyType))
        .ToArray();

    private static Dictionary<string, JsonElement> CaptureSessionValues(object source, PropertyInfo[] properties) =>
        properties.ToDictionary(p => p.Name, p => JsonSerializer.SerializeToElement(p.GetValue(source), p.PropertyType, SessionJsonOptions));

    private static void ApplySessionValues(object target, PropertyInfo[] properties, Dictionary<string, JsonElement>? values)
    {
        foreach (var property in properties)
        {
            if (values != null && values.TryGetValue(property.Name, out JsonElement value))
                property.SetValue(target, value.Deserialize(property.PropertyType, SessionJsonOptions));
        }
    }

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

    // A document is saved as its undo snapshot, which already ties parts, the entity-part map and
    // the operations to the entities by index and id.
    private static SessionDocument ToSessionDocument(CamDocument document)
    {
        var snapshot = document.CaptureSnapshot();
        var parts = snapshot.Parts.Select(p => p.Part).ToList();
        return new SessionDocument
        {
            Name = document.Name,
            DxfPath = document.Runtime.CurrentDxfPath,
            CoordinateSystem = document.ActiveCoordinateSystem,
            CoordinateSystems = document.CoordinateSystems.ToList(),
            ActiveCoordinateSystemIndex = document.CoordinateSystems.IndexOf(document.ActiveCoordinateSystem),
            WcsToMcsOffset = document.WcsToMcsOffset,
            Entities = snapshot.Entities.Select(ToSessionPolyline).ToList(),
            EntityIds = snapshot.EntityIds,
            Parts = snapshot.Parts.Select(p => new SessionPart
            {
                Paths = p.Part.Paths.Select(ToSessionPolyline).ToList(),
                TopPaths = p.Part.TopPaths?.Select(ToSessionPolyline).ToList(),
                SourceBottom = p.SourceBottomIndex,
                SourceTop = p.SourceTopIndex,
                TaperSourceEntity = p.TaperSourceIndex,
                SerialConnectorFromPrevious = p.Part.SerialConnectorFromPrevious == null ? null : ToSessionPolyline(p.Part.SerialConnectorFromPrevious),
                Values = CaptureSessionValues(p.Part, SessionPartValueProperties)
            }).ToList(),
            EntityParts = snapshot.EntityPartMap.Where(e => parts.Contains(e.Part)).ToDictionary(e => e.EntityIndex, e => parts.IndexOf(e.Part)),
            Operations = snapshot.Operations.ToDictionary(kv => kv.Key, kv => new SessionOperation
            {
                Parameters = kv.Value.Parameters,
                RotaryPoseMode = kv.Value.RotaryPoseMode,
                RotaryPose = kv.Value.RotaryPose,
                RotaryIndexingPattern = kv.Value.RotaryIndexingPattern,
                CustomStops = kv.Value.CustomStops.ToList()
            })
        };
    }

    private static CamDocument FromSessionDocument(SessionDocument saved)
    {
        var document = new CamDocument(saved.Name)
        {
            ActiveCoordinateSystem = saved.CoordinateSystems?.ElementAtOrDefault(saved.ActiveCoordinateSystemIndex) ?? saved.CoordinateSystem ?? new CamCoordinateSystem(),
            WcsToMcsOffset = saved.WcsToMcsOffset
        };
        foreach (var system in saved.CoordinateSystems ?? new List<CamCoordinateSystem>())
            document.CoordinateSystems.Add(system);
        document.Runtime.CurrentDxfPath = saved.DxfPath ?? "";

        var snapshot = new CamDocumentSnapshot();
        snapshot.Entities.AddRange(saved.Entities.Select(FromSessionPolyline));
        snapshot.EntityIds.AddRange(snapshot.Entities.Select((_, i) => saved.EntityIds != null && i < saved.EntityIds.Count ? saved.EntityIds[i] : null));
        foreach (var savedPart in saved.Parts)
        {
            // The saved config, taper and height overwrite what the constructor takes from the
            // default config.
            var part = new CamPart(savedPart.Paths.Select(FromSessionPolyline).ToList(), new JobConfig(),
                savedPart.TopPaths?.Select(FromSessionPolyline).ToList()!);
            ApplySessionValues(part, SessionPartValueProperties, savedPart.Values);
            part.Config ??= new JobConfig();
            part.SerialConnectorFromPrevious = savedPart.SerialConnectorFromPrevious == null ? null! : FromSessionPolyline(savedPart.SerialConnectorFromPrevious);
            snapshot.Parts.Add((part, savedPart.SourceBottom, savedPart.SourceTop, savedPart.TaperSourceEntity));
        }
        foreach (var kv in saved.EntityParts)
        {
            if (kv.Key >= 0 && kv.Key < snapshot.Entities.Count && kv.Value >= 0 && kv.Value < snapshot.Parts.Count)
                snapshot.EntityPartMap.Add((kv.Key, snapshot.Parts[kv.Value].Part));
        }
        foreach (var kv in saved.Operations)
        {
            var operation = new CamOperation
            {
                TargetEntityId = kv.Key,
                Parameters = kv.Value.Parameters ?? new JobConfig(),
                RotaryPoseMode = kv.Value.RotaryPoseMode,
                RotaryPose = kv.Value.RotaryPose!,
                RotaryIndexingPattern = kv.Value.RotaryIndexingPattern!
            };
            foreach (var stop in kv.Value.CustomStops ?? new List<CustomStopPoint>())
                operation.CustomStops.Add(stop);
            snapshot.Operations[kv.Key] = operation;
        }
        document.RestoreSnapshot(snapshot);
        // Entities saved without an id get one.
        document.SyncEntityIds(document.Entities);
        return document;
    }

    private static SessionPolyline ToSessionPolyline(CamPolyline source)
    {
        var saved = new SessionPolyline
        {
            CadColorArgb = source.CadColor is Color c ? ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B : null,
            LocalSkimSegmentIndices = source.LocalSkimSegmentIndices.ToList(),
            Events = source.Events.ToList(),
            Values = CaptureSessionValues(source, SessionPolylineValueProperties)
        };
        for (int i = 0; i < source.NumberOfVertices; i++)
        {
            var point = source.GetPointAt(i);
            saved.Vertices.Add(source.TryGetJoinPairAt(i, out var prev, out var next)
                ? new[] { point.X, point.Y, source.GetBulgeAt(i), prev.X, prev.Y, next.X, next.Y }
                : new[] { point.X, point.Y, source.GetBulgeAt(i) });
        }
        return saved;
    }

    private static CamPolyline FromSessionPolyline(SessionPolyline saved)
    {
        var polyline = new CamPolyline
        {
            CadColor = saved.CadColorArgb is uint argb
                ? Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb)
                : null
        };
        ApplySessionValues(polyline, SessionPolylineValueProperties, saved.Values);
        for (int i = 0; i < saved.Vertices.Count; i++)
        {
            double[] vertex = saved.Vertices[i];
            polyline.AddVertex(vertex[0], vertex[1], vertex.Length > 2 ? vertex[2] : 0.0);
            if (vertex.Length >= 7)
                polyline.SetJoinPairAt(i, new CamVector2(vertex[3], vertex[4]), new CamVector2(vertex[5], vertex[6]));
        }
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
