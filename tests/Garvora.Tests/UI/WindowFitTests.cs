/*
 * Checks window placement across screens: saved bounds return on the screen they fall on, a lost
 * screen gives a centred window, a screen smaller than the wanted size opens maximised, and Clamp
 * pulls a window inside.
 */
using Garvora.UI.Windowing;
using Xunit;

namespace Garvora.Tests.UI;

public class WindowFitTests
{
    private static readonly ScreenArea Laptop = new(new PixelBox(0, 0, 1920, 1040), 1.25, true);
    private static readonly ScreenArea Side = new(new PixelBox(1920, 0, 1280, 1024), 1.0, false);

    [Fact]
    public void Remembered_bounds_come_back_on_their_screen_and_are_dropped_when_it_is_gone()
    {
        var saved = new SavedWindowBounds(2000, 100, 1000, 800, true);
        var back = WindowFit.Place([Laptop, Side], Laptop, 1280, 820, 720, 560, saved)!;
        Assert.Equal(Side, back.Screen);
        Assert.Equal(new PixelBox(2000, 100, 1000, 800), back.Bounds);
        Assert.True(back.Maximized);

        // Второй монитор отключён: окно по центру основного, в пикселях с учётом масштаба.
        var alone = WindowFit.Place([Laptop], Laptop, 1280, 820, 720, 560, saved)!;
        // 1280×820 DIP at scale 1.25 is 1600×1025 pixels; centred in 1920×1040 this gives x 160
        // and y 7, since 15 halved rounds down.
        Assert.Equal(new PixelBox(160, 7, 1600, 1025), alone.Bounds);
        Assert.Equal(1280, alone.WidthDip);
        Assert.False(alone.Maximized);
    }

    [Fact]
    public void A_cramped_screen_opens_maximized_and_clamp_keeps_a_window_inside()
    {
        var small = new ScreenArea(new PixelBox(0, 0, 1024, 600), 1.0, true);
        var p = WindowFit.Place([small], null, 1280, 820, 720, 700, null)!;
        Assert.True(p.Maximized);
        Assert.Equal(600, p.MinHeight);
        Assert.Null(WindowFit.Place([], null, 1280, 820, 720, 560, null));

        // 1500+1000 passes the laptop's right edge of 1920, so x becomes 920; 600+800 passes 1040,
        // so y becomes 240.
        Assert.Equal(new PixelBox(920, 240, 1000, 800), WindowFit.Clamp(Laptop, new PixelBox(1500, 600, 1000, 800)));
    }
}
