namespace Garvora.Money;

/// <summary>Сумма в минимальных единицах валюты (копейках, центах).</summary>
public readonly record struct MinorAmount(long Value);
