using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Rules;
using elvezo.Views.Tools;
using System;
using Avalonia.Controls.Primitives;
namespace elvezo.Views.Rules;

public class Rule_SourceView : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.4.0")]
    internal Avalonia.Controls.Expander expander;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.4.0")]
    internal Avalonia.Controls.Shapes.Rectangle rctLower;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.4.0")]
    internal Avalonia.Controls.Shapes.Rectangle rctUpper;

    public Rule_SourceView()
    {
        this.InitializeComponent();

        Rule_SourceViewModel viewModel = this.DataContext as Rule_SourceViewModel;
        viewModel.GetViewId = GetViewId;

        this.Initialized += OnInitialized;
    }


    public string Name { get; set; } = "Rule_Source";                     

    public int id = -1;

    private void OnInitialized(object? sender, EventArgs e)
    {
        Rule_SourceViewModel viewModel = this.DataContext as Rule_SourceViewModel;
        viewModel.ToggleButtonPressed = ToggleButtonPressed;
        viewModel.ToggleButtonReleased = ToggleButtonReleased;
        viewModel.GetView = GetView;
    }

    public int GetViewId()
    {
        return this.id;
    }

    public object GetView()
    {
        return this;
    }

    public int ToggleButtonPressed(PointerEventArgs e)
    {
        this.UserControlPointerPressed(e);
        return 0;
    }

    public int ToggleButtonReleased(PointerEventArgs e)
    {
        this.UserControlPointerReleased(e);
        return 0;
    }


    public void UserControlPointerPressed( PointerEventArgs e)
    {
        RenameView.Instance.MovingObject = this;    
        RenameView.Instance.MovingId = id;
        RenameView.Instance.posX = e.GetCurrentPoint(RenameView.Instance.MovingObject as Visual).Position.X;
        RenameView.Instance.posY = e.GetCurrentPoint(RenameView.Instance.MovingObject as Visual).Position.Y;
    }

    public void UserControlPointerReleased(PointerEventArgs e)
    {
        if (RenameView.Instance.MovingId != -1)
        {
            foreach (Control ctrl in RenameView.Instance.rulePanel.Items)
            {
                RenameView.Instance.CheckWhichControl(ctrl);
            }
        }

        RenameView.Instance.MovingObject = null; ;
        RenameView.Instance.MovingId = -1;
        RenameView.Instance.TargetId = -1;


    }


    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.4.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        expander = nameScope?.Find<Avalonia.Controls.Expander>("expander");
        rctLower = nameScope?.Find<Avalonia.Controls.Shapes.Rectangle>("rctLower");
        rctUpper = nameScope?.Find<Avalonia.Controls.Shapes.Rectangle>("rctUpper");
    }
}
