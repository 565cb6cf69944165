/*
 * Hooks hover previews onto this view's option buttons: moving the pointer over one asks its owner
 * to preview that option's Apply, and leaving ends the preview.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Quabelio.Desktop.Conversion.Export;
using Quabelio.Domain.Excel;
using Quabelio.Engines.PdfRenderer;

namespace Quabelio.Desktop.Conversion;

public sealed partial class ExcelToPdfView : UserControl
{
    public ExcelToPdfView()
    {
        // Must run first, so the markup's buttons exist when Descendants is searched.
        InitializeComponent();

        // Runs once, so only buttons present now whose Tag is an Option get handlers.
        foreach (var button in this.Descendants<Button>().Where(b => b.Tag is Option))
        {
            button.PointerMoved += (sender, a) =>
            {
                Option option = Peekable((Button)sender);

                // Peekable may return null, in which case no preview starts.
                if (option is not null)
                {
                    option.Owner.Peek(option.Apply);
                }
            };

            button.PointerExited += (sender, a) =>
            {
                Option option = Peekable((Button)sender);

                option?.Owner.EndPeek();
            };
        }
    }
}
