using Garvora.Core.Resources;

namespace Garvora.Pos.App.Ui;

// What a photo decode hands back: the decoded value together with the budget
// reservation that covers it, so the reservation travels with the pixels instead of
// being released where the decode happens.
internal sealed record PhotoDecoded<T>(T? Value, DecodeReservation? Reservation) where T : class;
