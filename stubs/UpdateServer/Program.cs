// Stand-in for the game-file server and the news server, which can't be had here.
// Usage: UpdateServer <data folder> <port>. Serves 127.0.0.1 only:
//   /manifest-{channel}-v2.json  built on each request from the files in <data>/{channel}
//   /{channel}/{path}            the files themselves
//   /news/{path}                 <data>/news
using UpdateServer;

var server = StubServer.Start(args[0], int.Parse(args[1]));
Console.WriteLine($"Serving {args[0]} on {server.Prefixes.First()}");
await Task.Delay(Timeout.Infinite);
