namespace Garvora.Orders.Hall;

/// <summary>
/// Как рисуется декор: заливка (0xRRGGBB), обводка (нет — без обводки), пунктир, эллипс, прозрачность и число
/// ступеней (полос) у лестницы.
/// </summary>
public struct FloorDecorStyle
{
    public uint Fill;
    public uint? Stroke;
    public bool Dashed;
    public bool Ellipse;
    public bool Transparent;
    public int Steps;
}

/// <summary>Стили декора по виду элемента (светлая тема; тёмную делает палитра экрана).</summary>
public static class FloorDecor
{
    /// <summary>Неизвестный вид: серый пунктирный прямоугольник.</summary>
    public static readonly FloorDecorStyle Unknown = new() { Fill = 0xF3F4F6, Stroke = 0x9CA3AF, Dashed = true };

    public static FloorDecorStyle Of(string kind) => kind switch
    {
        "area" => new FloorDecorStyle { Fill = 0xFEFDFB, Stroke = 0xD6D3D1 },
        "terrace" => new FloorDecorStyle { Fill = 0xF0FDF4, Stroke = 0x86EFAC, Dashed = true },
        "wall" => new FloorDecorStyle { Fill = 0x6B7280 },
        "window" => new FloorDecorStyle { Fill = 0xE0F2FE, Stroke = 0x7DD3FC },
        "door" => new FloorDecorStyle { Fill = 0xFEF3C7, Stroke = 0xD97706, Dashed = true },
        "column" => new FloorDecorStyle { Fill = 0x9CA3AF, Ellipse = true },
        "plant" => new FloorDecorStyle { Fill = 0xBBF7D0, Stroke = 0x16A34A, Ellipse = true },
        "stairs" => new FloorDecorStyle { Fill = 0xF3F4F6, Stroke = 0x6B7280, Steps = 4 },
        "elevator" => new FloorDecorStyle { Fill = 0xE5E7EB, Stroke = 0x6B7280 },
        "bar" => new FloorDecorStyle { Fill = 0xE7D5C0, Stroke = 0x92400E },
        "kitchen" => new FloorDecorStyle { Fill = 0xFFEDD5, Stroke = 0xEA580C },
        "wc" => new FloorDecorStyle { Fill = 0xEDE9FE, Stroke = 0x7C3AED },
        "stage" => new FloorDecorStyle { Fill = 0xFCE7F3, Stroke = 0xDB2777 },
        "label" => new FloorDecorStyle { Transparent = true },
        _ => Unknown,
    };

    /// <summary>Декор с подписью: бар, кухня, туалет, сцена и надпись.</summary>
    public static bool ShowsLabel(string kind) => kind is "bar" or "kitchen" or "wc" or "stage" or "label";
}

/// <summary>Цвета областей: улица вокруг, заливка и обводка зала и террасы.</summary>
public readonly record struct FloorAreaColors(uint Street, uint IndoorFill, uint IndoorStroke, uint OutdoorFill, uint OutdoorStroke)
{
    public static FloorAreaColors Light(uint surface) => new(0xE7E5E4, surface, 0x78716C, 0xF0FDF4, 0x16A34A);

    public static FloorAreaColors Dark(uint panel, uint surface, uint border, uint muted) =>
        new(panel, surface, border, panel, muted);
}
