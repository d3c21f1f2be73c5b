/*
 * Plain data models for wall frame generation. A request carries host, face, origin and clearance
 * settings plus two per-system settings objects, and a result holds per-member data, warnings and
 * totals. Both systems share one settings class: the first defaults to World Vertical, and the
 * second to World Horizontal with a 100 mm face offset. Only OutputMode raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
namespace FenbeVel;

/// <summary>
/// 鲁班墙架单个系统的用户输入。
/// 系统 1 和系统 2 使用同一份模型，避免两套界面字段分叉。
/// </summary>
public sealed class WallFrameSystemRequest : INotifyPropertyChanged
{
    public bool Enabled { get; set; } = true;
    public string ReferenceDirection { get; set; } = "World Vertical";
    public double SpacingMm { get; set; } = 600;
    public string Profile { get; set; } = "Solid Rect";
    public double WidthMm { get; set; } = 50;
    public double DepthMm { get; set; } = 100;
    public double ThicknessMm { get; set; } = 3;
    public double RotationAngleDeg { get; set; } = 0;
    public double FaceOffsetMm { get; set; } = 0;
    public bool FlipNormal { get; set; } = false;

    /// <summary>
    /// 墙架构件输出方式。
    /// </summary>
    private string _outputMode = "DirectShape";
    public string OutputMode
    {
        get => _outputMode;
        set
        {
            // Returning early on an equal value keeps PropertyChanged from firing when nothing
            // changed.
            if (_outputMode == value) return;
            _outputMode = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OutputMode)));
        }
    }

    /// <summary>
    /// Both ids default to -1 when no material or family symbol has been set.
    /// </summary>
    public long MaterialId { get; set; } = -1;
    public long FamilySymbolId { get; set; } = -1;

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// 墙架生成请求。
/// </summary>
public sealed class WallFrameRequest
{
    public string? HostUniqueId { get; set; }
    public string? FaceStableReference { get; set; }
    public string? ExistingSystemId { get; set; }
    public double OriginXmm { get; set; }
    public double OriginYmm { get; set; }
    public double EdgeClearanceMm { get; set; }
    public double OpeningClearanceMm { get; set; }
    public bool PreviewOnly { get; set; } = true;
    public double MinimumLengthMm { get; set; } = 50;
    public WallFrameSystemRequest System1 { get; set; } = new();
    /// <summary>
    /// The initializer overrides only direction and face offset, so the other fields keep the class
    /// defaults, such as 600 mm spacing.
    /// </summary>
    public WallFrameSystemRequest System2 { get; set; } = new()
    {
        ReferenceDirection = "World Horizontal",
        FaceOffsetMm = 100
    };
}

/// <summary>
/// 预览或生成后单个构件的数据。
/// </summary>
public sealed class WallFrameMemberResult
{
    public int SystemIndex { get; set; }
    public double LengthMm { get; set; }
    public double[]? StartMm { get; set; }
    public double[]? EndMm { get; set; }
    public double[]? LayoutStartMm { get; set; }
    public double[]? LayoutEndMm { get; set; }
    public double VolumeMm3 { get; set; }
    /// <summary>
    /// Stays -1 until an element id is assigned.
    /// </summary>
    public long ElementId { get; set; } = -1;
}

/// <summary>
/// 预览/生成结果。
/// </summary>
public sealed class WallFrameResult
{
    public string? SystemId { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// This is recomputed from Members on each read, so members of 1200 and 800 mm give 2000, and
    /// an empty list gives 0.
    /// </summary>
    public double TotalLengthMm => Members.Sum(m => m.LengthMm);
    public long[] CreatedIds { get; set; } = Array.Empty<long>();
    public int RemovedCount { get; set; }
    public List<WallFrameMemberResult> Members { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
