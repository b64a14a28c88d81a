/*
 * The four levels an entry can be logged with.
 */
namespace Pelteria.Diagnostics
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error,
        Debug
    }
}
