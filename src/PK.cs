/*
 * Declares a public enum with the two values Solid and Sheet.
 */
namespace RalreTec
{
    public enum PK { Solid, Sheet }
}
