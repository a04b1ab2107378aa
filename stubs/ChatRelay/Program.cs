// Replacement for Team Chat's relay server, started by hand: "ChatRelay <port> [signing key]" listens on
// http://localhost:<port>/ until Enter is pressed (or, without a console, until it is stopped). The signing
// key defaults to the one ChatService signs with.
using System;

namespace ChatRelay;

public static class Program
{
    // ChatService's signing key (its RawFp): the three parts joined.
    private const string SigningKey = "<SIGNING_KEY_PART_1>" + "<SIGNING_KEY_PART_2>" + "<SIGNING_KEY_PART_3>";

    public static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
        {
            Console.Error.WriteLine("usage: ChatRelay <port> [signing key]");
            return 2;
        }
        using var relay = new Relay(port, args.Length > 1 ? args[1] : SigningKey);
        relay.Start();
        Console.WriteLine("ChatRelay listening on " + relay.Address + "/ (Enter stops it).");
        Console.WriteLine(@"Point the add-in at it: HKCU\SOFTWARE\QUANOVIO, string value ChatRelay = " + relay.Address);
        // Without a console to read from (started in the background), it runs until the process is stopped.
        if (Console.ReadLine() == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        return 0;
    }
}
