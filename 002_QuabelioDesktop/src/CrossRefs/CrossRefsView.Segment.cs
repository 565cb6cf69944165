using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.CrossRefs;

public sealed partial class CrossRefsView
{
    /// <summary>The "Seg" resource: one option of a set as a segmented button, highlighted while it is on.</summary>
    private static IDataTemplate BuildSegmentResource() => new FuncDataTemplate<Choice>((_, _) =>
    {
        var button = new Button { Classes = { "bare", "seg" } };
        button.BindClass("on", new Binding(nameof(Choice.IsSelected)), null!);
        button[!Button.CommandProperty] = new Binding(nameof(Choice.Choose));
        button[!ContentControl.ContentProperty] = new Binding(nameof(Choice.Label));
        button[!ToolTip.TipProperty] = new Binding(nameof(Choice.Tip));
        return button;
    });
}
