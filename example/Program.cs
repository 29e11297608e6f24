using System;

namespace PrilaTecExample
{
    /// <summary>
    /// The test station's part: waits for a device with the parameter string from the command
    /// line, flashes it when "--flash" follows, and prints the text that comes back.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            PrilaTec.PrilaTec prilaTec = new PrilaTec.PrilaTec();
            bool flashImage = args.Length > 1 && args[1] == "--flash";
            Console.WriteLine(prilaTec.DORVOLIO_Function(args.Length > 0 ? args[0] : "", flashImage));
            prilaTec.CleanUp();
        }
    }
}
