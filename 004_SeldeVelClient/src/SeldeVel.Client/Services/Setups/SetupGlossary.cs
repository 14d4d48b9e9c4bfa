/*
 * Exposes UI labels for setup terms. Every property except Setup calls Loc.T on each read instead
 * of storing a value. Setup is a fixed string, and Nota reads a "diary." key rather than a
 * "setups." one.
 */
using SeldeVel.Client.Localization;

namespace SeldeVel.Client.Services.Setups;

public static class SetupGlossary
{
    public static string Biblioteca => Loc.T("setups.library");
    public static string Setup => "Setup";
    public static string Version => Loc.T("setups.version");
    public static string Nota => Loc.T("diary.note");
    public static string Etiqueta => Loc.T("setups.tag");
    public static string Comparar => Loc.T("setups.compare");
    public static string Restaurar => Loc.T("setups.restore");
    public static string Aplicar => Loc.T("setups.apply");
    public static string VersionEnUso => Loc.T("setups.activeVersion");
    public static string Papelera => Loc.T("setups.trash");
    public static string Editar => Loc.T("setups.edit");
    public static string Examinar => Loc.T("setups.browse");
}
