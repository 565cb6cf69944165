using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfSharp.Pdf.Content.Objects;
using Quabelio.Desktop.MakeSearchable;
using Quabelio.Desktop.Tools;
using Quabelio.Desktop.Vendor;
using Quabelio.Domain;
using Quabelio.Domain.Models;
using Quabelio.Engines.FileSystemEngine;
using Quabelio.Engines.IntuneEngine;




namespace Quabelio.Desktop.MakeSearchable
{
    public sealed partial class SearchableView : UserControl
    {
    }
}
