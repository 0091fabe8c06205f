/*
 * Stand-in for the relay server: starts the in-memory relay on the port given (9876 by default,
 * as the program's default endpoint has it) and logs what it does until it is stopped.
 */
using RelayServerStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 9876;
using var relay = new Relay(port, Console.WriteLine);
relay.Start();
Console.WriteLine($"relay listening on port {relay.Port}");
await Task.Delay(Timeout.Infinite);
