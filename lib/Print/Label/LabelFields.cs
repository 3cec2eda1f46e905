namespace Garvora.Print.Label;

/// <summary>Что печатается на этикетке: название, цена, штрихкод и текст под ним, QR, единица, категория,
/// условия хранения, срок годности, дата фасовки, поставщик.</summary>
public sealed record LabelFields(bool BarcodeText, bool Qr, bool Unit, bool Category, bool Storage, bool Expiry, bool PackedDate, bool Supplier)
{
    public bool Name { get; init; } = true;
    public bool Price { get; init; } = true;
    public bool Barcode { get; init; } = true;
}
