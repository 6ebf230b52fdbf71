// Stand-in for a TSC or Godex label printer (see PrinterStandIn): listens on <address>:9100 and
// prints each command line that it receives, so the label program's printing can be tried here.
using Printers.StandIn;

if (args.Length < 2 || args[1] is not ("tsc" or "godex"))
{
    Console.WriteLine("Usage: printer <address> tsc|godex");
    return 1;
}
using var printer = new PrinterStandIn(args[1] == "tsc", address: args[0]);
printer.Received = Console.WriteLine;
Console.WriteLine($"{args[1]} printer on {printer.IP}:9100");
Thread.Sleep(Timeout.Infinite);
return 0;
