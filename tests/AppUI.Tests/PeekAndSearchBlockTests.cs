using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Helper;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using FluentAvalonia.UI.Controls;
using static AppUI.Tests.TreeCellTests;

namespace AppUI.Tests
{
    /// <summary>The peek panel's CloudPacks node and the search bar's filter blocks, run from their own controls.</summary>
    public class PeekAndSearchBlockTests
    {
        [AvaloniaFact]
        public void CloudPacks_node_menu_asks_for_an_activation_code_and_sends_an_SES_code_to_the_shop()
        {
            var peek = new PeekTreeViewModel();
            var window = new Window { Width = 500, Height = 700, Content = new PeekTreeView { DataContext = peek } };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var (input, url) = (Utils.OnInputDialog, Environment.GetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL"));
            var said = new List<string>();
            string asked = null;
            try
            {
                // The panel's CloudPacks button shows the CloudPacks node; its cell's menu holds "Activate Code".
                Click(window, window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "btnCloudPack"));
                Control cell = null;
                LibraryTreeTests.Until(() => (cell = window.GetVisualDescendants().OfType<ContentPresenter>()
                    .Select(p => p.Child).FirstOrDefault(c => c != null && c.DataContext == peek.CloudPacks)) != null);
                Click(window, cell, MouseButton.Right);
                var menu = (MenuFlyout)cell.ContextFlyout;
                LibraryTreeTests.Until(() => menu.IsOpen);

                // The code goes to the shop (none is reachable here): the shop's empty answer is logged and the
                // user is told the code was not taken.
                Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", null);
                Utils.OnInputDialog = (title, message, _, _, _) => { asked = title + " " + message; return Task.FromResult("SES:ABCD-1234"); };
                using (LibraryTreeTests.Hear(said))
                {
                    menu.Items.OfType<MenuFlyoutItem>().Single(i => i.Text == "Activate Code").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    LibraryTreeTests.Until(() => said.Count > 0);
                }
                Assert.Equal("CloudPack Activation Enter CPM Activation Code", asked);
                Assert.Equal("CloudPack Activation: Wrong Code or Format! Please enter the correct code and try again.", Assert.Single(said));
                Assert.Contains("Activate CloudPacks Error", File.ReadAllText(Utils.GetLogFilePath()));
                Assert.Empty(peek.CloudPacks.Children);
            }
            finally
            {
                Utils.OnInputDialog = input;
                Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", url);
                window.Close();
            }
        }

        [AvaloniaFact]
        public async Task A_blocks_icon_switches_it_out_of_the_search_and_back_in()
        {
            var bar = SearchBarViewModel.Instance;
            string dir = await SearchResultsTests.AddSounds(("zpa.wav", "Wooden zpeek slam", "ZPEEK"), ("zpb.wav", "Metal zpeek creak", "ZPEEK"));
            string[] Rows() => ResultsViewModel.Instance.SoundTable.Where(s => s.folder == dir).Select(s => s.filename).OrderBy(f => f).ToArray();
            var window = SearchResultsTests.Open("SearchBar");
            try
            {
                bar.SearchWord = "zpeek";
                bar.AddNewSearchBlockCommand.Execute("New");
                bar.CurEditBlock.Word = "Metal";
                bar.AddNewSearchBlockCommand.Execute("Add");
                var block = Assert.Single(bar.SearchBlocks);
                bar.SearchCommand.Execute(null);
                await SearchResultsTests.Until(() => Rows().SequenceEqual(new[] { "zpb.wav" }));
                Assert.Equal(new[] { "zpb.wav" }, Rows());

                // The block's chip shows in the bar; its icon switches it off: the search no longer narrows to it.
                Button ShowHide() => window.GetVisualDescendants().OfType<Button>()
                    .Single(b => b.DataContext == block && b.Command == block.ShowHideCommand && b.IsEffectivelyVisible);
                Click(window, ShowHide());
                Assert.True(block.IsDisabled);
                bar.SearchCommand.Execute(null);
                await SearchResultsTests.Until(() => Rows().Length == 2);
                Assert.Equal(new[] { "zpa.wav", "zpb.wav" }, Rows());

                // The hidden icon in its place switches it on again: the block narrows the search once more.
                Click(window, ShowHide());
                Assert.False(block.IsDisabled);
                bar.SearchCommand.Execute(null);
                await SearchResultsTests.Until(() => Rows().Length == 1);
                Assert.Equal(new[] { "zpb.wav" }, Rows());
            }
            finally
            {
                window.Close();
                bar.SearchBlocks.Clear();
                elvezo.Models.elvezoOptions.Instance.SearchPanelOption.SearchBlocks.Clear();
                bar.SearchWord = "";
                Directory.Delete(dir, true);
            }
        }
    }
}
