using Avalonia.Media;
using Avalonia.Media.Immutable;
using ReactiveUI;

namespace elvezo.ViewModels.Options
{
    public class UserTeamDisplayItem
    {
        public string TeamName { get; set; }
        public int ColorIndex { get; set; }

        /// <summary>
        /// Same order as TeamDisplayModel's table, so the same index gives the same colour in both
        /// views. Edit both together.
        /// </summary>
        private static readonly Color[] TeamColors = new Color[]
        {
    Color.FromRgb(74, 74, 83),   // muted indigo-gray
    Color.FromRgb(58, 71, 62),   // muted forest green
    Color.FromRgb(89, 75, 55),   // muted sandy brown
    Color.FromRgb(79, 56, 61),   // muted mauve-red
    Color.FromRgb(71, 71, 54),   // muted olive-gray
    Color.FromRgb(62, 66, 54),   // muted moss green
    Color.FromRgb(66, 60, 74),   // muted plum-gray
    Color.FromRgb(54, 70, 74),   // muted teal-gray
    Color.FromRgb(82, 65, 68),   // muted dusty rose
    Color.FromRgb(68, 78, 64),   // muted sage green
    Color.FromRgb(75, 68, 82),   // muted lavender-gray
    Color.FromRgb(64, 74, 78),   // muted slate blue
        };

        /// <summary>
        /// ColorIndex wraps, so 13 gives entry 1. It must be non-negative, because C# % keeps the
        /// dividend's sign.
        /// </summary>
        public Color TeamColor => TeamColors[ColorIndex % TeamColors.Length];
        public IBrush TeamColorBrush => new SolidColorBrush(TeamColor, 1.0);
    }
}
