/*
 * Runs the card terminal server as a console host. It mounts the server's request handler on a web
 * server at the first argument, or at localhost port 8080, and prints each job status update the
 * server reports through its callback. It then reads commands from standard input. A queue command
 * builds a payment job with a new Guid and hands it to the server, printing the Guid only on
 * success. A terminals command lists every registered terminal with its capabilities and state.
 */
using System.Globalization;
using ACL.UI.Web;
using GarreMex.CardTerminal.API;

namespace GarreMex.CardTerminal
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new CardTerminalServer(update =>
                Console.WriteLine($"job {update.JobGuid} on terminal {update.CardTerminalMacAddress} {CardTerminalServer.GetStatusInfo(update)}"));
            using var webServer = new WebServer(args.Length > 0 ? args[0] : "http://localhost:8080/");
            webServer.AddHandler(CardTerminalServer.HandlerEndpoint, server.HandleRequest);
            webServer.Start();

            string? line;
            // Console.ReadLine gives null at end of input, which ends the loop and, with it, Main,
            // disposing the web server.
            while ((line = Console.ReadLine()) is not null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The list pattern matches only exactly three words, and the amount is parsed with
                // the invariant culture, so the decimal separator is a dot whatever the machine's
                // locale; a wrong word count or an unparsable amount falls through to the help
                // text.
                if (words is ["queue", var macAddress, var amountText]
                    && decimal.TryParse(amountText, CultureInfo.InvariantCulture, out var amount))
                {
                    var job = new PaymentJob(Guid.NewGuid(), macAddress, amount);
                    var result = server.QueueJob(job);
                    Console.WriteLine(result == QueueJobResult.Success ? $"{result} {job.Guid}" : $"{result}");
                }
                else if (words is ["terminals"])
                {
                    foreach (var terminal in server.GetTerminals())
                    {
                        Console.WriteLine($"{terminal.MacAddress} [{string.Join(", ", terminal.Capabilities)}]"
                            + (terminal.IsTimedOut ? " timed out" : " online")
                            + (terminal.IsInUse ? " busy" : " idle")
                            + (terminal.JobTransmitted ? ", job handed over" : ""));
                    }
                }
                else
                {
                    Console.WriteLine("commands: queue <mac> <amount>, terminals");
                }
            }
        }
    }
}
