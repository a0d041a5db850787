namespace OverrideTool
{
    /// <summary>
    /// Puts the machine into override mode with the code given as the first argument.
    /// </summary>
    internal class Program
    {
        public static int Main(string[] args)
        {
            // Override warns about a missing code itself.
            return Override.Start(args.Length > 0 ? args[0] : null) ? 0 : 1;
        }
    }
}
