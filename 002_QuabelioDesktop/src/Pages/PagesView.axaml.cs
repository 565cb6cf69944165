using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Pages;

public sealed partial class PagesView : UserControl
{
    // Segment button shown for each choice: highlighted while the choice is on.
    private static readonly IDataTemplate ChoiceTemplate = new FuncDataTemplate<Choice>((_, _) =>
    {
        // Bindings have no Source, so each resolves against the Choice this button gets as its
        // DataContext.
        var button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("seg");
        // BindClass toggles the "on" class from the bound IsSelected value, so the highlight follows the
        // choice without code; the null! argument is passed where the call takes an anchor.
        button.BindClass("on", new Binding("IsSelected"), null!);
        button.Bind(Button.CommandProperty, new Binding("Choose"));
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(ToolTip.TipProperty, new Binding("Tip"));
        return button;
    });
}
