/*
 * Declares the enumerations for nesting origin and strategy, path compensation, path anchor domain
 * and U-key sync mode. Every member has an explicit value.
 */
using System.Text.Json;

namespace CalneDex;

public enum NestingOrigin
{
    BottomLeft = 0,
    BottomRight = 1,
    TopLeft = 2,
    TopRight = 3
}

public enum NestingStrategy
{
    SimpleRows = 0
}

public enum PathCompensationMode
{
    /// <summary>
    /// SoftwareOffset is 0, so a default-initialised field selects it.
    /// </summary>
    SoftwareOffset = 0,
    ControllerH = 1
}

public enum PathAnchorDomain
{
    None = 0,
    CurrentContourRatio = 1,
    SourceBottomRatio = 2,
    PassEnd = 3,
    FinalPathVertex = 4
}

public enum UKeySyncMode
{
    // 未选同步方式；与 UserConfig.UKeySyncModeIndex 的缺省 -1 相同
    None = -1,
    DefaultSync = 0,
    AutoFill = 1,
    SmartSmooth = 2,
    FeatureSkeleton = 3
}
