/*
 * Describes one entry of the preview list. Its flags mark the entry as a heading, page, drawing,
 * thumbnail or block, with an optional bitmap and display size, a highlight rectangle and an
 * optional Open command.
 */
using System.Windows.Input;
using Avalonia.Media.Imaging;
using SR = Quabelio.Domain.Source;

namespace Quabelio.Desktop.Bundle;

public sealed class PreviewItem : ViewModelBase
{
    public double ItemWidth { get; set; }
    /// <summary>
    /// Of the kind flags, IsHeading, IsPage, IsDrawing and IsBlock are init-only and fixed at
    /// creation.
    /// </summary>
    public bool IsHeading { get; init; }
    public string Caption { get; set; } = "";

    public bool IsPage { get; init; }
    public bool IsCurrent { get; set; }

    public bool IsDrawing { get; init; }

    public double ReservedHeight { get; set; }

    public Bitmap? Image { get; set; }
    /// <summary>
    /// Derived from Image on each read.
    /// </summary>
    public bool HasImage => Image is not null;
    public double DisplayWidth { get; set; }
    public double DisplayHeight { get; set; }
    public bool HasHighlight { get; set; }
    public double HighlightLeft { get; set; }
    public double HighlightTop { get; set; }
    public double HighlightWidth { get; set; }
    public double HighlightHeight { get; set; }

    public bool IsThumbnail { get; set; }
    public string Label { get; set; } = "";

    public bool IsBlock { get; init; }
    public ICommand? Open { get; set; }
    public double BlockHeight { get; set; }

    public string Tab { get; init; } = "";
    public string Name { get; init; } = "";
}
