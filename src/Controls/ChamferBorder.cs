using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Blackout.Launcher.Controls;

/// <summary>
/// A border whose four corners are cut at 45 degrees, by clipping it to an octagon as it is
/// sized.
/// </summary>
public class ChamferBorder : Border
{
    private const double Cut = 8;

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        double width = sizeInfo.NewSize.Width, height = sizeInfo.NewSize.Height;
        double cut = Math.Min(Cut, Math.Min(width, height) / 2);
        Point[] corners =
        [
            new(width - cut, 0), new(width, cut), new(width, height - cut), new(width - cut, height),
            new(cut, height), new(0, height - cut), new(0, cut),
        ];
        Clip = new PathGeometry([new PathFigure(new Point(cut, 0), [new PolyLineSegment(corners, true)], true)]);
    }
}
