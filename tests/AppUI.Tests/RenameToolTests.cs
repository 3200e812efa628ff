using System;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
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
        [AvaloniaFact]
        public void Rule_panels_edit_their_rules_and_the_preview_shows_the_new_name()
        {
            var rename = RenameViewModel.Instance;
            var results = ResultsViewModel.Instance;
            int field = rename.IdxField, mode = rename.IdxMode;
            try
            {
                results.SelectedSounds = new() { new SoundViewModel { id = 900101, folder = Path.GetTempPath(), filename = "door_slam.wav" } };
                rename.IdxField = Array.IndexOf(rename.FieldList, "filename");
                rename.IdxMode = 0;

                // Two panels as the tool lays them out: the source field, then a replacement; each rule at its panel's index.
                var source = new Rule_SourceView();
                var replace = new Rule_ReplaceView();
                foreach (var (panel, kind) in new (Avalonia.Controls.Control, string)[] { (source, "Rule_Source"), (replace, "Rule_Replace") })
                {
                    rename.ruleControls.Add(panel);
                    rename.ruleTypeArray.Add(kind);
                }
                rename.ReOrderIdx();
                rename.renameRulesMgr.AddRenameRule(new RenameSourceRule());
                rename.renameRulesMgr.AddRenameRule(new RenameReplaceRule());

                var sourceVm = (Rule_SourceViewModel)source.DataContext;
                sourceVm.IdxSourceField = sourceVm.SourceFieldList.IndexOf("filename");
                var replaceVm = (Rule_ReplaceViewModel)replace.DataContext;
                replaceVm.SourceText = "_";
                replaceVm.TargetText = " ";
                Assert.Equal("door slam.wav", rename.TxtRenameBatchOutput);

                // The replacement panel's delete button takes its rule away again.
                ((System.Windows.Input.ICommand)replaceVm.DelImgClicked).Execute(null);
                Assert.Single(rename.ruleControls);
                Assert.Equal(1, rename.renameRulesMgr.GetRuleCount());
                Assert.Equal("door_slam.wav", rename.TxtRenameBatchOutput);
            }
            finally
            {
                rename.renameRulesMgr.ClearRules();
                rename.ruleControls.Clear();
                rename.ruleTypeArray.Clear();
                results.SelectedSounds = new();
                rename.IdxField = field;
                rename.IdxMode = mode;
            }
        }

        [AvaloniaFact]
        public void Rename_settings_are_saved_and_read_back_and_a_preset_keeps_a_unique_title()
        {
            var rename = RenameViewModel.Instance;
            var options = elvezoOptions.Instance;
            int mode = rename.IdxMode, sep = rename.IdxSep;
            try
            {
                rename.IdxMode = 2;
                rename.IdxSep = 1;
                Assert.True(rename.IsDirty);
                options.SaveWhenPanelChanged();
                Assert.False(rename.IsDirty);
                var saved = (RenameBatchOption)options.Open(typeof(RenameBatchOption));
                Assert.Equal(2, saved.IdxMode);
                Assert.Equal(1, saved.IdxSep);

                // A preset renamed to another preset's title keeps its own.
                rename.PresetList.Add(new RenameViewModel.PresetListItemViewModel { Title = "Takes" });
                var second = new RenameViewModel.PresetListItemViewModel { Title = "Doors" };
                rename.PresetList.Add(second);
                second.IsEditing = true;
                second.Title = "Takes";
                rename.RenamePresetlist(second);
                Assert.Equal("Doors", second.Title);
                second.IsEditing = true;
                second.Title = "Door hits";
                rename.RenamePresetlist(second);
                Assert.Equal(new[] { "Takes", "Door hits" }, rename.PresetList.Select(p => p.Title));
            }
            finally
            {
                rename.PresetList.Clear();
                rename.IdxMode = mode;
                rename.IdxSep = sep;
                options.SaveWhenPanelChanged();
            }
        }
    }
}
