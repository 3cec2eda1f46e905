using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Screens;

public sealed partial class ReceiptsView
{
    /// <summary>Живой пересчёт формы возврата по введённым количествам: сумма, превышение остатка, доступность
    /// подтверждения и отметка склада, пока кассир её не трогал.</summary>
    private void UpdateLive(Receipt target)
    {
        RefundForm form = Form(target);
        if (_total is not null) _total.Text = Ux.Price(form.Total, _model.Currency);
        if (_exceeds is not null) _exceeds.IsVisible = form.Exceeds;
        if (_confirm is not null) _confirm.IsEnabled = form.CanConfirm(_model.State.Value.Busy) && _model.NetworkBlockText(target, _method) is null;
        if (_restock is not null && _restockManual is null) _restock.IsChecked = form.Restock;
    }
}
