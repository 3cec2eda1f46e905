namespace Garvora.Pos.Catalog;

/// <summary>Как кассир ходит по категориям: полоса категорий над товарами, плитки категорий с переходом внутрь,
/// или всё меню одной лентой с заголовками.</summary>
public enum PosCategoryNavMode
{
    Strip,
    Drill,
    Mega,
}
