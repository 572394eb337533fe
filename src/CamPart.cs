/*
 * Holds the data for one cuttable part: its bottom and optional top contour paths, the source
 * outlines, taper settings, the 4-axis, U-key and no-core reference points, sync links and
 * serial-cut bookkeeping. The constructor takes the paths and a job config and copies the taper,
 * compensation and height values out of the config. The part then keeps these values itself, so
 * they can differ from its Config later. Optional reference points are nullable and stay null
 * until something sets them.
 */
using System.Collections.Generic;

namespace CalneDex
{
    public class CamPart
    {
        /// <summary>
        /// The constructor always replaces this default with its bottoms argument, so Paths is null
        /// whenever a caller passes null bottoms.
        /// </summary>
        public List<CamPolyline> Paths { get; set; } = new List<CamPolyline>();
        public List<CamPolyline> TopPaths { get; set; }
        public JobConfig Config { get; set; }
        public double TaperAngle { get; set; }
        public bool UseTaperComp { get; set; }
        public double TaperCompValue { get; set; }
        public double Height { get; set; }
        public CamPolyline SourceBottom { get; set; }
        public CamPolyline SourceTop { get; set; }
        public bool IsExplicit4Axis { get; set; }
        public bool UKeySlantThreading { get; set; }
        public CamVector2? UKeyBottomThreadPointB { get; set; }
        public CamVector2? UKeyTopThreadPointT { get; set; }
        public bool UKeyDieCenterReference { get; set; }
        public CamVector2? UKeyBottomCenterReference { get; set; }
        public CamVector2? UKeyTopCenterReference { get; set; }
        public bool IsFourAxisNoCore { get; set; }
        public CamVector2? FourAxisNoCoreBottomCenter { get; set; }
        public CamVector2? FourAxisNoCoreTopCenter { get; set; }
        public bool FourAxisNoCoreCenterFromSlantThreading { get; set; }
        public RotaryPoseMode RotaryPoseMode { get; set; }
        public RotaryPose RotaryPose { get; set; }
        public RotaryIndexingPattern RotaryIndexingPattern { get; set; }
        public List<TaperZone> TaperZones { get; set; }
        public CamPolyline TaperSourceEntity { get; set; }
        public PartialNoCoreConfig PartialNoCore { get; set; }
        public CamPolyline SourceTemplate { get; set; }
        public PartGroup Group { get; set; }
        public CamVector2? ThreadingHolePoint { get; set; }
        public System.Guid? ThreadingHoleEntityId { get; set; }
        public System.Guid? SerialCutClusterId { get; set; }
        public CamPolyline SerialConnectorFromPrevious { get; set; }
        public int? AntiDropPassIndex { get; set; }
        public bool UKeySmartFillEnabled { get; set; } = true;
        public UKeySyncMode UKeySyncMode { get; set; } = UKeySyncMode.AutoFill;
        public List<SyncLink> UserSyncLines { get; set; } = new List<SyncLink>();
        public string FourAxisNoCoreCenterSource { get; set; } = string.Empty;
        public List<FourAxisNoCoreStage3ExportSegmentMetadata> FourAxisNoCoreStage3ExportSegments { get; set; } = new List<FourAxisNoCoreStage3ExportSegmentMetadata>();
        /// <summary>
        /// Starts at -1 and keeps that value until a caller assigns an order.
        /// </summary>
        public int SerialCutOrder { get; set; } = -1;

        public CamPart(List<CamPolyline> bottoms, JobConfig config, List<CamPolyline> tops = null)
        {
            // Both path lists are stored by reference and not copied, so later edits to the
            // caller's lists show up in this part; TransformPart clones every polyline before
            // building a placed part for this reason.
            Paths = bottoms;
            TopPaths = tops;
            Config = config;
            // These four values are snapshots taken now; editing Config afterwards does not change
            // them, and object initializers such as the one in TransformPart may override them
            // right after construction. A null config throws here.
            TaperAngle = config.Taper;
            UseTaperComp = config.UseTaperComp;
            TaperCompValue = config.TaperCompValue;
            Height = config.Height;
            // Each zone is cloned, so editing a part's zones leaves the config's list untouched; a
            // null list in the config stays null here.
            TaperZones = config.TaperZones?.ConvertAll(z => z.Clone());
        }
    }
}
