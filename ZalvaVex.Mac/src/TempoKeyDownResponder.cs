/*
 * A responder whose empty KeyDown override absorbs key presses instead of passing them on.
 */
using AppKit;

namespace ZalvaVex.Mac
{
    public class TempoKeyDownResponder : NSResponder
    {
        public TempoKeyDownResponder()
        {

        }
        public override void KeyDown(NSEvent theEvent)
        {
        }
    }
}
