/*
 * Pairs a title string with a handle value stored as a double.
 */
using ReactiveUI;


namespace elvezo.Model
{
    public class TargetAppHandle 
    {
        public string? Title;
        public double Handle;
    }
}
