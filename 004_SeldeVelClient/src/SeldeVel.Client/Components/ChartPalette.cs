using ScottPlot;

namespace SeldeVel.Client.Components;

/// <summary>
/// Paleta única de cadenas hex para los gráficos del cliente. ScottPlot trabaja con
/// <see cref="Color"/>; estas constantes son los valores hex canónicos de los gráficos.
/// </summary>
internal static class ChartPalette
{
    // Base de los gráficos: fondo neutro de contraste.
    public const string FigureBackground = "#1A1A1E";

    // Área de los datos: un paso más oscuro para que las trazas y la grilla respiren.
    public const string DataBackground = "#121214";

    // Ejes y grilla: cromado neutro, sin protagonismo cromático.
    public const string Axis = "#A1A1AA";
    public const string Grid = "#27272A";

    /// <summary>
    /// LmuRival uses a yellow distinct from Amber and Steering.
    /// </summary>
    public const string LmuRival = "#E8B931";

    // Trazas: mapean 1:1 a los tokens de la UI (#FAFAFA, #75AADB, #FFB81C).
    public const string Primary = "#FAFAFA";
    public const string Celeste = "#75AADB";
    public const string Amber = "#FFB81C";

    public const string Magenta = "#E040FB";

    // Semáforo de inputs: verde = acelerar, rojo = frenar, ámbar = dirección.
    public const string Throttle = "#00E676";
    public const string Brake = "#FF1744";
    /// <summary>
    /// Steering reuses the Amber value and Gear the Celeste value; change each pair together so
    /// traces keep matching the UI tokens.
    /// </summary>
    public const string Steering = "#FFB81C";
    public const string Gear = "#75AADB";
    public const string ZeroSteer = "#3F3F46";
    public const string ZeroDelta = "#52525B";

    // Dispersión G-G: celeste eléctrico.
    public const string GgScatter = "#00E5FF";
}
