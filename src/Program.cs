/*
 * Picks a service from the first argument, ignoring case, and runs TelbebexPcPos with all
 * arguments when it is telbebex; otherwise prints usage.
 */
using System;
using System.Text;
using System.Threading.Tasks;

class Program
{
  static async Task Main(string[] args)
  {
    // Makes legacy code-page encodings available to later Encoding lookups.
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    var service = args.Length > 0 ? args[0].ToLower() : string.Empty;
    if (service == "telbebex")
    {
      var telbebex = new TelbebexPcPos();
      await telbebex.Init(args);
    }
    else
    {
      Console.WriteLine("Invalid command. Use 'test' or 'purchase'.");
    }
  }
}
