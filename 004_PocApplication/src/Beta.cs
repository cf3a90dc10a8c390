/*
 * Reports whether the application runs as beta; the getter always returns false.
 */
namespace PocApplication
{
    public static class Beta
    {
        public static bool IsBeta { get { return false; } } 
    }
}
