/*
 * Immutable record holding three numeric shrink options, defaulting to 150 dots per inch and zero
 * for both megabyte sizes.
 */
namespace Quabelio.Desktop.Shrink;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Quabelio.Desktop;
using Quabelio.Desktop.Conversion;

public sealed record ShrinkSettings(double DotsPerInch = 150, double SplitMegabytes = 0, double TargetMegabytes = 0);
