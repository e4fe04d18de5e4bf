/*
 * Registers the status callback before Connect and the receive callback after it, then loops over
 * standard input, passing to Send only those lines that decode to at least one byte.
 */
using System;

namespace Digipeater_interface_v0
{
    /// <summary>
    /// Connects to a KISS TNC, prints link status and received frames, and sends each hex line read
    /// from standard input. Example: DigipeaterGUI localhost 8001
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Costura.AssemblyLoader.Attach();
            var client = new KISS_Client();
            client.AssignStatusCallback(status => Console.WriteLine(status ? "Connected" : "Not connected"));
            // With no arguments this connects to localhost on port 8001; int.Parse throws on a
            // non-numeric port argument.
            client.Connect(args.Length > 0 ? args[0] : "localhost", args.Length > 1 ? int.Parse(args[1]) : 8001);
            client.StartRX(frame =>
            {
                Console.WriteLine("Received " + Convert.ToHexString(frame));
                return true;
            });
            string line;
            // ReadLine returns null at end of input, which ends the loop.
            while ((line = Console.ReadLine()) != null)
            {
                byte[] frame = null;
                try
                {
                    // "C0" decodes to one byte 0xC0; odd-length or non-hex text throws
                    // FormatException, leaving frame null.
                    frame = Convert.FromHexString(line);
                }
                catch (FormatException)
                {
                }
                // An empty line decodes without error to a zero-length array, so the length is
                // checked too.
                if (frame == null || frame.Length == 0)
                {
                    Console.WriteLine("Not a hex frame, nothing sent");
                    continue;
                }
                client.Send(frame);
            }
        }
    }
}
