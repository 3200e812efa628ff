using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Threading;

namespace elvezo.Helper;

/// <summary>
/// Helper class to simplify adding basic accessibility to controls
/// </summary>
public static class AccessibilityHelper
{
    /// <summary>
    /// Sets up basic accessibility properties for a control
    /// </summary>
    /// <param name="control">The control to enhance</param>
    /// <param name="name">Accessible name for screen readers</param>
    /// <param name="helpText">Additional help text for screen readers</param>
    /// <param name="labelledBy">ID of a label that describes this control</param>
    /// <param name="isScreenReaderFocusable">Whether this control should receive screen reader focus</param>
    public static void SetAccessibilityProperties(Control control, string name, string helpText = null, 
        string labelledBy = null, bool isScreenReaderFocusable = true)
    {
        // A null control is ignored without an error.
        if (control == null)
            return;
            
        // Set name for screen readers
        if (!string.IsNullOrEmpty(name))
        {
            AutomationProperties.SetName(control, name);
        }
            
        // Set help text if provided
        if (!string.IsNullOrEmpty(helpText))
        {
            AutomationProperties.SetHelpText(control, helpText);
        }
            
        // Set labeled by if provided
        if (!string.IsNullOrEmpty(labelledBy))
        {
            // labelledBy is a control name looked up in the control's name scope. A name that is
            // not found leaves LabeledBy unset.
            var labelControl = control.FindControl<Control>(labelledBy);
            if (labelControl != null)
            {
                AutomationProperties.SetLabeledBy(control, labelControl);
            }
        }
            
        // Set accessibility focus behavior
        if (isScreenReaderFocusable)
        {
            // Content keeps the control in the screen reader's content view; Raw takes it out of
            // both the content and control views.
            AutomationProperties.SetAccessibilityView(control, AccessibilityView.Content);
        }
        else
        {
            AutomationProperties.SetAccessibilityView(control, AccessibilityView.Raw);
        }
    }
    
    /// <summary>
    /// Announces a message to screen readers using a live region
    /// </summary>
    /// <param name="parentControl">A control that can serve as the parent for the announcement</param>
    /// <param name="message">Message to announce</param>
    /// <param name="isPolite">True for polite announcement, false for assertive</param>
    public static void AnnounceToScreenReader(Control parentControl, string message, bool isPolite = true)
    {
        // Nothing is announced without a parent or a message.
        if (parentControl == null || string.IsNullOrEmpty(message))
            return;
            
        // Create a temporary text block for announcement
        var announcementBlock = new TextBlock 
        { 
            Text = message,
            Opacity = 0
        };
            
        // Set as live region
        AutomationProperties.SetLiveSetting(announcementBlock, 
            isPolite ? AutomationLiveSetting.Polite : AutomationLiveSetting.Assertive);
        
        // Add to parent and remove after a delay
        if (parentControl is Panel panel)
        {
            // The announcement only happens when the parent is a Panel. Any other parent gets
            // nothing.
            panel.Children.Add(announcementBlock);
            
            // Remove after announcement is likely processed
            var timer = new System.Timers.Timer(2000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the removal is sent
            // to the UI thread about 2000 ms later.
            timer.Elapsed += (sender, e) => 
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try 
                    {
                        panel.Children.Remove(announcementBlock);
                    } 
                    catch 
                    {
                        // Ignore any removal errors
                    }
                    timer.Dispose();
                });
            };
            // With AutoReset off, Elapsed fires once, so the block is removed and the timer
            // disposed exactly once.
            timer.AutoReset = false;
            timer.Start();
        }
    }
    
    /// <summary>
    /// Ensures focus is properly set on an aggregating container for assistive technology
    /// </summary>
    /// <param name="container">The container to enhance</param>
    public static void EnhanceContainerAccessibility(Control container)
    {
        if (container == null)
            return;
            
        // Setup container focus behavior
        ProcessControlsRecursively(container);
    }
    
    /// <summary>
    /// Disables interference with screen readers during initial load or automated processes
    /// </summary>
    /// <param name="control">The root control to process</param>
    /// <param name="suppress">True to suppress announcements, false to enable them</param>
    public static void SuppressAnnouncements(Control control, bool suppress)
    {
        // Only the given control's view changes; its descendants keep their own settings.
        if (control == null)
            return;
            
        // Set workspace focus behavior based on suppress flag
        AutomationProperties.SetAccessibilityView(control, 
            suppress ? AccessibilityView.Raw : AccessibilityView.Content);
    }
    
    /// <summary>
    /// Walks the tree and fills in names only where none is set; names already set are kept.
    /// </summary>
    private static void ProcessControlsRecursively(Control control)
    {
        if (control == null)
            return;
            
        // Set accessibility name for controls that don't have one but have useful content
        if (control is Button button && string.IsNullOrEmpty(AutomationProperties.GetName(button)))
        {
            // Use button content as accessible name if available
            if (button.Content is string contentText)
            {
                // Only string content becomes the name. Content that is a control or another
                // object leaves the button unnamed.
                AutomationProperties.SetName(button, contentText);
            }
        }
        else if (control is TextBox textBox && string.IsNullOrEmpty(AutomationProperties.GetName(textBox)))
        {
            // Look for nearby label text
            if (textBox.Parent is Panel parent)
            {
                // The first sibling TextBlock with text is used, wherever it sits relative to the
                // TextBox.
                foreach (var child in parent.Children)
                {
                    if (child is TextBlock textBlock && !string.IsNullOrEmpty(textBlock.Text))
                    {
                        AutomationProperties.SetName(textBox, textBlock.Text);
                        break;
                    }
                }
            }
        }
        
        // Process children
        if (control is Panel panel)
        {
            // Panels are checked first. A Button is a ContentControl, so a Button with control
            // content is still walked through the next branch.
            foreach (var child in panel.Children)
            {
                if (child is Control childControl)
                {
                    ProcessControlsRecursively(childControl);
                }
            }
        }
        else if (control is ContentControl contentControl && contentControl.Content is Control childControl)
        {
            ProcessControlsRecursively(childControl);
        }
        else if (control is ItemsControl itemsControl)
        {
            // Ensure items have accessible names
            if (string.IsNullOrEmpty(AutomationProperties.GetName(itemsControl)))
            {
                // The name is chosen in this order: the control's own Name, then the Name of a
                // parent ContentControl, then "Items List". The help text is set only when this
                // fallback name is set.
                AutomationProperties.SetName(itemsControl, !string.IsNullOrEmpty(itemsControl.Name) ? itemsControl.Name : 
                    (itemsControl.Parent is ContentControl parent && !string.IsNullOrEmpty(parent.Name) ? parent.Name : "Items List"));
                    
                AutomationProperties.SetHelpText(itemsControl, 
                    "List of items. Use arrow keys to navigate.");
            }
            
            // Process individual items if they're controls
            if (itemsControl.Items != null)
            {
                // Only items that are themselves controls are walked; data items are skipped.
                foreach (var item in itemsControl.Items)
                {
                    if (item is Control itemControl)
                    {
                        ProcessControlsRecursively(itemControl);
                    }
                }
            }
        }
    }
}
