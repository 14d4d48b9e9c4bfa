using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Bidirectional boundary between a simulator's setup payload and the product's
/// normalized setup document. The adapter may understand native fields, but the
/// wire model and UI remain plain, typed and value-addressed.
/// </summary>
public interface ISetupGarageAdapter
{
    string SimulatorId { get; }

    SetupDocument ToDocument(SetupSnapshot snapshot, string carId);

    /// <summary>
    /// The original snapshot is passed along with the edited document, so building the payload can
    /// draw on both.
    /// </summary>
    SetupGaragePayload ToPayload(SetupDocument document, SetupSnapshot original);
}
