/*
 * Builds the button for each Choice: its "on" class, command, label and tooltip are bound by name,
 * so they follow the choice's values without rebuilding the control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Check;

public sealed partial class CheckView : UserControl
{
    private static readonly IDataTemplate ChoiceTemplate = new FuncDataTemplate<Choice>((choice, _) =>
    {
        var button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("seg");
        // The "on" class follows IsSelected, so selecting a choice only restyles its button.
        button.BindClass("on", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("Choose"));
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(ToolTip.TipProperty, new Binding("Tip"));
        return button;
    });
}
