/*
 * Lists the drawing tools a user can select to annotate video.
 */
namespace ZalvaVex.Core.Enumerators
{
    public enum DrawingTools
    {
        Pen,
        Laser,
        Line,
        Ellipse,
        Rectangle,
        MultiLine,
        Text
    }
}
