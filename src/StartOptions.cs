/*
 * Turns command-line arguments into StartOptions, keeping port 5000 and an empty variant for any
 * flag not given.
 */
namespace Alessandria
{
    /// <summary>
    /// Command-line options: -p port, -v variant (the updater passes both again on restart).
    /// </summary>
    public class StartOptions
    {
        public int Port { get; set; } = 5000;

        public string Variant { get; set; } = string.Empty;

        public static StartOptions Parse(string[] args)
        {
            var options = new StartOptions();
            // A flag in last place has no value and is ignored; ++i below skips each value it
            // reads.
            for (var i = 0; i < args.Length - 1; i++)
            {
                switch (args[i])
                {
                    case "-p":
                        // Throws FormatException when the value after -p is not a whole number.
                        options.Port = int.Parse(args[++i]);
                        break;
                    case "-v":
                        options.Variant = args[++i];
                        break;
                }
            }
            return options;
        }
    }
}
