namespace Garvora.Auth.Canon;

/// <summary>Что облако подтвердило об оплате: заказ закрыт оплатой (Done) или оплата записана, но заказ не закрыт.</summary>
public enum CanonOutcome { Done, Unverified }
