using Garvora.Device;

namespace Garvora.Device.Bridge;

/// <summary>Мост предъявил сертификат; ждём, что человек сверит отпечаток с экраном моста. PIN
/// уйдёт мосту только после «совпадает».</summary>
public sealed record LanPairPending(string Host, int Port, string Fingerprint, string Pin)
{
    public string ShortFingerprint => LanTls.ShortFingerprint(Fingerprint);
}

/// <summary>Мост по закреплённому адресу предъявил другой сертификат.</summary>
public sealed record LanCertChange(string Expected, string Presented);

public enum LanPairError { Pin, Unreachable, Mismatch, CertChanged, Failed }

/// <summary>Состояние привязки: идёт шаг, ошибка последнего шага, ожидание сверки отпечатка, смена
/// сертификата у привязанного моста.</summary>
public sealed record LanPairState(bool Busy = false, LanPairError? Error = null, LanPairPending? Confirm = null, LanCertChange? CertChanged = null);

/// <summary>Ход привязки к мосту по LAN.</summary>
public sealed class LanPairFlow
{
    public StateCell<LanPairState> State { get; } = new(new LanPairState());
}
