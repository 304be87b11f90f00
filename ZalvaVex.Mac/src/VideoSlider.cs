/*
 * A slider whose ShouldUpdateSliderValue flag is false while the user drags it, so other code can
 * check the flag before changing the value. base.MouseDown runs the drag tracking and returns only
 * after the mouse is released.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using System;

namespace ZalvaVex.Mac
{
    [Register("VideoSlider")]
    public class VideoSlider : NSSlider
    {
        public bool ShouldUpdateSliderValue = true;

        public VideoSlider(IntPtr handle) : base(handle)
        {

        }


        public override void MouseDown(NSEvent theEvent)
        {
            ShouldUpdateSliderValue = false;
            base.MouseDown(theEvent);
            ShouldUpdateSliderValue = true;
        }

        void ReleaseDesignerOutlets()
        {
        }

    }
}
