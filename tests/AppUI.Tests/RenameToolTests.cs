/*
 * Checks the rename tool's preview and settings through its view model and its view. Rule panels
 * are added either directly or by clicking the view's "+" buttons, their boxes are set, and the
 * preview text is compared with the expected new name. The preview tests select one sound named
 * door_slam.wav so there is a single name to build. Reset clears what the tests leave on the
 * shared view model. The last test checks that the mode and separator are saved and read back, and
 * that the presets list refuses a title another preset already has.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Rules;
using elvezo.ViewModels.Tools;
using elvezo.Views.Rules;

namespace AppUI.Tests
{
    /// <summary>The rename tool: its rule panels and their view models, its settings and its presets list.</summary>
    public class RenameToolTests
    {
        /// <summary>Takes the rename tool's rules and chosen rows away and sets its field and mode back.</summary>
        internal static void Reset(int field, int mode)
        {
            var rename = RenameViewModel.Instance;
            // Rules, panels and kinds are cleared together so their indices stay aligned for the
            // next test.
            rename.renameRulesMgr.ClearRules();
            rename.ruleControls.Clear();
            rename.ruleTypeArray.Clear();
            // An empty selection leaves the preview with no sound to rename.
            ResultsViewModel.Instance.SelectedSounds = new();
            rename.IdxField = field;
            rename.IdxMode = mode;
        }

        [AvaloniaFact]
        public void Rule_panels_edit_their_rules_and_the_preview_shows_the_new_name()
        {
            var rename = RenameViewModel.Instance;
            var results = ResultsViewModel.Instance;
            int field = rename.IdxField, mode = rename.IdxMode;
            try
            {
                // A single selected sound whose filename is the text the preview renames.
                results.SelectedSounds = new() { new SoundViewModel { id = 900101, folder = Path.GetTempPath(), filename = "door_slam.wav" } };
                rename.IdxField = Array.IndexOf(rename.FieldList, "filename");
                rename.IdxMode = 0;

                // Two panels as the tool lays them out: the source field, then a replacement; each rule at its panel's index.
                var source = new Rule_SourceView();
                var replace = new Rule_ReplaceView();
                // Here the panels are added and renumbered before their rules, the reverse of the
                // order in the drag test. Either way, rule i ends up behind panel i.
                foreach (var (panel, kind) in new (Avalonia.Controls.Control, string)[] { (source, "Rule_Source"), (replace, "Rule_Replace") })
                {
                    rename.ruleControls.Add(panel);
                    rename.ruleTypeArray.Add(kind);
                }
                rename.ReOrderIdx();
                rename.renameRulesMgr.AddRenameRule(new RenameSourceRule());
                rename.renameRulesMgr.AddRenameRule(new RenameReplaceRule());

                // No dispatcher run happens between creating the panel and this cast, so the
                // panel's DataContext is already its view model right after construction.
                var sourceVm = (Rule_SourceViewModel)source.DataContext;
                // The source field is chosen by its index in the panel's own field list, looked up
                // by name.
                sourceVm.IdxSourceField = sourceVm.SourceFieldList.IndexOf("filename");
                var replaceVm = (Rule_ReplaceViewModel)replace.DataContext;
                replaceVm.SourceText = "_";
                replaceVm.TargetText = " ";
                // Worked case: "door_slam.wav" taken whole, with "_" replaced by " ", gives "door
                // slam.wav". The preview updates without a dispatcher run.
                Assert.Equal("door slam.wav", rename.TxtRenameBatchOutput);

                // The replacement panel's delete button takes its rule away again.
                ((System.Windows.Input.ICommand)replaceVm.DelImgClicked).Execute(null);
                Assert.Single(rename.ruleControls);
                Assert.Equal(1, rename.renameRulesMgr.GetRuleCount());
                // With the replacement gone, only the source rule is left, so the preview is the
                // filename unchanged.
                Assert.Equal("door_slam.wav", rename.TxtRenameBatchOutput);
            }
            finally
            {
                // Reset receives the field and mode saved before the try block.
                Reset(field, mode);
            }
        }

        [AvaloniaFact]
        public void Replace_free_text_and_number_panels_take_their_boxes_and_go_with_their_delete_image()
        {
            var rename = RenameViewModel.Instance;
            var results = ResultsViewModel.Instance;
            int field = rename.IdxField, mode = rename.IdxMode;
            var (window, view) = ToolViewTests.Open("Rename");
            try
            {
                results.SelectedSounds = new() { new SoundViewModel { id = 900102, folder = Path.GetTempPath(), filename = "door_slam.wav" } };
                // These are set through the view's combo boxes, so the bindings carry the values
                // to the view model.
                view.FindControl<ComboBox>("cmbTargetField").SelectedItem = "filename";
                view.FindControl<ComboBox>("cmbMode").SelectedIndex = 0;
                // The panels appear in the order their buttons are clicked.
                foreach (var add in new[] { "+ Source", "+ Replace", "+ Free Text", "+ Number" })
                    ToolPanelJobTests.Click(view, add);
                Dispatcher.UIThread.RunJobs();
                // This relies on the four rule panels being the only user controls inside the rule
                // panel.
                var panels = view.FindControl<ItemsControl>("rulePanel").GetVisualDescendants().OfType<UserControl>().ToList();
                Assert.Equal(new[] { typeof(Rule_SourceView), typeof(Rule_ReplaceView), typeof(Rule_FreeTextView), typeof(Rule_NumberView) }, panels.Select(p => p.GetType()));
                // The source panel has a single combo box, its field choice.
                panels[0].GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem = "filename";

                // Each panel's boxes, typed into, set its rule.
                void Type(Control panel, string box, string text) => panel.GetVisualDescendants().OfType<TextBox>().Single(b => b.Name == box).Text = text;
                Type(panels[1], "txtSourceText", "_");
                Type(panels[1], "txtTargetText", " ");
                Type(panels[2], "txtFreeText", " take");
                Type(panels[3], "txtPreText", " #");
                Type(panels[3], "txtStartNumber", "7");
                Type(panels[3], "txtMinDigits", "3");
                // The name is spelled as it stands in the view.
                var output = view.FindControl<TextBlock>("txtBatchOututput");
                // Worked case: "door_slam" becomes "door slam", then " take" is appended, then "
                // #" and the start number 7 padded to 3 digits ("007"). The extension stays at the
                // end: "door slam take #007.wav".
                Assert.Equal("door slam take #007.wav", output.Text);

                // The free text panel's delete image takes its rule away.
                ToolPanelJobTests.Click(panels[2].GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("DelRuleBtn")));
                Dispatcher.UIThread.RunJobs();
                // Only Rule_FreeText leaves the kind list; the other kinds keep their order.
                Assert.Equal(new[] { "Rule_Source", "Rule_Replace", "Rule_Number" }, rename.ruleTypeArray);
                // Without the free text, the name becomes "door slam #007.wav".
                Assert.Equal("door slam #007.wav", output.Text);
            }
            finally
            {
                Reset(field, mode);
                window.Close();
            }
        }

        [AvaloniaFact]
        public void The_number_panels_min_digits_box_is_scrolled_to_in_a_short_panel_and_takes_what_is_typed()
        {
            var rename = RenameViewModel.Instance;
            int field = rename.IdxField, mode = rename.IdxMode;
            var (window, view) = ToolViewTests.Open("Rename");
            try
            {
                ResultsViewModel.Instance.SelectedSounds = new() { new SoundViewModel { id = 900103, folder = Path.GetTempPath(), filename = "door_slam.wav" } };
                view.FindControl<ComboBox>("cmbTargetField").SelectedItem = "filename";
                view.FindControl<ComboBox>("cmbMode").SelectedIndex = 0;
                // A short rename dock: the Number panel's last box lies below it.
                window.Height = 260;
                // Only a number panel is added, so there is no source rule.
                ToolPanelJobTests.Click(view, "+ Number");
                Dispatcher.UIThread.RunJobs();
                // Single requires exactly one min digits box in the rule panel.
                var box = view.FindControl<ItemsControl>("rulePanel").GetVisualDescendants().OfType<TextBox>().Single(b => b.Name == "txtMinDigits");
                // At recomputes the box's centre in window coordinates on each call, because
                // scrolling moves the box.
                Point At() => box.TranslatePoint(new Point(box.Bounds.Width / 2, box.Bounds.Height / 2), window).Value;

                // The wheel over the rules scrolls the box into the panel; a click there puts the caret in it.
                window.MouseWheel(new Point(100, 200), new Vector(0, -10));
                Dispatcher.UIThread.RunJobs();
                // The box's centre must now lie within the window's height, so the click below
                // lands on it.
                Assert.InRange(At().Y, 0, window.Height);
                window.MouseDown(At(), MouseButton.Left);
                window.MouseUp(At(), MouseButton.Left);
                Assert.True(box.IsFocused);
                // Ctrl+A selects the box's existing text, so the typed "3" replaces it instead of
                // being appended.
                window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
                window.KeyTextInput("3");
                // Worked case: with no source rule the name is just the number, padded to 3
                // digits. The expected "000.wav" means the start number renders as 0.
                Assert.Equal("000.wav", view.FindControl<TextBlock>("txtBatchOututput").Text);
            }
            finally
            {
                Reset(field, mode);
                window.Close();
            }
        }

        [AvaloniaFact]
        public void Rename_settings_are_saved_and_read_back_and_a_preset_keeps_a_unique_title()
        {
            var rename = RenameViewModel.Instance;
            var options = elvezoOptions.Instance;
            // Mode and separator are saved here; the finally block puts them back and saves again.
            int mode = rename.IdxMode, sep = rename.IdxSep;
            try
            {
                rename.IdxMode = 2;
                rename.IdxSep = 1;
                // Changing mode or separator marks the tool dirty.
                Assert.True(rename.IsDirty);
                options.SaveWhenPanelChanged();
                // Saving clears the dirty flag.
                Assert.False(rename.IsDirty);
                // The values are read back through the options store, so the test checks what was
                // saved and not the view model's own fields.
                var saved = (RenameBatchOption)options.Open(typeof(RenameBatchOption));
                Assert.Equal(2, saved.IdxMode);
                Assert.Equal(1, saved.IdxSep);

                // A preset renamed to another preset's title keeps its own.
                rename.PresetList.Add(new RenameViewModel.PresetListItemViewModel { Title = "Takes" });
                var second = new RenameViewModel.PresetListItemViewModel { Title = "Doors" };
                rename.PresetList.Add(second);
                // IsEditing is set before the title changes, as the inline editor would leave it.
                second.IsEditing = true;
                second.Title = "Takes";
                rename.RenamePresetlist(second);
                // The duplicate "Takes" was refused and the preset's title went back to "Doors".
                Assert.Equal("Doors", second.Title);
                second.IsEditing = true;
                second.Title = "Door hits";
                rename.RenamePresetlist(second);
                // A title no other preset has is kept, and the list keeps its order.
                Assert.Equal(new[] { "Takes", "Door hits" }, rename.PresetList.Select(p => p.Title));
            }
            finally
            {
                rename.PresetList.Clear();
                rename.IdxMode = mode;
                rename.IdxSep = sep;
                // Saving again puts the earlier mode and separator back into the stored options.
                options.SaveWhenPanelChanged();
            }
        }
    }
}
