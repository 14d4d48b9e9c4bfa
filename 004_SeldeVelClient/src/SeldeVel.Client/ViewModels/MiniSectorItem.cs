/*
 * Display item for one mini-sector time, marked as a purple best or not. The label and background
 * are computed each time they are read; the background is looked up from application resources, so
 * it needs a running WPF application.
 */
using System.Windows.Media;
using SeldeVel.Client.Localization;

namespace SeldeVel.Client.ViewModels
{
    public class MiniSectorItem
    {
        public int Index { get; set; }
        public int TimeMs { get; set; }
        public bool IsPurpleBest { get; set; }

        /// <summary>
        /// Example: TimeMs 12345 gives "12.345s"; zero or less shows "--". The record text is
        /// appended only for a purple best.
        /// </summary>
        public string DisplayText => Loc.T("diary.miniSector", Index, TimeMs > 0 ? $"{TimeMs / 1000.0:F3}s" : "--") + (IsPurpleBest ? Loc.T("diary.absoluteRecord") : "");

        public Brush BackgroundBrush
        {
            get
            {
                if (IsPurpleBest)
                {
                    // FindResource throws if the key is missing from the application's resources.
                    return (Brush)System.Windows.Application.Current.FindResource("PurpleBestLapBrush");
                }
                return (Brush)System.Windows.Application.Current.FindResource("DeepSteelBrush");
            }
        }
    }
}
