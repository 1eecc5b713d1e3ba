/*
 * Checks the static Theme palette and how ArtPanel, GlassPanel and ChromePaint.ParentArt paint, by
 * rendering a control into an off-screen bitmap and reading single pixels from it. Pixel picks the
 * painter from the control's type, and Solid makes small one-colour bitmaps that the tests hand to
 * panels as art. Theme is static and shared by every test, so the glass test restores non-solid
 * mode in a finally block.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace NorsaTra.Tests
{
    /// <summary>
    /// The theme palette and the painting of the art root, glass panels and what ParentArt puts
    /// behind an owner-drawn control, read back from pixels.
    /// </summary>
    public class UiTests
    {
        [Fact]
        public void UnknownThemeFallsBackToGold()
        {
            // An accepted name is kept as given, and its accent differs from gold's (212, 175,
            // 98); "violet" then resets both the name and the accent to gold.
            Theme.Apply("frost");
            Assert.Equal("frost", Theme.Name);
            Assert.NotEqual(Color.FromArgb(212, 175, 98), Theme.Accent);
            Theme.Apply("violet");
            Assert.Equal("gold", Theme.Name);
            Assert.Equal(Color.FromArgb(212, 175, 98), Theme.Accent);
        }

        /// <summary>
        /// The bitmap is the control's own size, so x and y are in the control's coordinates;
        /// ArtPanel is tested before GlassPanel, and any other control gets what ParentArt draws
        /// behind it.
        /// </summary>
        static Color Pixel(Control c, int x, int y)
        {
            using (var bmp = new Bitmap(c.Width, c.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    if (c is ArtPanel) ((ArtPanel)c).PaintArt(g);
                    else if (c is GlassPanel) ((GlassPanel)c).PaintGlass(g);
                    else ChromePaint.ParentArt(c, g);
                }
                // Read after the Graphics is disposed, so the drawing is complete; the bitmap
                // itself is disposed on return.
                return bmp.GetPixel(x, y);
            }
        }

        static Bitmap Solid(Color c)
        {
            var b = new Bitmap(20, 10);
            using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
            return b;
        }

        [Fact]
        public void ArtRootSwapsArtWithoutDisposingIt()
        {
            Ui.Sta(() =>
            {
                Bitmap red = Solid(Color.Red), blue = Solid(Color.Blue);
                var root = new ArtPanel { Size = new Size(200, 50), Art = red, DimOpacity = 0 };
                // The 20 by 10 art still colours the top-right pixel of the 200 by 50 panel.
                Assert.Equal(Color.FromArgb(255, 0, 0), Pixel(root, 199, 0));
                root.Art = blue;
                // Full dim turns the art black; at zero the blue art shows unchanged, and with no
                // art the panel falls back to (12, 15, 20).
                root.DimOpacity = 255;
                Assert.Equal(Color.FromArgb(0, 0, 0), Pixel(root, 100, 25));
                root.DimOpacity = 0;
                Assert.Equal(Color.FromArgb(0, 0, 255), Pixel(root, 100, 25));
                root.Art = null;
                Assert.Equal(Color.FromArgb(12, 15, 20), Pixel(root, 100, 25));
                // Reading Width of a disposed Bitmap throws, so these asserts show that disposing
                // the panel left both art bitmaps usable.
                root.Dispose();
                Assert.Equal(20, red.Width);
                Assert.Equal(20, blue.Width);
            });
        }

        [Fact]
        public void GlassShowsArtUnlessSolidAndParentArtSkipsTransparentParents()
        {
            Ui.Sta(() =>
            {
                var root = new ArtPanel { Size = new Size(300, 200), Art = Solid(Color.FromArgb(200, 0, 0)), DimOpacity = 0 };
                var glass = new GlassPanel { Location = new Point(50, 50), Size = new Size(200, 100), Fill = Color.FromArgb(0, 0, 200) };
                var strip = new TransferStrip { Location = new Point(20, 20), Size = new Size(100, 5) };
                var opaque = new Panel { BackColor = Color.FromArgb(18, 14, 16), Size = new Size(100, 60) };
                var clear = new Panel { BackColor = Color.Transparent, Location = new Point(10, 10), Size = new Size(80, 40) };
                var knob = new Button { Location = new Point(5, 5), Size = new Size(20, 10) };
                root.Controls.Add(glass); glass.Controls.Add(strip);
                opaque.Controls.Add(clear); clear.Controls.Add(knob);
                try
                {
                    Theme.SetSolid(false);
                    Color seen = Pixel(glass, 100, 50);
                    // Translucent glass mixes the red art with the blue fill, blue stronger;
                    // ToString gives the failure message.
                    Assert.True(seen.R > 0 && seen.B > 0 && seen.B > seen.R, seen.ToString());
                    // The strip's (50, 2) lies at (70, 22) in the glass, and the art is one
                    // colour, so a match shows ParentArt drew the glass's look behind the strip.
                    Assert.Equal(seen, Pixel(strip, 50, 2));
                    Theme.SetSolid(true);
                    Assert.Equal(Color.FromArgb(0, 0, 200), Pixel(glass, 100, 50));
                    // The knob's parent is transparent, so the colour behind it comes from the
                    // opaque grandparent's BackColor.
                    Assert.Equal(Color.FromArgb(18, 14, 16), Pixel(knob, 10, 5));
                }
                finally { Theme.SetSolid(false); }
            });
        }
    }
}
