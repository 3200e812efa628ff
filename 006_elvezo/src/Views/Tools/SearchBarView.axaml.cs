/*
 * Wires a search-box view to a shared search view model, giving it keyboard handling and focus
 * behaviour. In the constructor, the view finds its two auto-complete boxes and the fields combo
 * box, then stores focus callbacks in the view model so the view model can move focus without
 * holding control references. Enter in either box runs a search through the shared results view
 * model, which is flagged as this kind of search only around the call. Tab and Shift+Tab step
 * between search blocks, and opening or closing the options popup toggles the main window overlay.
 */
using elvezo.Helper;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using System.Reactive.Concurrency;
using ReactiveUI;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Tools;

public partial class SearchBarView : UserControl
{
    /// <summary>
    /// Assigned as the last constructor step, outside the try block, so a failure inside the try is
    /// only logged and the view still registers itself.
    /// </summary>
    public static SearchBarView Instance;
    AutoCompleteBox _searchBox;
    AutoCompleteBox _searchBlock;
    ComboBox _cmbCurFields;
    SearchBarViewModel _VM;
    public Control GetTargetControl() => _searchBox;
    public SearchBarView()
    {
        try
        {
            InitializeComponent();

            _searchBox = this.FindControl<AutoCompleteBox>("txtSearchBox");
            _searchBox.KeyDown += _searchBox_KeyDown;

            _searchBlock = this.FindControl<AutoCompleteBox>("txtSearchBlock");
            _searchBlock.KeyDown += _searchBlock_KeyDown;
            _searchBlock.KeyUp += _searchBlock_KeyUp;
            _cmbCurFields = this.FindControl<ComboBox>("cmbCurFields");
            _VM = SearchBarViewModel.Instance;

            _VM.OnGotFocusSearchBox = () => 
            {
                // Focus is deferred: the code waits 50 ms on the task pool, then runs the focus
                // and select-all calls on the UI thread.
                RxApp.TaskpoolScheduler.Schedule(async () =>
                {
                    await Task.Delay(50);
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        if (!_searchBox.IsKeyboardFocusWithin)
                        {
                            _searchBox.Focus();
                        }
                        // Text is selected only when some exists, so the next keystroke replaces
                        // the previous query.
                        if (_searchBox.Text.Length > 0)
                        {
                            _searchBox.SelectAll();
                        }
                    });
                });
            };

            // Unlike the other focus callbacks, this one awaits directly without switching
            // schedulers, and clears the text before focusing.
            _VM.OnGotFocusSearchBoxWithClean = async () => 
            {
                await Task.Delay(50);
                _searchBox.Text = "";
                if (!_searchBox.IsKeyboardFocusWithin)
                {
                    _searchBox.Focus();
                }
            };

            _VM.OnGotFocusSearchBlock = () =>
            {
                RxApp.TaskpoolScheduler.Schedule(async () =>
                {
                    await Task.Delay(50);
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        if (!_searchBlock.IsKeyboardFocusWithin)
                        {
                            // Focus goes to the block box's inner TextBox rather than to the box
                            // itself.
                            _searchBlock.TextBox.Focus();
                        }
                        if (_searchBlock.Text.Length > 0)
                        {
                            _searchBlock.SelectAll();
                        }
                    });
                });
            };

            _VM.SetFocusSearchBlockFieldAction = () =>
            {
                FocusFieldsBox();
            };
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, ex.Message);
        }

        popupSearchOptions.Opened += (s, e) => 
        {
            MainWindowViewModel.Instance.IsVisibleOverlay = true;
        };
        popupSearchOptions.Closed += (s, e) => 
        {
            MainWindowViewModel.Instance.IsVisibleOverlay = false;
        };

        Instance = this;
    }
    void _searchBlock_KeyUp(object sender, KeyEventArgs e) 
    {
        // In edit mode, releasing Down executes the add command with "Add".
        if (_VM.IsEditMode && e.Key == Key.Down) 
        {
            _VM.AddNewSearchBlockCommand.Execute("Add");
        }

        // Tab is also marked handled on key up, while moving between blocks happens on key down.
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
        }
    }
    void _searchBlock_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return || e.Key == Key.Enter)
        {
            // In edit mode, Ctrl+Enter first runs "AddAndNew", and the search is still scheduled
            // afterwards.
            if (_VM.IsEditMode && e.KeyModifiers == KeyModifiers.Control)
            {
                _VM.AddNewSearchBlockCommand.Execute("AddAndNew");
            }

            // The search runs 50 ms later on the UI thread, with IsPSESearch set only for the
            // duration of DoSearch(false).
            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                await Task.Delay(50);
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    ResultsViewModel.Instance.IsPSESearch = true;
                    ResultsViewModel.Instance.DoSearch(false);
                    ResultsViewModel.Instance.IsPSESearch = false;
                });
            });
            e.Handled = true;
        }
        else if (_VM.IsEditMode && e.Key == Key.Escape)
		{
            _VM.AddNewSearchBlockCommand.Execute("Cancel");
            e.Handled = true;
        }

        // Any Tab whose modifiers are not exactly Shift, including Ctrl+Shift, moves to the next
        // block; Shift+Tab alone moves back.
        if (e.Key == Key.Tab && e.KeyModifiers != KeyModifiers.Shift)
        {
            _VM.NextSearchBlock();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && e.KeyModifiers == KeyModifiers.Shift)
        {
            _VM.PrevSearchBlock();
            e.Handled = true;
        }
    }

    public void FocusFieldsBox() 
    {
        _cmbCurFields?.Focus();
    }
    void _searchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return || e.Key == Key.Enter)
        {
            ResultsViewModel.Instance.IsPSESearch = true;
            // Meta on macOS or Control on other platforms passes true; for example, Ctrl+Enter on
            // Windows calls DoSearch(true), and plain Enter calls DoSearch(false).
            if (Utils.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Meta) || !Utils.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                ResultsViewModel.Instance.DoSearch(true);
            }
            else
            {
                ResultsViewModel.Instance.DoSearch(false);
            }
            ResultsViewModel.Instance.IsPSESearch = false;
            // Here the search runs synchronously, and the main block is added only after it
            // returns.
            _VM.AddMainSearchBlock();
            e.Handled = true;
        }

        // Escape is swallowed in the search box and ends handling early.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Tab && e.KeyModifiers != KeyModifiers.Shift)
        {
            _VM.NextSearchBlock();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && e.KeyModifiers == KeyModifiers.Shift)
        {
            _VM.PrevSearchBlock();
            e.Handled = true;
        }
    }
}
