using Garvora.Device;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Проверка возраста: новые строки с ограничением по возрасту ждут ответа кассира.</summary>
public sealed partial class PosOrderController
{
    private PosAgeCheck? _ageCheck;

    /// <summary>Настройки проверки возраста по точке; null — проверки нет.</summary>
    public Func<string?, AgeCheckSettings>? AgeCheckSettingsOf { get; set; }

    public PosAgeCheck AgeCheck => _ageCheck ??= new PosAgeCheck(this);

    /// <summary>Возраст подтверждён ("birth_date" с годами или "id_checked"): строки вопроса больше не спрашиваются.</summary>
    public void ConfirmAge(string method, int? years) => AgeCheck.Answer(method, years);

    /// <summary>Отказ: строки с ограничением уходят из чека.</summary>
    public void RefuseAgeSale() => AgeCheck.Refuse();

    /// <summary>Позже: вопрос снят, пока не добавят новую строку с ограничением.</summary>
    public void AgeCheckLater() => AgeCheck.Defer();

    /// <summary>Вопрос о возрасте по новым строкам чека.</summary>
    public sealed class PosAgeCheck
    {
        private readonly PosOrderController _ctl;
        private readonly HashSet<string> _answered = new(StringComparer.Ordinal);
        private readonly HashSet<string> _deferred = new(StringComparer.Ordinal);
        private bool _attached;

        internal PosAgeCheck(PosOrderController ctl) => _ctl = ctl;

        public StateCell<AgeCheckPrompt?> Prompt { get; } = new(null);

        /// <summary>Сообщение кассиру (строки убраны).</summary>
        public event Action<string>? Noticed;

        /// <summary>Начинает следить за чеком (один раз).</summary>
        public void AttachHost()
        {
            if (_attached) return;
            _attached = true;
            _ctl.Taking.Changed += _ => Evaluate();
            Evaluate();
        }

        private void Evaluate()
        {
            var t = _ctl.Taking.Value;
            var s = _ctl.AgeCheckSettingsOf?.Invoke(t.Location?.Id) ?? AgeCheckSettings.Off;
            var pending = !s.Enabled ? [] : t.Lines
                .Where(l => !l.IsCompanion && !_answered.Contains(l.LineId) && !_deferred.Contains(l.LineId)
                    && (s.Items.Contains(l.ItemId) || _ctl.MenuItem(l.ItemId)?.CategoryId is { } cat && s.Categories.Contains(cat)))
                .Select(l => new AgeCheckLine(l.LineId, l.Name))
                .ToList();
            var now = Prompt.Value;
            if (pending.Count == 0)
            {
                if (now is not null) Prompt.Value = null;
                return;
            }
            if (now is not null && now.MinAge == s.MinAge && now.Lines.SequenceEqual(pending)) return;
            // Тот же вопрос с новыми строками остаётся тем же вопросом: набранная дата не теряется.
            Prompt.Value = new AgeCheckPrompt(now?.Token ?? Guid.NewGuid().ToString("N"), s.MinAge, pending);
        }

        internal void Answer(string method, int? years)
        {
            if (Prompt.Value is not { } p) return;
            foreach (var l in p.Lines) _answered.Add(l.LineId);
            var t = _ctl.Taking.Value;
            _ctl.RecordRisk("age_check", t.Location?.Id ?? "", 0, method + (years is { } y ? ":" + y : ""),
                t.TargetOrder?.OrderId, quantity: p.Lines.Count);
            Prompt.Value = null;
        }

        internal void Refuse()
        {
            if (Prompt.Value is not { } p) return;
            Prompt.Value = null;
            foreach (var l in p.Lines) _ctl.RemoveLine(l.LineId);
            Noticed?.Invoke(AgeCheckTexts.For(_ctl.Taking.Value.Locale).Removed);
        }

        internal void Defer()
        {
            if (Prompt.Value is not { } p) return;
            foreach (var l in p.Lines) _deferred.Add(l.LineId);
            Prompt.Value = null;
        }
    }
}
