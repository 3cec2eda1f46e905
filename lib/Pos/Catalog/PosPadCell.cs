namespace Garvora.Pos.Catalog;

/// <summary>Клавиша панели функций в сетке дизайнера: команда, строка, колонка и ширина в колонках.</summary>
public sealed record PosPadCell(string Id, int Row, int Col, int Span);
