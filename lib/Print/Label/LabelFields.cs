namespace Garvora.Print.Label;

/// <summary>Что печатается на этикетке сверх названия и цены: текст под штрихкодом, QR, единица, категория,
/// условия хранения, срок годности, дата фасовки, поставщик.</summary>
public sealed record LabelFields(bool BarcodeText, bool Qr, bool Unit, bool Category, bool Storage, bool Expiry, bool PackedDate, bool Supplier);
