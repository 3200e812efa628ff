/*
 * Drives the rename tool's shared view model, whose three lists must stay in step: the panel
 * controls in ruleControls, the kind names in ruleTypeArray, and the rule objects in
 * renameRulesMgr. The first test fills all three and lets the view's rule panel show the panels.
 * It then stands in for a drag by setting the view's moving and target indices and firing the
 * release handler, and checks that every list moved the same way. The second test adds rules
 * without panels, selects two new sounds, and transfers a taglist to see the names of the written
 * files. Each test restores the shared state in its finally block.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Rules;
using elvezo.ViewModels.Tools;
using elvezo.Views.Rules;
using elvezo.Views.Tools;

namespace AppUI.Tests
{
    /// <summary>The rename tool's rules: their panels in the tool's view, and the names they give to transferred files.</summary>
    public class RenameRulesTests
    {
        [AvaloniaFact]
        public void Rules_added_to_the_tool_show_their_panels_in_the_view_and_a_dragged_panel_moves_and_still_edits_its_rule()
        {
            // RenameViewModel.Instance is shared by every test, so whatever this test adds to it
            // must be cleared in the finally block.
            var rename = RenameViewModel.Instance;
            // The window opened here is closed in the finally block.
            var (window, view) = ToolViewTests.Open("Rename");
            try
            {
                var source = new Rule_SourceView();
                var replace = new Rule_ReplaceView();
                // The panel, its kind name and its rule go in at the same index of three lists;
                // the drag checks below rely on that alignment.
                rename.ruleControls.Add(source);
                rename.ruleTypeArray.Add("Rule_Source");
                rename.renameRulesMgr.AddRenameRule(new RenameSourceRule());
                rename.ruleControls.Add(replace);
                rename.ruleTypeArray.Add("Rule_Replace");
                rename.renameRulesMgr.AddRenameRule(new RenameReplaceRule());
                // This runs after both panels are in ruleControls. The drag below names the panels
                // by index: 0 for the source panel and 1 for the replacement.
                rename.ReOrderIdx();
                // This flushes queued UI work, so the rule panel has built the panels' visuals
                // before the test searches for them.
                Dispatcher.UIThread.RunJobs();

                // Both panels are on screen in the view's rule panel, in rule order.
                var shown = view.FindControl<ItemsControl>("rulePanel").GetVisualDescendants().Where(v => v is Rule_SourceView || v is Rule_ReplaceView).ToList();
                // The comparison is by reference: the controls added above must be the very ones
                // shown.
                Assert.Equal(new Avalonia.Visual[] { source, replace }, shown);

                // The replacement panel dragged above the source: panel, kind and rule move together,
                // and the moved panel still edits its own rule.
                var replaceVm = (Rule_ReplaceViewModel)replace.DataContext;
                // Index 1 is the replacement panel and index 0 the source panel's slot. Both are
                // set on the view singleton before the release handler fires, as a drag would
                // leave them.
                RenameView.Instance.MovingId = 1;
                RenameView.Instance.TargetId = 0;
                // The handler is called directly with null arguments instead of through pointer
                // input.
                replaceVm.OnToggleReleased(null);
                Dispatcher.UIThread.RunJobs();
                Assert.Equal(new[] { "Rule_Replace", "Rule_Source" }, rename.ruleTypeArray);
                // This checks the rules manager itself, so a move that reordered only the panels
                // would fail here.
                Assert.IsType<RenameReplaceRule>(rename.renameRulesMgr.m_bradavanRenameRules[0]);
                Assert.Equal(new[] { typeof(Rule_ReplaceView), typeof(Rule_SourceView) },
                    view.FindControl<ItemsControl>("rulePanel").GetVisualDescendants().Where(v => v is Rule_SourceView || v is Rule_ReplaceView).Select(v => v.GetType()));
                // Index 0 must now hold the same view model instance, which shows the panel was
                // moved rather than rebuilt.
                var moved = (Rule_ReplaceViewModel)rename.ruleControls[0].DataContext;
                Assert.Same(replaceVm, moved);
                moved.SourceText = "_";
                moved.TargetText = " ";
                // The texts set on the moved panel's view model must reach the rule object now at
                // index 0.
                Assert.Equal(" ", ((RenameReplaceRule)rename.renameRulesMgr.m_bradavanRenameRules[0]).GetTargetStr());
            }
            finally
            {
                // Rules, panels and kinds are cleared together so the next test starts with the
                // three lists aligned and empty.
                rename.renameRulesMgr.ClearRules();
                rename.ruleControls.Clear();
                rename.ruleTypeArray.Clear();
                window.Close();
            }
        }

        [AvaloniaFact]
        public void A_transfer_with_renaming_on_writes_the_file_under_the_name_the_rules_make()
        {
            var main = MainWindowViewModel.Instance;
            var rename = RenameViewModel.Instance;
            var results = ResultsViewModel.Instance;
            // The taglist copy writes into this folder; every file in it is deleted in the finally
            // block.
            string transfer = elvezoOptions.Instance.InfoStripOption.TransferPath;
            bool enabled = rename.IsEnabled;
            // Field and mode are saved here and written back in the finally block.
            int field = rename.IdxField, mode = rename.IdxMode;
            var tab = main.TabState;
            // The folder the two new sounds were put in. It picks out their records below and is
            // deleted afterwards. The result is awaited by blocking because this test method is
            // synchronous.
            string dir = SearchResultsTests.AddSounds(("door_slam.wav", "Door slam", "DOORS"), ("car_horn.wav", "Car horn", "VEHICLES")).GetAwaiter().GetResult();
            try
            {
                var db = ((App)Avalonia.Application.Current).GetDBProvider();
                // Only this folder's records are selected, ordered by filename: car_horn.wav, then
                // door_slam.wav.
                results.SelectedSounds = db.OnGetAllRecords().GetAwaiter().GetResult().Where(s => s.folder == dir)
                    .OrderBy(s => s.filename).Select(s => new SoundViewModel(s)).ToList();
                main.TabState = TabStateEnum.TAB_RESULTS;
                rename.IsEnabled = true;
                // The field is chosen by its index in FieldList, looked up by name rather than
                // fixed.
                rename.IdxField = Array.IndexOf(rename.FieldList, "filename");
                rename.IdxMode = 0;

                // The whole filename, "_" made "-".
                var source = new RenameSourceRule();
                // Worked case: "door_slam.wav" is taken whole by the source rule, and the replace
                // rule turns "_" into "-", giving "door-slam.wav".
                source.SetSourceText("filename");
                rename.renameRulesMgr.AddRenameRule(source);
                var replace = new RenameReplaceRule();
                replace.SetSourceStr("_");
                replace.SetTargetStr("-");
                rename.renameRulesMgr.AddRenameRule(replace);

                // The sound goes on the taglist and the taglist is transferred (the transfer names each file).
                var taglist = TaglistViewModel.Instance;
                // The first taglist entry is emptied so the only sounds transferred are those
                // AddTag puts on it.
                taglist.SelectedTag = taglist.TagList[0];
                taglist.SelectedTag.TagChildren.Clear();
                taglist.AddTag();
                main.TabState = TabStateEnum.TagList;
                main.CopyTagFileCommand.Execute(null);
                // The copy command is not awaited, so the test polls until both .wav files exist,
                // with 60 as the limit passed to Until.
                LibraryTreeTests.Until(() => Directory.GetFiles(transfer, "*.wav").Length == 2, 60);
                // Sorting the names keeps the check independent of the order the file system lists
                // them in.
                Assert.Equal(new[] { "car-horn.wav", "door-slam.wav" }, Directory.GetFiles(transfer, "*.wav").Select(Path.GetFileName).OrderBy(f => f));
            }
            finally
            {
                rename.renameRulesMgr.ClearRules();
                TaglistViewModel.Instance.SelectedTag?.TagChildren.Clear();
                rename.IsEnabled = enabled;
                rename.IdxField = field;
                rename.IdxMode = mode;
                main.TabState = tab;
                results.SelectedSounds = new();
                foreach (var f in Directory.GetFiles(transfer)) File.Delete(f);
                // The folder is deleted recursively, with the sounds AddSounds wrote into it.
                Directory.Delete(dir, true);
            }
        }
    }
}
