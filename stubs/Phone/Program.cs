// Stand-in for the phone: starts the app on this machine and gives it a text screen. Each line of
// standard input is one command (a file can be piped in); end of input quits.
// Storage (the phone's preferences and secure storage) is kept in one JSON file:
// --storage PATH, or PHONE_STORAGE, or a file under the user's local application data.
using System.Text;
using Phone;

Console.OutputEncoding = Encoding.UTF8;
Console.InputEncoding = Encoding.UTF8;
int at = Array.IndexOf(args, "--storage");
string storage = at >= 0 && at + 1 < args.Length
    ? args[at + 1]
    : Environment.GetEnvironmentVariable("PHONE_STORAGE")
      ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "prinevex-phone", "storage.json");

UiThread.Instance.Failed += e => Console.Error.WriteLine($"(the app failed: {e.GetType().Name}: {e.Message})");
var phone = PhoneHost.Start(storage);
Console.WriteLine(phone.Render());
while (Console.ReadLine() is { } line)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    if (line == "quit") break;
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    Console.WriteLine(phone.Run(line));
}
