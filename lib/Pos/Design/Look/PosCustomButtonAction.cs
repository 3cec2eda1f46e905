namespace Garvora.Pos.Design.Look;

/// Что делает своя кнопка: кладёт блюдо, открывает категорию, нажимает плитку быстрого меню или открывает ссылку точки.
public enum PosButtonActionKind { Dish, Category, QuickSet, CustomLink }

/// Своя кнопка на экране продажи: действие и его цель (id), подпись, значок, доступность и имя для чтения вслух.
public sealed record PosCustomButtonAction(PosButtonActionKind Kind, string Ref, string Label, string? Icon, bool Enabled, string AccessibleName);
