/*
 * Starts the Intiface Central stand-in on the host:port given (127.0.0.1:12345 by default) and
 * serves until it is stopped.
 */
using System;
using System.Threading;
using Intiface;

string address = args.Length > 0 ? args[0] : "127.0.0.1:12345";
using IntifaceServer server = new();
server.Start(address);
Console.WriteLine($"Intiface stand-in listening on ws://{address}/");
Thread.Sleep(Timeout.Infinite);
