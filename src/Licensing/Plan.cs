/*
 * The three plans; AccountWindow handles Pro and Trial and treats anything else as Free.
 */
namespace RalreTec.Licensing
{
    public enum Plan
    {
        Free,
        Trial,
        Pro,
    }
}
