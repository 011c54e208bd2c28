using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxmeTia;

/// <summary>
/// Renders a Minecraft skin as a flat front view of its model, cropping each part with WPF's <c>CroppedBitmap</c>.
/// Standard coordinates for a 64x64 (Steve) skin; 2x2 block per texel on 128x128 (HD-skin) textures.
/// </summary>
internal static class SkinFigure
{
    private const double Scale = 10d;

    // The legacy 64x32 format only defines the right-side limbs and the head/body. The vanilla
    // renderer mirrors the right limbs onto the left, where no left texels exist.
    private static readonly (int X, int Y, int W, int H, double Ux, double Uy) Head = (8, 8, 8, 8, 4, 0);
    private static readonly (int X, int Y, int W, int H, double Ux, double Uy) Body = (20, 20, 8, 12, 4, 8);
    private static readonly (int X, int Y, int W, int H, double Ux, double Uy) RightArm = (44, 20, 4, 12, 0, 8);
    private static readonly (int X, int Y, int W, int H, double Ux, double Uy) LeftArm = (36, 52, 4, 12, 12, 8);
    private static readonly (int X, int Y, int W, int H, double Ux, double Uy) RightLeg = (4, 20, 4, 12, 4, 20);
    private static readonly (int X, int Y, int W, int H, double Ux, double Uy) LeftLeg = (20, 52, 4, 12, 8, 20);

    private static readonly (int X, int Y, int W, int H, double Ux, double Uy) Hat = (40, 8, 8, 8, 4, 0);
    private static readonly (int X, int Y, int W, int H, double Ux, double Uy) Jacket = (20, 36, 8, 12, 4, 8);
    private static readonly (int X, int Y, int W, int H, double Ux, double Uy) RightSleeve = (44, 36, 4, 12, 0, 8);

    /// <summary>
    /// Accepts 64 or 128 wide, square or half as tall (legacy).
    /// </summary>
    public static bool IsSupported(BitmapSource skin) =>
        skin.PixelWidth is 64 or 128 && (skin.PixelHeight == skin.PixelWidth || skin.PixelHeight * 2 == skin.PixelWidth);

    /// <param name="showLayers">Draw the second skin layer (jacket, hat, sleeves).</param>
    public static void Fill(Canvas canvas, BitmapSource skin, bool showLayers)
    {
        canvas.Children.Clear();
        // The canvas is 16x32 texels at 10 units each, i.e. 160x320, matching the Ux/Uy layout of
        // the parts.
        canvas.Width = 16 * Scale;
        canvas.Height = 32 * Scale;

        var legacy = skin.PixelHeight < skin.PixelWidth;
        // On 128-wide skins each texel is 2x2 pixels, so Head crops from (16,16) with size 16x16.
        var unit = skin.PixelWidth == 128 ? 2 : 1;
        void Add((int X, int Y, int W, int H, double Ux, double Uy) part)
        {
            // A malformed 64x32 skin may declare a layer outside its own texture; never crash the editor.
            if ((part.X + part.W) * unit > skin.PixelWidth || (part.Y + part.H) * unit > skin.PixelHeight)
            {
                return;
            }

            var crop = new Int32Rect(part.X * unit, part.Y * unit, part.W * unit, part.H * unit);
            var image = new System.Windows.Controls.Image
            {
                Source = new CroppedBitmap(skin, crop),
                Width = part.W * Scale,
                Height = part.H * Scale,
                Stretch = Stretch.Fill,
            };
            Canvas.SetLeft(image, part.Ux * Scale);
            Canvas.SetTop(image, part.Uy * Scale);
            // Pixel art should stay crisp regardless of how it is displayed.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            canvas.Children.Add(image);
        }

        Add(RightArm);
        // Legacy skins draw the left limbs from the right-limb texels at the left position; no
        // mirroring is applied here.
        Add(legacy ? LeftArm with { X = RightArm.X, Y = RightArm.Y } : LeftArm);

        Add(RightLeg);
        Add(legacy ? LeftLeg with { X = RightLeg.X, Y = RightLeg.Y } : LeftLeg);
        // Order sets z-order: limbs first, then body and head, with the overlay layers last on
        // top.
        Add(Body);
        Add(Head);
        // Legacy skins have no second-layer texels, so overlays are drawn only for square
        // textures.
        if (showLayers && !legacy)
        {
            Add(RightSleeve);
            Add(Jacket);
            Add(Hat);
        }

        RenderOptions.SetBitmapScalingMode(canvas, BitmapScalingMode.NearestNeighbor);
    }
}
