namespace Garvora.Print.Render;

/// <summary>Линейный код для бумаги: модули (true — штрих) и ширина в модулях.</summary>
public sealed record LinearCode(bool[] Modules)
{
    public int Width => Modules.Length;
}

/// <summary>QR для бумаги: квадратная матрица модулей, [x, y] — тёмный ли модуль.</summary>
public sealed class QrMatrix(bool[,] rows)
{
    public int Size => rows.GetLength(0);

    public bool this[int x, int y] => rows[y, x];
}
