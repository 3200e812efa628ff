using Avalonia.Media;
using Avalonia.Media.Immutable;
using ReactiveUI;

namespace elvezo.ViewModels.Options
{
    public class TeamDisplayModel
    {
        public long TeamId { get; set; }
        public string Name { get; set; }
        public int DefaultPermission { get; set; }
        public int MemberCount { get; set; }

        /// <summary>
        /// Each team's colour depends only on its id, so it stays the same across reloads. The list
        /// must stay in step with UserTeamDisplayItem's table.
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

        public Color TeamColor
        {
            get
            {
                // C# % keeps the sign of the dividend, so TeamId must be non-negative for a valid
                // index. With 12 colours, TeamId 14 gives entry 2 and TeamId 26 gives entry 2
                // again.
                int idx = (int)(TeamId % TeamColors.Length);
                return TeamColors[idx];
            }
        }

        /// <summary>
        /// A new brush is built on every read, from the current TeamId.
        /// </summary>
        public IBrush TeamColorBrush => new SolidColorBrush(TeamColor, 1.0);
    }
}
