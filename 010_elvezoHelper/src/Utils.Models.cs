using System.Threading.Tasks;

namespace elvezo.Helper
{
    public static partial class Utils
    {
        /// <summary>
        /// Info message that, with flashTask, also asks for the user's attention: the app brings its
        /// window to the front, as for moveToFront.
        /// </summary>
        public static Task ShowInfoMessage(LogEventType eventType, string title, string message, bool flashTask)
        {
            return ShowInfoMessage(eventType, title, message, 0, flashTask);
        }
    }
}
