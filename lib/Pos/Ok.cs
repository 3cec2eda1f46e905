namespace Garvora.Pos;

/// <summary>Проверка прошла: <see cref="Text"/> — проверенное (приведённое) значение.</summary>
public sealed record Ok<T>(T Text);
