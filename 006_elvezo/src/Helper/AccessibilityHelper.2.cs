using System.Collections.Generic;
using Avalonia.Automation;
using Avalonia.Controls;
using Timer = System.Timers.Timer;

namespace elvezo.Helper;

/// <summary>
/// Helper class for consistent accessibility enhancements across the application
/// </summary>
public static class AccessibilityHelper
{
    /// <summary>
    /// Sets screen reader friendly properties on any control
    /// </summary>
    /// <param name="control">The control to enhance</param>
    /// <param name="name">The accessible name</param>
    /// <param name="helpText">Additional description (optional)</param>
    /// <param name="labelledBy">Name of a control that labels this one (optional)</param>
    /// <param name="isScreenReaderFocusable">Whether screen readers should focus this control</param>
    public static void SetAccessibilityProperties(
        Control? control, 
        string name, 
        string? helpText = null, 
        string? labelledBy = null,
        bool isScreenReaderFocusable = true)
    {
        // A null control is ignored; an empty name leaves any existing automation name unchanged.
        if (control == null) return;

        // Always set the name
        if (!string.IsNullOrEmpty(name))
        {
            AutomationProperties.SetName(control, name);
        }

        // Set help text if provided
        if (!string.IsNullOrEmpty(helpText))
        {
            AutomationProperties.SetHelpText(control, helpText);
        }

        // Link to a labeling control if provided
        if (!string.IsNullOrEmpty(labelledBy))
        {
            // FindControl looks the name up in the control's name scope, so a label outside that
            // scope is silently not linked.
            var labelControl = control.FindControl<Control>(labelledBy);
            if (labelControl != null)
            {
                AutomationProperties.SetLabeledBy(control, labelControl);
            }
        }

        // Set screen reader focus behavior
        if (isScreenReaderFocusable)
        {
            // Content view exposes the control to screen readers; Raw hides it from the usual
            // navigation.
            AutomationProperties.SetAccessibilityView(
                control,
                AccessibilityView.Content);
        }
        else
        {
            AutomationProperties.SetAccessibilityView(
                control,
                AccessibilityView.Raw);
        }
    }

    /// <summary>
    /// Announces a message to screen readers without showing visible UI
    /// This is useful for status updates and other notifications
    /// </summary>
    /// <param name="parentControl">A container control on the page</param>
    /// <param name="message">The message to announce</param>
    /// <param name="isPolite">Whether to announce politely or assertively</param>
    public static void AnnounceToScreenReader(Control parentControl, string message, bool isPolite = true)
    {
        // Only a Panel parent can host the hidden announcement; for other controls nothing is
        // announced.
        if (parentControl == null || string.IsNullOrEmpty(message)) return;
        
        // Create a temporary hidden text block for the announcement
        var announcementBlock = new TextBlock
        {
            Text = message,
            Opacity = 0
        };

        // Set accessibility properties
        AutomationProperties.SetLiveSetting(
            announcementBlock, 
            isPolite ? AutomationLiveSetting.Polite : AutomationLiveSetting.Assertive);

        // Add to visual tree temporarily to trigger announcement
        if (parentControl is Panel panel)
        {
            panel.Children.Add(announcementBlock);
            
            // Remove after a short delay to release resources (1-2 seconds is enough for most screen readers)
            var timer = new Timer(2000) { AutoReset = false };
            // The timer fires on a thread-pool thread, so the removal is marshalled to the UI
            // thread; the timer is disposed there after its single run.
            timer.Elapsed += (sender, e) => 
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        panel.Children.Remove(announcementBlock);
                    }
                    catch { /* Ignore cleanup errors */ }
                    timer.Dispose();
                });
            };
            timer.Start();
        }
    }
    
    /// <summary>
    /// Enhances all containers and their child controls with appropriate accessibility properties if not already set
    /// </summary>
    /// <param name="container">The container control to enhance</param>
    public static void EnhanceContainerAccessibility(Control container)
    {
        // Only fills in names that are empty; names set earlier are never overwritten.
        if (container == null) return;
        
        // Process all children controls recursively
        ProcessControlsRecursively(container);
    }
    
    /// <summary>
    /// Helper method to process controls recursively
    /// </summary>
    private static void ProcessControlsRecursively(Control control)
    {
        // Walks panels, control content and control items; any other container type stops the
        // descent.
        if (control == null) return;
        
        // Handle specialized controls
        if (control is Button button && string.IsNullOrEmpty(AutomationProperties.GetName(button)))
        {
            // For buttons, if there's content text but no accessibility name, use content as name
            string? contentText = button.Content as string;
            // Only string content is used; a button whose content is a control or other object
            // keeps no name.
            if (contentText != null)
            {
                AutomationProperties.SetName(button, contentText);
            }
        }

        if (control is TextBox textBox && string.IsNullOrEmpty(AutomationProperties.GetName(textBox)))
        {
            // For text boxes without names, try to use a nearby label if available
            var parent = control.Parent;
            if (parent is Panel panel)
            {
                // Look for a nearby TextBlock that might be a label
                foreach (var child in panel.Children)
                {
                    // Takes the first non-empty TextBlock in the same panel, which may not be the
                    // label nearest the text box.
                    if (child is TextBlock label && !string.IsNullOrEmpty(label.Text))
                    {
                        AutomationProperties.SetName(textBox, label.Text);
                        break;
                    }
                }
            }
        }

        // The branches are exclusive, so a control that is both a Panel and an ItemsControl is
        // only walked as a panel.
        if (control is Panel panelControl)
        {
            // Process all children for panels
            foreach (var child in panelControl.Children)
            {
                if (child is Control childControl)
                {
                    ProcessControlsRecursively(childControl);
                }
            }
        }
        else if (control is ContentControl contentControl && contentControl.Content is Control contentAsControl)
        {
            // Process the content if it's a Control
            ProcessControlsRecursively(contentAsControl);
        }
        else if (control is ItemsControl itemsControl)
        {
            // Set container name if not set
            if (string.IsNullOrEmpty(AutomationProperties.GetName(itemsControl)))
            {
                // Use ItemsControl's Name property or create a generic one based on its container
                string name = !string.IsNullOrEmpty(itemsControl.Name) 
                    ? itemsControl.Name 
                    : (itemsControl.Parent is ContentControl parentContent && !string.IsNullOrEmpty(parentContent.Name))
                        ? parentContent.Name
                        : "Items List";
                
                // Name falls back from the control's Name, to a named ContentControl parent, to
                // "Items List".
                AutomationProperties.SetName(itemsControl, name);
                AutomationProperties.SetHelpText(itemsControl, "List of items. Use arrow keys to navigate.");
            }
            
            // Process each item if available
            if (itemsControl.Items != null)
            {
                // Only items that are themselves controls are visited; data items are skipped.
                foreach (var item in itemsControl.Items)
                {
                    // If items are controls, process them
                    if (item is Control itemControl)
                    {
                        ProcessControlsRecursively(itemControl);
                    }
                }
            }
        }
    }
}
