namespace SeldeVel.Shared.Setups;

/// <summary>
/// Textos de ayuda para el único requisito manual de AMS2: shared memory.
/// Centralizados para que agente, UI y comunidad no diverjan.
/// </summary>
public static class Ams2UserHints
{
    /// <summary>Título del paso en instrucciones de telemetría.</summary>
    public const string SharedMemoryTitle = "Telemetría (shared memory)";

    /// <summary>
    /// Paso principal. Debe cubrir cuándo parece «resuelto» pero no llega el snapshot
    /// (p. ej. tras parche volviendo a Project CARS 2).
    /// </summary>
    public const string SharedMemorySteps =
        "En Automobilista 2: Opciones → System → Shared Memory = Project CARS 2. " +
        "Guardá. Sin eso SeldeVel no lee velocidad ni vueltas. " +
        "Tras una actualización del juego, revisá que no se haya reseteado.";

    /// <summary>Dirección corta para banners de estado (sin Markdown).</summary>
    public const string SharedMemoryShort =
        "En el juego: Opciones → System → Shared Memory = Project CARS 2. " +
        "Si no, no hay telemetría.";
}
