// Stand-in for the Claude Messages API: serves it at the loopback URL given (default
// http://127.0.0.1:5180/) until stopped.
using ClaudeApi;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5180/";
using ClaudeApiStandIn server = new ClaudeApiStandIn(prefix);
Console.WriteLine($"Claude API stand-in listening on {prefix}");
await Task.Delay(Timeout.Infinite);
