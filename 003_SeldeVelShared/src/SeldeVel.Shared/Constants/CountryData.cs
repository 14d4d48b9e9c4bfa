/*
 * Holds a fixed, ordered list of country names, in Spanish, as one shared static list; the field
 * cannot be reassigned, but the list's contents can still be changed.
 */
using System.Collections.Generic;

namespace SeldeVel.Shared.Constants;

public static class CountryData
{
    public static readonly List<string> Countries =
    [
        "Argentina", "Brasil", "Chile", "Colombia", "México", "España", "Uruguay", "Perú", "Paraguay", "Bolivia", 
        "Ecuador", "Venezuela", "Estados Unidos", "Canadá", "Reino Unido", "Alemania", "Italia", "Francia", 
        "Portugal", "Australia", "Otro"
    ];
}
