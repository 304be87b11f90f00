/*
 * Carries state for the playlist header menu: TempoTableHeaderView reads CanOpenMenu and stores
 * ClickedColumn here.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using System;

namespace ZalvaVex.Mac
{
    public class PlaylistMenuDelegate : NSMenuDelegate
    {
        public nint ClickedColumn { get; set; }
        public bool CanOpenMenu { get; set; }

        public override void MenuWillHighlightItem(NSMenu menu, NSMenuItem item)
        {
        }

    }
}
