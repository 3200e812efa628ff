/*
 * Three horizontal places for a drag-and-drop button: left, centre and right.
 */
namespace elvezo.Model.Enum
{
    public enum DragDropButtonPlace
    {
        LEFT, CENTER, RIGHT
    }
}
