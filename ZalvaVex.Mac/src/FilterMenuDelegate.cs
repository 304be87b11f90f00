/*
 * Keeps the playlist data source passed at construction; its menu callbacks are empty, so
 * highlighting an item or opening the menu does nothing here.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Mac
{
    public class FilterMenuDelegate : NSMenuDelegate
    {

        PlaylistDataSource PlaylistDataSource;
        public FilterMenuDelegate(PlaylistDataSource playlistDataSource)
        {
            PlaylistDataSource = playlistDataSource;
        }

        public override void MenuWillHighlightItem(NSMenu menu, NSMenuItem item)
        {
        }
        public override void MenuWillOpen(NSMenu menu)
        {
            


        }
    }
}
