/*
 * Opens the options document in a headless window beside a second window that holds an info strip,
 * then clicks every navigation item by pressing and releasing the mouse over it. After each click
 * it checks four things: the frame shows the page type stored in the item's Tag, that page's
 * DataContext comes from the options view-model namespace, the item is the selected one, and the
 * last opened tab stored in the options maps back to the same type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using elvezo.Models;
using elvezo.ViewModels.Documents;
using elvezo.Views.Documents;
using FluentAvalonia.UI.Controls;

namespace AppUI.Tests
{
    public class OptionsViewTests
    {
        [AvaloniaFact]
        public void Options_document_opens_each_page_with_its_view_model_and_remembers_it()
        {
            // The pages reach the tools of the main view, which is open whenever the options are: its info strip here.
            var main = new Window { Content = new elvezo.Views.Tools.InfoStripView() };
            main.Show();
            var view = new OptionsView { DataContext = new OptionsViewModel() };
            var window = new Window { Width = 1200, Height = 1000, Content = view };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var nav = view.FindControl<NavigationView>("NavView");
            var frame = view.FindControl<Frame>("FrameView");
            var items = nav.MenuItemsSource.Cast<NavigationViewItem>().ToList();
            Assert.Contains("General", items.Select(i => (string)i.Content));

            foreach (var item in items)
            {
                var page = (Type)item.Tag;
                // The point is 20 pixels in from the item's left edge and halfway down it,
                // translated into window coordinates for the mouse events; TranslatePoint returns
                // a nullable point, hence Value.
                var point = item.TranslatePoint(new Point(20, item.Bounds.Height / 2), window).Value;
                window.MouseDown(point, MouseButton.Left);
                window.MouseUp(point, MouseButton.Left);
                // Runs the queued dispatcher work, so navigation has finished before the frame is
                // checked.
                Dispatcher.UIThread.RunJobs();

                Assert.IsType(page, frame.Content);
                // Each page brings its own options view model.
                var context = ((Control)frame.Content).DataContext;
                Assert.Equal("elvezo.ViewModels.Options", context?.GetType().Namespace);
                Assert.Same(item, nav.SelectedItem);
                // GetTypeFrom turns the stored tab value back into a type, which shows the click
                // itself wrote the option.
                Assert.Equal(page, OptionsView.GetTypeFrom(elvezoOptions.Instance.MainOption.LastOpenedOptionTab));
            }
            window.Close();
            main.Close();
        }
    }
}
