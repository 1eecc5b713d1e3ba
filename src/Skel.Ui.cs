// TEMPORARY SKELETON (owner: ui-controls helper). Replace with real code, then delete.
using System; using System.Drawing;
namespace NorsaTra {
 internal static class Theme {
  public static Color Accent = Color.FromArgb(212, 175, 98), AccentDim = Accent, AccentBright = Accent, AccentText = Accent, OnAccent = Color.Black, Border = Accent;
  public static string Name = "gold"; public static readonly string[] Names = { "gold", "frost", "ember", "fel" };
  public static void Apply(string name) { } public static void SetSolid(bool solid) { }
  public static Color Alpha(int a, Color c) { return Color.FromArgb(a, c); }
 }
 internal static class ChromePaint {
  public static System.Drawing.Drawing2D.GraphicsPath Round(Rectangle r, int radius) { var p = new System.Drawing.Drawing2D.GraphicsPath(); p.AddRectangle(r); return p; }
  public static void ParentArt(System.Windows.Forms.Control c, Graphics g) { }
 }
 internal class GlassPanel : System.Windows.Forms.Panel { public Color Fill; }
 internal class ArtPanel : System.Windows.Forms.Panel { public Image Art; public int DimOpacity; }
 internal class ForeverHero : ArtPanel { }
 internal sealed class NavTab : System.Windows.Forms.Button { public bool Selected; }
 internal sealed class QuickLink : System.Windows.Forms.Button { }
 internal sealed class GoldPlayButton : System.Windows.Forms.Button { public bool MutedLook; }
 internal sealed class TransferStrip : System.Windows.Forms.Control { public int Value; }
}
