/*
 * Supplies an Avalonia data template that renders CloudPackRoot items by passing each one to
 * BuildCloudPackRootContent.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using elvezo.Models.PeekTree;

namespace elvezo.Views.PeekTree;

public partial class CommonTreeDataGridView : UserControl
{
    /// <summary>
    /// Each call builds a new template, and the lambda ignores its second parameter, the name
    /// scope.
    /// </summary>
    private static IDataTemplate CreateCloudPackRootTemplate() =>
        new FuncDataTemplate<CloudPackRoot>((root, _) => BuildCloudPackRootContent(root));
}
