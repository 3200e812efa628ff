/*
 * Registers a macOS app delegate that, once launching finishes, routes Internet-class GetURL Apple
 * Events to HandleGetURLEvent and removes that route on termination. The handler walks the event's
 * items and reads each non-empty string value.
 */
using System;
using Avalonia;
using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace elvezo;

/// <summary>
/// The Register name is the Objective-C class name under which the runtime sees this delegate.
/// </summary>
[Register("AppDelegate")]
public class AppDelegateForBH : NSApplicationDelegate
{
    public AppDelegateForBH()
    {
    }

    public override void DidFinishLaunching(NSNotification notification)
    {
        // This selector string must match the Export name on HandleGetURLEvent, or the Apple Event
        // manager cannot find the handler method.
        var aSelector = new Selector("handleGetURLEvent:withReplyEvent:");

        NSAppleEventManager.SharedAppleEventManager.SetEventHandler(
            this,
            aSelector,
            AEEventClass.Internet,
            AEEventID.GetUrl
        );
    }

    public override void WillTerminate(NSNotification notification)
    {
        NSAppleEventManager.SharedAppleEventManager.RemoveEventHandlerForEventClassandEventID(
            AEEventClass.Internet,
            AEEventID.GetUrl
        );
    }

    [Export("handleGetURLEvent:withReplyEvent:")]
    public void HandleGetURLEvent(NSAppleEventDescriptor evt, NSAppleEventDescriptor replyEvt)
    {
        // Apple Event descriptor items are indexed from 1, so the loop runs from 1 through
        // NumberOfItems inclusive.
        for (var i = 1; i <= evt.NumberOfItems; i++)
        {
            var itemDesteiptor = evt.DescriptorAtIndex(i);
            if (!String.IsNullOrEmpty(itemDesteiptor.StringValue))
                new NSUrl(itemDesteiptor.StringValue);
        }
    }
}
