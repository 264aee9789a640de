using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AllodsRebirth;

// A button face is never stretched as a whole (that smears the bevels). It is cut into
// a 3x3 grid along the slice lines, the corners keep their exact pixels and the bevel
// width, the edges stretch along one axis only, the middle stretches in both.
public sealed class TextureFrame : FrameworkElement
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(string), typeof(TextureFrame),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SlicesProperty =
        DependencyProperty.Register(nameof(Slices), typeof(Thickness), typeof(TextureFrame),
            new FrameworkPropertyMetadata(new Thickness(14, 8, 14, 8), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillCenterProperty =
        DependencyProperty.Register(nameof(FillCenter), typeof(bool), typeof(TextureFrame),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Dictionary<string, BitmapSource> images = new();

    public string Source { get => (string)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    // pixels kept unstretched on each side of the picture, into the white bevel ring
    public Thickness Slices { get => (Thickness)GetValue(SlicesProperty); set => SetValue(SlicesProperty, value); }
    public bool FillCenter { get => (bool)GetValue(FillCenterProperty); set => SetValue(FillCenterProperty, value); }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        if (string.IsNullOrEmpty(Source) || ActualWidth <= 0 || ActualHeight <= 0) return;

        if (!images.TryGetValue(Source, out BitmapSource? image))
        {
            image = new BitmapImage(new Uri("pack://application:,,,/" + Source, UriKind.Absolute));
            // A frozen bitmap is read-only and can be reused by every element through the shared
            // cache.
            image.Freeze();
            images.Add(Source, image);
        }

        // a small element shrinks the bevel frame with it instead of overlapping it
        Thickness slices = Slices;
        // Shrinks all four slices by one factor so corners fit a small element. With 14,8,14,8 at
        // 20x40, the factor is min(1, 20/28, 40/16) ≈ 0.714, so the corners come out 10 px wide
        // and the middle column is 0 wide. A zero slice sum divides to infinity and leaves the
        // factor at 1.
        double reduce = Math.Min(1, Math.Min(ActualWidth / (slices.Left + slices.Right),
                                             ActualHeight / (slices.Top + slices.Bottom)));
        // Source cuts are whole image pixels, so fractional slices are truncated here but not in
        // the target positions.
        int[] sourceX = { 0, (int)slices.Left, image.PixelWidth - (int)slices.Right, image.PixelWidth };
        int[] sourceY = { 0, (int)slices.Top, image.PixelHeight - (int)slices.Bottom, image.PixelHeight };
        double[] targetX = { 0, slices.Left * reduce, ActualWidth - slices.Right * reduce, ActualWidth };
        double[] targetY = { 0, slices.Top * reduce, ActualHeight - slices.Bottom * reduce, ActualHeight };

        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
            {
                // Without the center only the bevel ring is drawn and the middle stays
                // transparent.
                if (!FillCenter && row == 1 && column == 1) continue;
                var crop = new Int32Rect(sourceX[column], sourceY[row],
                                         sourceX[column + 1] - sourceX[column], sourceY[row + 1] - sourceY[row]);
                // WPF's Rect rejects a negative width or height, so the size is clamped at zero.
                var place = new Rect(targetX[column], targetY[row],
                                     Math.Max(0, targetX[column + 1] - targetX[column]),
                                     Math.Max(0, targetY[row + 1] - targetY[row]));
                // Skips cells that collapse or invert, such as the zero-width middle above or
                // slices wider than the image.
                if (crop.Width <= 0 || crop.Height <= 0 || place.Width <= 0 || place.Height <= 0) continue;
                drawing.DrawImage(new CroppedBitmap(image, crop), place);
            }
    }
}
