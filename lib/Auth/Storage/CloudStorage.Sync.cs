using Garvora.Sync;

namespace Garvora.Auth.Storage;

/// <summary>Облачное хранилище — то, поверх чего работают хранилища данных кассы.</summary>
public sealed partial class CloudStorage : IS3Storing
{
}
