namespace SeldeVel.Client.Components;

/// <summary>
/// Contrato mínimo de un panel con cursor compartido entre gráficas.
/// </summary>
public interface ILapCursorHost
{
    /// <summary>
    /// Hosts only have to step between cursor tabs; implementations interpret direction.
    /// </summary>
    void StepCursorTab(int direction);
}
